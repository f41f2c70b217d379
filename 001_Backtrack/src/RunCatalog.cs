using System.Text.Json;
using MegaCrit.Sts2.Core.Logging;

namespace Backtrack;

/// <summary>A recorded run with its status and the text shown for it.</summary>
internal sealed class RunEntry
{
    public RunEntry(RunIndex run, RunStatus status, string statusText)
    {
        Run = run;
        Status = status;
        StatusText = statusText;
    }

    public RunIndex Run { get; }
    public RunStatus Status { get; }
    public string StatusText { get; }
}

/// <summary>
/// All known runs, in the order they should appear: the run in progress first, then the
/// most recently captured.
/// </summary>
internal static class RunCatalog
{
    public static List<RunEntry> Load()
    {
        // The start time of each save slot's open run. A recorded run counts as in progress only
        // when it matches the slot of its own kind.
        var inProgressSingle = GameSaves.SlotStartTime(false);
        var inProgressMulti = GameSaves.SlotStartTime(true);

        var entries = new List<RunEntry>();
        foreach (var run in CheckpointStore.AllRuns())
        {
            var inProgress = run.Multiplayer ? inProgressMulti : inProgressSingle;
            if (inProgress == run.StartTime)
            {
                entries.Add(new RunEntry(run, RunStatus.InProgress, "In progress"));
                continue;
            }

            // A run that is not open is finished if it has a history entry, and set aside
            // otherwise.
            var outcome = Outcome(run.StartTime);
            if (outcome != null)
                entries.Add(new RunEntry(run, RunStatus.Finished, outcome));
            else
                entries.Add(new RunEntry(run, RunStatus.SetAside, "Set aside"));
        }

        // The run in progress belongs at the top, however recently the others were captured.
        return entries
            .OrderBy(e => e.Status == RunStatus.InProgress ? 0 : 1)
            .ThenByDescending(e => e.Run.LastCapturedAt)
            .ToList();
    }

    /// <summary>
    /// How a finished run ended, as its history entry states; null if it has none.
    /// </summary>
    internal static string? Outcome(long startTime)
    {
        // No history entry means null, which the caller lists as set aside.
        if (!GameSaves.HistoryExists(startTime))
            return null;

        try
        {
            var text = GameSaves.Store.ReadFile(GameSaves.HistoryPath(startTime, ".run"));
            // An empty history file still counts as finished, only with no stated outcome.
            if (string.IsNullOrEmpty(text))
                return "Finished";

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // The order matters: a run flagged both as won and as abandoned shows as Victory.
            if (root.TryGetProperty("win", out var win) && win.ValueKind == JsonValueKind.True)
                return "Victory";

            if (root.TryGetProperty("was_abandoned", out var abandoned)
                && abandoned.ValueKind == JsonValueKind.True)
                return "Abandoned";

            // A killer value that is neither a string nor null makes GetString throw, and the
            // catch below turns that into "Finished".
            if (root.TryGetProperty("killed_by_encounter", out var killer) && killer.GetString() is { } id)
            {
                var title = EncounterTitle(id);
                if (title != null)
                    return $"Died to {title}";
            }

            return "Died";
        }
        catch (Exception ex)
        {
            // An unreadable or malformed entry still lists the run as finished, not set aside.
            Log.Warn($"[Backtrack] Could not read the history entry of run {startTime}: {ex.Message}");
            return "Finished";
        }
    }

    /// <summary>Localized title of an encounter, by its model id; null if unknown.</summary>
    private static string? EncounterTitle(string id)
    {
        try
        {
            // Any failure to resolve the id yields null, so the caller falls back to a plain
            // "Died".
            var model = MegaCrit.Sts2.Core.Models.ModelDb
                .GetByIdOrNull<MegaCrit.Sts2.Core.Models.EncounterModel>(
                    MegaCrit.Sts2.Core.Models.ModelId.Deserialize(id));
            return model?.Title.GetFormattedText();
        }
        catch
        {
            return null;
        }
    }
}
