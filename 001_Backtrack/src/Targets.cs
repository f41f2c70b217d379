using HarmonyLib;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Runs;

namespace Backtrack;

/// <summary>
/// Keyed on the in-memory run start time.
/// </summary>
internal static class Targets
{
    /// <summary>
    /// The recorded run the game currently has open, or null.
    ///
    /// Singleplayer and multiplayer host only; daily runs are excluded. A run without any
    /// checkpoint is not returned.
    /// </summary>
    public static RunIndex? ActiveRun()
    {
        var rm = RunManager.Instance;
        // Nothing is returned outside a run or during a daily run.
        if (!rm.IsInProgress || rm.DailyTime != null)
            return null;
        // Multiplayer clients get null, and only singleplayer and host pass.
        if (rm.NetService.Type is not (NetGameType.Singleplayer or NetGameType.Host))
            return null;

        // _startTime is set only once a run has actually been restored or begun; until then
        // the last start time seen is used.
        var startTime = Traverse.Create(rm).Field<long>("_startTime").Value;
        // Zero means unset. If the fallback is also zero, nothing is loaded.
        if (startTime == 0)
            startTime = CheckpointStore.LastSeenStartTime;
        var existing = startTime != 0 ? CheckpointStore.LoadRun(startTime) : null;
        // A run record without checkpoints is treated as absent.
        return existing is { Checkpoints.Count: > 0 } ? existing : null;
    }

    /// <summary>True if any run has a recorded history to navigate.</summary>
    public static bool AnyRuns() => CheckpointStore.AllRuns().Count > 0 || ReplayStore.Any();
}
