/*
 * Loads and saves the mod's settings as indented JSON in config.json under the mod's user data
 * folder, keeping one shared instance in Current that other code reads. Load replaces Current from
 * the file when it exists, clamps and normalizes the values, then calls Save so the file on disk
 * holds the cleaned values. If anything fails, it logs a warning and falls back to defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using MegaCrit.Sts2.Core.Logging;

namespace Backtrack;

// Lives in user://mods/Backtrack. Defaults are written back on load, so a player edits a file
// that exists. Numbers are clamped on load.
internal sealed class BacktrackConfig
{
    public static BacktrackConfig Current { get; private set; } = new();

    [JsonPropertyName("use_main_profile")] public bool UseMainProfile { get; set; } = true;
    [JsonPropertyName("runs_to_keep")] public int RunsToKeep { get; set; } = 10;
    [JsonPropertyName("max_checkpoints_per_run")] public int MaxCheckpointsPerRun { get; set; } = 500;

    public const string FriendsAsk = "ask";
    public const string FriendsAlways = "always";
    public const string FriendsNever = "never";
    [JsonPropertyName("friends_can_undo")] public string FriendsCanUndo { get; set; } = FriendsAsk;

    [JsonPropertyName("rewind_effect")] public bool RewindEffect { get; set; } = true;
    [JsonPropertyName("rewind_vhs_look")] public double RewindVhsLook { get; set; }

    public static string DataDir => ProjectSettings.GlobalizePath("user://mods/Backtrack");

    public static void Load()
    {
        var path = Path.Combine(DataDir, "config.json");
        try
        {
            // When the file is absent, Current keeps the values it already has (the defaults on a
            // first load), and those values are still written out below.
            if (File.Exists(path))
                Current = JsonSerializer.Deserialize<BacktrackConfig>(File.ReadAllText(path)) ?? new BacktrackConfig();

            // Out-of-range numbers are raised rather than rejected: a runs_to_keep of 0 or -3
            // becomes 1, and a max_checkpoints_per_run of 5 becomes 20.
            Current.RunsToKeep = Math.Max(1, Current.RunsToKeep);
            Current.MaxCheckpointsPerRun = Math.Max(20, Current.MaxCheckpointsPerRun);
            Current.RewindVhsLook = Math.Clamp(Current.RewindVhsLook, 0.0, 1.0);
            // After trimming and lowercasing, " Never " becomes never, while null or any word
            // other than always or never becomes ask.
            Current.FriendsCanUndo = Current.FriendsCanUndo?.Trim().ToLowerInvariant() is { } f
                && (f == FriendsAlways || f == FriendsNever) ? f : FriendsAsk;
            Save();
        }
        catch (Exception e)
        {
            Log.Warn($"[Backtrack] Could not read {path}, using defaults: {e.Message}");
            // Save catches its own exceptions, so only reading or parsing failures reach this
            // branch.
            Current = new BacktrackConfig();
        }
    }

    public static void Save()
    {
        var path = Path.Combine(DataDir, "config.json");
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(path, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Warn($"[Backtrack] Could not write {path}: {e.Message}"); }
    }
}
