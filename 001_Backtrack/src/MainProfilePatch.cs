using System.Linq;
using System.Reflection;
using HarmonyLib;
using MegaCrit.Sts2.Core.Debug;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

// After the game's startup handling of modded runs, switches back to the main
// save profile when the config allows it and no other gameplay mod is loaded.
[HarmonyPatch]
internal static class MainProfilePatch
{
    /// <summary>
    /// Order matters: the first name present in this game version is patched.
    /// </summary>
    private static readonly string[] HookNames = { "DisableSentryIfModded", "DisableGdExtensionIfModded" };

    // The first of the hook names the game version has.
    private static MethodBase? TargetMethod() =>
        HookNames.Select(name => AccessTools.Method(typeof(SentryService), name))
            .FirstOrDefault(m => m != null);

    private static bool Prepare()
    {
        // Returning false makes Harmony skip this patch class instead of failing the whole
        // PatchAll.
        if (TargetMethod() != null) return true;
        Log.Warn("[Backtrack] No main-profile startup hook in this game version: saves stay in the modded profile.");
        return false;
    }

    private static void Postfix()
    {
        // Nothing to undo when the game is not running in modded mode.
        if (!UserDataPathProvider.IsRunningModded) return;
        if (!BacktrackConfig.Current.UseMainProfile)
        {
            Log.Info("[Backtrack] use_main_profile is off: saves stay in the modded profile.");
            return;
        }
        var gameplayMods = ModManager.GetLoadedMods()
            .Where(m => m.manifest?.id != ModEntry.ModId && (m.manifest?.affectsGameplay ?? true))
            .Select(m => m.manifest?.id ?? "?")
            .ToList();
        if (gameplayMods.Count > 0)
        {
            Log.Info("[Backtrack] Gameplay mods loaded (" + string.Join(", ", gameplayMods) + "): saves stay in the modded profile.");
            return;
        }
        // Clearing the flag after the game's own startup handling points saves back to the main
        // profile.
        UserDataPathProvider.IsRunningModded = false;
        Log.Info("[Backtrack] Using your main save profile (no other gameplay mods loaded).");
    }
}
