// Stand-in for Godot's C# API (GodotSharp 4.4.1): Engine, Time, ProjectSettings, AudioServer and GD (printing and errors).
using System;
using System.Collections.Generic;

namespace Godot
{
    public static class Engine
    {
        private static double _timeScale = 1.0;
        public static MainLoop GetMainLoop() => GodotStandIn.Host.Tree;
        public static double TimeScale { get => _timeScale; set => _timeScale = value; }
        public static int MaxFps { get; set; }
        internal static void Reset() { _timeScale = 1.0; MaxFps = 0; }
    }

    /// <summary>Ticks run on the host's clock: the sum of the (unscaled) frame deltas it fed, so they advance every frame and never go back.</summary>
    public static class Time
    {
        public static ulong GetTicksMsec() => GodotStandIn.Host.TicksUsec / 1000;
        public static ulong GetTicksUsec() => GodotStandIn.Host.TicksUsec;
    }

    public static class ProjectSettings
    {
        /// <summary>user:// is the folder the host set; res:// is the host's resource folder; other paths come back unchanged.</summary>
        public static string GlobalizePath(string path)
        {
            static string Join(string root, string rest) => rest.Length == 0 ? root : System.IO.Path.Combine(root, rest);
            if (path.StartsWith("user://", StringComparison.Ordinal)) return Join(GodotStandIn.Host.UserDir, path["user://".Length..]);
            if (path.StartsWith("res://", StringComparison.Ordinal)) return Join(GodotStandIn.Host.ResDir, path["res://".Length..]);
            return path;
        }
    }

    /// <summary>No sound; each bus keeps its mute flag.</summary>
    public static class AudioServer
    {
        private static readonly Dictionary<int, bool> Muted = new();
        public static void SetBusMute(int busIdx, bool enable) { lock (Muted) Muted[busIdx] = enable; }
        public static bool IsBusMute(int busIdx) { lock (Muted) return Muted.TryGetValue(busIdx, out var m) && m; }
        internal static void Reset() { lock (Muted) Muted.Clear(); }
    }

    /// <summary>Printing and engine errors go through GodotStandIn.Host (Output, ErrorOutput, Errors).</summary>
    public static class GD
    {
        public static void Print(string what) => GodotStandIn.Host.Output(what);
        public static void PrintErr(string what) => GodotStandIn.Host.ErrorOutput(what);
        public static void PushError(string message) => GodotStandIn.Host.ReportError("ERROR: " + message);
        public static void PushWarning(string message) => GodotStandIn.Host.ReportError("WARNING: " + message);
    }
}
