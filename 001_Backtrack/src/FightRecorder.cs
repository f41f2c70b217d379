using System.Collections.Generic;
using System.Linq;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace Backtrack;

// Follows each fight of the current run through the turn history's live replay.
// At the fight's end, the replay is handed to ReplayStore together with the
// fight's metadata and the run's skeleton.
internal static class FightRecorder
{
    /// <summary>
    /// Null means no fight is being recorded; the turn-start and end handlers check it before doing
    /// anything.
    /// </summary>
    private static CombatReplay? _replay; // the fight's live replay
    private static FightReplayInfo? _fight; // metadata of the fight
    private static ReplayRun? _run; // the run's skeleton for the run list
    private static bool _won;

    public static void Install()
    {
        CombatManager.Instance.CombatSetUp += combat =>
            Safely("combat setup", () => OnCombatSetUp(combat));
        CombatManager.Instance.TurnStarted += combat =>
            Safely("turn start", () => OnTurnStarted(combat));
        CombatManager.Instance.CombatWon += _ => _won = true;
        CombatManager.Instance.CombatEnded += _ => Safely("combat end", OnCombatEnded);
    }

    // A handler's failure is logged and drops the fight's recording.
    private static void Safely(string what, System.Action handler)
    {
        try { handler(); }
        catch (System.Exception e)
        {
            Log.Error($"[Backtrack] Fight recording: handling {what} failed: {e}");
            // Clearing the replay makes the later turn-start and end handlers skip this fight, so
            // a failure drops the whole recording rather than storing part of it.
            _replay = null;
        }
    }

    private static void OnCombatSetUp(CombatState combat)
    {
        // Cleared first so that a fight skipped below is never stored under the previous fight's
        // metadata.
        _replay = null;
        var runs = RunManager.Instance;
        // A replay being watched, or a daily run, records nothing.
        if (ReplayViewer.Active || runs.DailyTime != null) return;
        var state = runs.DebugOnlyGetState();
        // The turn history's live replay, still empty at the fight's start.
        var replay = TurnHistory.LiveReplay();
        // A replay that already holds events is skipped, so only fights followed from their first
        // event are recorded.
        if (state == null || replay == null || replay.events.Count > 0) return;
        // Past the room's first fight, only a fight behind an event's choices is recorded.
        List<string>? choices = null;
        if (state.CurrentRoomCount != 1
            && (choices = EventFights.ChoicesBehind(state, replay, out _)) == null)
            return;
        var me = LocalContext.GetMe(combat);
        _fight = new FightReplayInfo
        {
            Floor = state.TotalFloor,
            ActIndex = state.CurrentActIndex,
            ActTitle = Text(() => state.Act.Title.GetFormattedText()) ?? $"Act {state.CurrentActIndex + 1}",
            Encounter = Text(() => combat.Encounter?.Title.GetFormattedText()) ?? "",
            EncounterId = combat.Encounter?.Id.ToString() ?? "",
            RoomType = combat.Encounter?.RoomType.ToString() ?? "",
            HpBefore = me?.Creature.CurrentHp ?? 0,
            MaxHp = me?.Creature.MaxHp ?? 0,
            LocalNetId = LocalContext.NetId ?? me?.NetId ?? 0UL,
            GameVersion = replay.version,
            ModelIdHash = replay.modelIdHash,
            EventChoices = choices,
        };
        _run = new ReplayRun
        {
            StartTime = HarmonyLib.Traverse.Create(runs).Field<long>("_startTime").Value is long t && t != 0
                ? t : replay.serializableRun.StartTime,
            Character = Text(() => me?.Character.Title.GetFormattedText()) ?? "",
            Ascension = state.AscensionLevel,
            Multiplayer = state.Players.Count > 1,
            Players = state.Players.Count > 1
                ? state.Players
                    .OrderBy(p => p == me ? 0 : 1)
                    .Select(p => new RunPlayer
                    {
                        NetId = p.NetId,
                        Character = Text(() => p.Character.Title.GetFormattedText()) ?? "",
                        Name = CheckpointStore.PlayerName(runs.NetService.Platform, p.NetId),
                    })
                    .ToList()
                : null,
        };
        _won = false;
        // Set last: if anything above throws, the replay stays null and nothing half-built is
        // recorded.
        _replay = replay;
    }

    private static void OnTurnStarted(CombatState combat)
    {
        if (_replay == null || _fight == null) return;
        // Enemy turn starts are ignored.
        if (combat.CurrentSide != CombatSide.Player) return;
        _fight.Turns++; // counts the player's turns
        // Without the player's own turn number, the count of turn starts stands in.
        _fight.LastTurnNumber = LocalContext.GetMe(combat)?.PlayerCombatState?.TurnNumber ?? _fight.Turns;
    }

    private static void OnCombatEnded()
    {
        var replay = _replay;
        // Cleared before storing, so a second CombatEnded for the same fight stores nothing.
        _replay = null;
        if (replay == null || _fight == null || _run == null || ReplayViewer.Active || replay.events.Count == 0) return;
        var fight = _fight;
        var run = _run;
        fight.Won = _won;
        fight.Events = replay.events.Count;
        // The room hash of the turn history's current record, when that record holds this replay.
        fight.RoomHash = TurnHistory.Current is { } current && ReferenceEquals(current.Replay, replay)
            ? current.RoomHash
            : null;
        fight.RecordedAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // At least 1: a fight that ends before any player turn start still reports turn 1.
        fight.LastTurnNumber = System.Math.Max(fight.LastTurnNumber, 1);
        // Hit points after the fight, never below zero.
        if (RunManager.Instance.DebugOnlyGetState() is { } state
            && LocalContext.GetMe(state) is { } me)
            fight.HpAfter = System.Math.Max(0, me.Creature.CurrentHp);
        // A storage failure is logged here with the floor, apart from the handler failures that
        // Safely logs.
        try { ReplayStore.Record(replay, run, fight); }
        catch (System.Exception e)
        {
            Log.Error($"[Backtrack] Could not store the recording of the fight on floor {fight.Floor}: {e}");
        }
    }

    // Text that can throw mid-handler (modded acts and encounters, names).
    private static string? Text(System.Func<string> text)
    {
        try { return text(); }
        catch { return null; }
    }
}
