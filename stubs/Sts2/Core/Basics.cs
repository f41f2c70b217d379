// Stands in for the game's logging, mod loading, debug/release services, settings enums, platform and helpers.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace MegaCrit.Sts2.Core.Logging
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class Log
    {
        public static LogLevel MinLevel { get; set; } = LogLevel.Info;
        static readonly object Gate = new();
        static void Write(LogLevel level, string message)
        {
            if (level < MinLevel) return;
            lock (Gate) Console.Out.WriteLine($"[{level.ToString().ToUpperInvariant()}] {message}");
        }
        public static void Debug(string message) => Write(LogLevel.Debug, message);
        public static void Info(string message) => Write(LogLevel.Info, message);
        public static void Warn(string message) => Write(LogLevel.Warn, message);
        public static void Error(string message) => Write(LogLevel.Error, message);
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ModInitializerAttribute(string initializerMethod) : Attribute
    {
        public string InitializerMethod { get; } = initializerMethod;
    }

    /// <summary>A mod's manifest (`&lt;id&gt;.json`): id, version and whether it changes gameplay.</summary>
    public sealed class ModManifest
    {
        public string id = "";
        public string? name;
        public string? version;
        public bool? affectsGameplay;
    }

    public sealed class Mod
    {
        public ModManifest? manifest;
        public string path = "";
        public Assembly? assembly;
        public bool loaded;
    }

    public static class ModManager
    {
        static readonly List<Mod> Mods = new();
        public static IEnumerable<Mod> GetLoadedMods() => Mods.Where(m => m.loaded);

        /// <summary>Loads every mod folder under <paramref name="modsDir"/>: manifest, assembly, then the [ModInitializer] method.</summary>
        public static void LoadMods(string modsDir)
        {
            if (!Directory.Exists(modsDir)) { Logging.Log.Info($"No mods folder at {modsDir}"); return; }
            foreach (var dir in Directory.GetDirectories(modsDir).OrderBy(d => d, StringComparer.Ordinal))
            {
                try { LoadMod(dir); }
                catch (Exception e) { Logging.Log.Error($"Failed to load the mod in {dir}: {e}"); }
            }
        }

        static void LoadMod(string dir)
        {
            var manifestFile = Directory.GetFiles(dir, "*.json").FirstOrDefault(f => ReadManifest(f) != null);
            if (manifestFile == null) { Logging.Log.Warn($"No manifest in {dir}; skipped"); return; }
            var manifest = ReadManifest(manifestFile)!;
            var dll = Path.Combine(dir, manifest.id + ".dll");
            var mod = new Mod { manifest = manifest, path = dir };
            Mods.Add(mod);
            if (!File.Exists(dll)) { Logging.Log.Warn($"Mod {manifest.id}: no {manifest.id}.dll"); return; }
            var context = new ModLoadContext(dll);
            var asm = context.LoadFromAssemblyPath(Path.GetFullPath(dll));
            mod.assembly = asm;
            UserDataPathProvider_SetModded();
            mod.loaded = true;
            Logging.Log.Info($"Loading mod {manifest.id} {manifest.version} from {dir}");
            foreach (var type in asm.GetTypes())
            {
                var attr = type.GetCustomAttribute<ModInitializerAttribute>();
                if (attr == null) continue;
                var method = type.GetMethod(attr.InitializerMethod, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, Type.EmptyTypes)
                    ?? throw new MissingMethodException(type.FullName, attr.InitializerMethod);
                method.Invoke(null, null);
            }
        }

        static void UserDataPathProvider_SetModded() => Saves.UserDataPathProvider.IsRunningModded = true;

        static ModManifest? ReadManifest(string file)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("id", out var id)) return null;
                var m = new ModManifest { id = id.GetString() ?? "" };
                if (root.TryGetProperty("name", out var n)) m.name = n.GetString();
                if (root.TryGetProperty("version", out var v)) m.version = v.GetString();
                if (root.TryGetProperty("affects_gameplay", out var a) || root.TryGetProperty("affectsGameplay", out a))
                    m.affectsGameplay = a.ValueKind == System.Text.Json.JsonValueKind.True;
                return m;
            }
            catch { return null; }
        }

        /// <summary>Each mod gets its own load context; the game's and Godot's assemblies are shared with it.</summary>
        sealed class ModLoadContext(string dll) : System.Runtime.Loader.AssemblyLoadContext(isCollectible: false)
        {
            readonly System.Runtime.Loader.AssemblyDependencyResolver _resolver = new(Path.GetFullPath(dll));
            readonly string _dir = Path.GetDirectoryName(Path.GetFullPath(dll))!;
            protected override Assembly? Load(AssemblyName name)
            {
                var shared = Default.Assemblies.FirstOrDefault(a => a.GetName().Name == name.Name);
                if (shared != null) return shared;
                var path = _resolver.ResolveAssemblyToPath(name) ?? Path.Combine(_dir, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}

namespace MegaCrit.Sts2.Core.Debug
{
    /// <summary>Crash reporting: nothing is ever sent; it only notes whether it is on.</summary>
    public static class SentryService
    {
        public static bool Enabled { get; private set; } = true;

        /// <summary>The start-up step after mods are loaded: turns reporting off for a modded game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DisableSentryIfModded()
        {
            if (Saves.UserDataPathProvider.IsRunningModded) Enabled = false;
            Logging.Log.Info($"Sentry {(Enabled ? "enabled" : "disabled (modded)")}");
        }
    }

    public sealed class ReleaseInfo
    {
        public string Version { get; init; } = "";
        public string Commit { get; init; } = "";
    }

    public sealed class ReleaseInfoManager
    {
        public static ReleaseInfoManager Instance { get; } = new();
        public ReleaseInfo? ReleaseInfo { get; } = new() { Version = "v0.1.0-standin", Commit = "standin" };
    }
}

namespace MegaCrit.Sts2.Core.Settings
{
    public enum FastModeType { Normal, Fast, Instant }

    public sealed class PrefsSave
    {
        public FastModeType FastMode { get; set; } = FastModeType.Normal;
    }

    public sealed class SettingsSave
    {
        public float VolumeMaster { get; set; } = 1f;
        public string PlayerName { get; set; } = "";
    }
}

namespace MegaCrit.Sts2.Core.Platform
{
    public enum PlatformType { None, Steam }

    public static class PlatformUtil
    {
        /// <summary>The local player's name and net id, from the --name/--id settings.</summary>
        public static string LocalName { get; set; } = "Player";
        public static ulong LocalId { get; set; } = 1;
        static readonly Dictionary<ulong, string> Names = new();
        public static void RememberName(ulong id, string name) => Names[id] = name;
        public static string GetPlayerNameRaw(PlatformType platform, ulong id) =>
            id == LocalId ? LocalName : Names.TryGetValue(id, out var n) ? n : id.ToString();
        public static ulong GetLocalPlayerId(PlatformType platform) => LocalId;
    }
}

namespace MegaCrit.Sts2.Core.Platform.Steam
{
    public static class SteamInitializer
    {
        /// <summary>Steam never runs in the stand-in.</summary>
        public static bool Initialized => false;
    }
}

namespace MegaCrit.Sts2.Core.Platform.Os
{
    public static class OsInfo
    {
        public static string Name => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public static class TaskHelper
    {
        /// <summary>Runs a task without awaiting it; a failure is logged.</summary>
        public static void RunSafely(Task task) =>
            task.ContinueWith(t => Logging.Log.Error($"Task failed: {t.Exception?.GetBaseException()}"), TaskContinuationOptions.OnlyOnFaulted);
    }

    public static class CommandLineHelper
    {
        public static string[] Args { get; set; } = Array.Empty<string>();
        public static bool HasArg(string name) => Args.Any(a => a.TrimStart('-') == name);
    }

    public static class GodotTreeExtensions
    {
        public static void AddChildSafely(Godot.Node parent, Godot.Node child)
        {
            if (child.GetParent() is { } old) old.RemoveChild(child);
            parent.AddChild(child);
        }
    }

    public static class StsColors
    {
        public static readonly Godot.Color cream = new(1f, 0.96f, 0.86f);
        public static readonly Godot.Color gold = new(0.94f, 0.76f, 0.3f);
        public static readonly Godot.Color red = new(0.9f, 0.3f, 0.25f);
        public static readonly Godot.Color green = new(0.4f, 0.85f, 0.4f);
        public static readonly Godot.Color aqua = new(0.3f, 0.85f, 0.9f);
    }
}

namespace MegaCrit.Sts2.Core.ControllerInput
{
    public static class MegaInput
    {
        public static readonly string cancel = "ui_cancel";
        public static readonly string left = "ui_left";
        public static readonly string right = "ui_right";
        public static readonly string accept = "ui_accept";
    }
}

namespace MegaCrit.Sts2.Core.Assets
{
    public static class PreloadManager
    {
        public static Task LoadRunAssets(IEnumerable<Models.CharacterModel> characters) => Task.CompletedTask;
        public static Task LoadActAssets(Models.ActModel act) => Task.CompletedTask;
    }
}

namespace MegaCrit.Sts2.Core
{
    /// <summary>The game's version, printed at start-up.</summary>
    public static class GameInfo { public const string Name = "Game (stand-in)"; }
}
