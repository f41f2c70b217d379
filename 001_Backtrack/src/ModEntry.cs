using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Backtrack.Gui;
using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

// Entry point: called by the game when the mod is loaded.
[ModInitializer("Initialize")]
public static class ModEntry
{
    public const string ModId = "Backtrack";

    // The version in the mod's manifest (Backtrack.json beside the assembly),
    // empty when it cannot be read.
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        // Runs once, when ModEntry's static properties are initialized. Any failure logs a warning
        // and leaves the version empty.
        try
        {
            // Location can be empty, and the directory then null or empty; both are checked below.
            string? dir = Path.GetDirectoryName(typeof(ModEntry).Assembly.Location);
            string file = Path.Combine(dir ?? "", "Backtrack.json");
            if (dir != null && dir.Length > 0 && File.Exists(file)
                && JsonDocument.Parse(File.ReadAllText(file)).RootElement
                    .TryGetProperty("version", out var v))
                return v.GetString() ?? "";
        }
        catch (Exception e) { Log.Warn("[Backtrack] Could not read the mod's version: " + e.Message); }
        return "";
    }

    public static void Initialize()
    {
        // Loaded before patching, so MainProfilePatch finds BacktrackConfig.Current when its
        // postfix runs.
        BacktrackConfig.Load();

        try
        {
            // Makes libgcc_s visible process-wide before the patches are applied (see NativeUnwinder).
            NativeUnwinder.MakeGlobal();
            var harmony = new Harmony("norverex.backtrack");
            // A failure here skips every patch, but the hooks below are still installed.
            harmony.PatchAll(typeof(ModEntry).Assembly);
        }
        catch (Exception e)
        {
            Log.Warn("[Backtrack] Harmony unavailable, saves stay in the modded profile: " + e.Message);
        }

        // Outside any try: a failure here ends Initialize.
        SaveManager.Instance.Saved += CheckpointStore.OnRunSaved;
        UiHooks.Install();
        Coop.Install();

        try
        {
            // All four share one try, so a throw in one skips the ones after it.
            TurnHistory.Install();
            FightRecorder.Install();
            FightKeeper.Install();
            RewindTape.Install();
        }
        catch (Exception e)
        {
            // The rest of the mod still works without these.
            Log.Warn("[Backtrack] Undo turn, replays and mid-fight saves are unavailable in this game version: " + e.Message);
        }

        Log.Info($"[Backtrack] Initialized{(Version.Length > 0 ? " version " + Version : "")}. " +
                 $"Checkpoints live in {BacktrackConfig.DataDir}.");
    }
}
