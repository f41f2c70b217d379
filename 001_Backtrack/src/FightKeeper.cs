using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Backtrack.Gui;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace Backtrack;

// The mid-fight save. While the players are at their turn, each change to
// the fight is written to disk, and on the next load it's picked up right
// there - the cards back where they were, the HP, the gold - instead of the
// whole fight being gone.
internal static class FightKeeper
{
    const string InfoFile = "fight.json";
    const string RecordingFile = "fight.mcr.gz";

    // How long to wait for the game (and the Rewinder running ahead of us) to
    // finish loading before going ahead anyway.
    const double SettleTimeoutSeconds = 20;

    // How long a co-op load waits for the others' Backtrack to answer before
    // going with what it has heard.
    const double HelloTimeoutSeconds = 8;

    /// <summary>
    /// Marker for _keptEvents, apart from -1 (never looked at) and every real event count (0 or
    /// more), so game over discards only once per fight.
    /// </summary>
    const int GameOver = -2;

    static bool _loading;
    static int _keptEvents = -1;   // the fight's size when it was last looked at
    static FightRecord? _keptFight;
    /// <summary>
    /// Start time of a run whose saved fight a pickup chose to leave on disk; 0 means none. Cleared
    /// by the next combat setup or the next real save.
    /// </summary>
    static long _leftAlone;
    static bool _pickingUp;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static void Install()
    {
        // RunStarted fires when a fresh run is created (continue included); the
        // slot load comes right after it on the same frame.
        RunManager.Instance.RunStarted += _ => _loading = true;

        // Each hook goes through Safely, so an exception is logged instead of reaching the game's
        // event dispatch.
        RunManager.Instance.RoomEntered += () => Safely("room entry", OnRoomEntered);
        CombatManager.Instance.CombatSetUp += combat => Safely("combat setup", () => OnCombatSetUp(combat));
        CombatManager.Instance.CombatEnded += _ => Safely("combat end", OnCombatEnded);

        ((SceneTree)Godot.Engine.GetMainLoop()).Root
            .CallDeferred(Node.MethodName.AddChild,
                new FightKeeperNode { Name = "BacktrackFightKeeper" });
    }

    // Keeping a save and picking one up are best-effort side effects; if one of them
    // throws, the run keeps going rather than being lost with the fight.
    internal static void Safely(string what, Action handler)
    {
        try { handler(); }
        catch (Exception e) { Log.Error($"[Backtrack] Mid-fight save: handling {what} failed: {e}"); }
    }

    // ---- The file ---------------------------------------------------------

    static string InfoPath(long startTime) => Path.Combine(CheckpointStore.RunDir(startTime), InfoFile);
    static string RecordingPath(long startTime) => Path.Combine(CheckpointStore.RunDir(startTime), RecordingFile);

    /// <summary>What's saved for this run, or null; a file that won't read is gone.</summary>
    public static SavedFight? Read(long startTime)
    {
        var info = InfoPath(startTime);
        if (!File.Exists(info)) return null;
        try { return JsonSerializer.Deserialize<SavedFight>(File.ReadAllText(info)); }
        catch (Exception e)
        {
            Log.Warn($"[Backtrack] Unreadable saved fight {info}: {e.Message}");
            return null;
        }
    }

    /// <summary>The run's saved fight, if one exists and the game can still play it.</summary>
    public static SavedFight? ResumableFrom(RunIndex run)
    {
        var saved = Read(run.StartTime);
        // A save counts only if it was made in the room the run's head checkpoint is in.
        if (saved is null || run.Find(run.Head)?.Hash != saved.RoomHash) return null;
        return CanPlay(saved, out _) ? saved : null;
    }

    /// <summary>Remove the saved fight, and hand back the bytes so it can still be put back.</summary>
    public static List<(string Path, byte[] Bytes)> Discard(long startTime)
    {
        var removed = new List<(string, byte[])>();
        foreach (var path in new[] { InfoPath(startTime), RecordingPath(startTime) })
        {
            try
            {
                if (!File.Exists(path)) continue;
                // Bytes are kept before the delete. If the delete then fails, the file is still
                // listed, and PutBack just rewrites the same bytes.
                removed.Add((path, File.ReadAllBytes(path)));
                File.Delete(path);
            }
            catch (Exception e) { Log.Warn($"[Backtrack] Could not delete {path}: {e.Message}"); }
        }
        if (removed.Count > 0) Log.Info($"[Backtrack] Dropped the saved fight of run {startTime}");
        return removed;
    }

    /// <summary>Put back what <see cref="Discard"/> took, when it turned out not to come to anything</summary>
    public static void PutBack(List<(string Path, byte[] Bytes)> files)
    {
        // Restored in reverse of Discard's order, so the info file, which Read looks for,
        // reappears only after its recording is back.
        foreach (var (path, bytes) in files.AsEnumerable().Reverse())
        {
            try { File.WriteAllBytes(path, bytes); }
            catch (Exception e) { Log.Warn($"[Backtrack] Could not put {path} back: {e.Message}"); }
        }
    }

    /// <summary>
    /// Whether the saved fight can be set up by this game. A recording of foreign
    /// model ids can't be replayed at all, so those fights start over instead.
    /// </summary>
    static bool CanPlay(SavedFight saved, out string why)
    {
        why = "";
        if (saved.ModelIdHash == ModelIdSerializationCache.Hash) return true;
        // An empty stored version is shown as "another".
        why = "it was saved on game version " + (saved.GameVersion.Length > 0 ? saved.GameVersion : "another");
        return false;
    }

    // ---- Keeping a save ---------------------------------------------------

    // One keepable moment for each change to the fight's recording: after the
    // recording watch has recorded it, during the player's own turns (the same
    // window undo lives in).
    internal static void Keep()
    {
        // While a pickup is replaying the recording, each replayed event would otherwise be saved
        // over the very file being resumed from.
        if (_pickingUp || Rewinder.Busy || TurnHistory.Suspended || ReplayViewer.Active) return;
        var fight = TurnHistory.Current;
        // Only the fight's own recording is kept. Any other live replay is left alone.
        if (fight is null || fight.Ended || fight.RoomHash is null ||
            TurnHistory.LiveReplay() is not { } live || live != fight.Replay) return;

        // Over: nothing can be undone any more, and there's no fight left to come
        // back to, so nothing's worth keeping.
        if (RunManager.Instance.IsGameOver)
        {
            if (!ReferenceEquals(fight, _keptFight) || _keptEvents != GameOver)
            {
                Discard(fight.StartTime);
                _keptFight = fight;
                _keptEvents = GameOver;
            }
            return;
        }

        int events = live.events.Count;
        // Cheap check first. An unchanged event count for the same fight means the last decision
        // still stands.
        if (ReferenceEquals(fight, _keptFight) && events == _keptEvents) return;  // nothing's happened since
        if (!TurnHistory.WaitingForPlayers()) return;   // whoever's turn it isn't, nothing's changed

        // Turns that are closed, or an event fight's options (which only open once, so
        // there's no turn of either to wait for). A fight that has neither - nothing
        // held, no event - is not worth a recording, so nothing is kept for it, but the
        // ordinary end still has to sweep away whatever an earlier, now empty save kept.
        if (fight.Turns.Any(t => t.IsClosed) || fight.EventChoices is not null)
        {
            Save(fight, live, events);
            _leftAlone = 0;
        }
        else if (fight.StartTime != _leftAlone) Discard(fight.StartTime);

        _keptFight = fight;
        _keptEvents = events;
    }

    static void Save(FightRecord fight, CombatReplay live, int events)
    {
        var combat = CombatManager.Instance.DebugOnlyGetState();
        var me = combat is null ? null : LocalContext.GetMe(combat);
        var open = fight.OpenTurn;
        var saved = new SavedFight
        {
            StartTime = fight.StartTime,
            RoomHash = fight.RoomHash,
            Multiplayer = RunManager.Instance.NetService.Type == NetGameType.Host,
            Floor = fight.Floor,
            Encounter = fight.Encounter,
            Point = new TurnMark
            {
                Ordinal = fight.PlayerTurnsStarted,
                TurnNumber = me?.PlayerCombatState?.TurnNumber ?? open?.TurnNumber ?? fight.PlayerTurnsStarted,
                Boundary = events, Fingerprint = TurnHistory.Fingerprint(),
                Hp = me?.Creature.CurrentHp ?? 0, MaxHp = me?.Creature.MaxHp ?? 0,
                Block = me?.Creature.Block ?? 0,
                Energy = me?.PlayerCombatState?.Energy ?? 0,
                HandSize = me?.PlayerCombatState?.Hand.Cards.Count ?? 0,
            },
            TurnOpen = open is not null && open.Ordinal == fight.PlayerTurnsStarted,
            Turns = fight.Turns.Where(t => t.IsClosed).ToList(),
            Points = fight.Points.Where(p => p.Boundary <= events).ToList(),
            RunTime = RunManager.Instance.RunTime,
            EventChoices = fight.EventChoices?.ToList(),
            SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            GameVersion = live.version ?? "",
            ModelIdHash = live.modelIdHash,
        };
        Write(saved, live);
        Log.Debug($"[Backtrack] Saved the fight on floor {fight.Floor} at {saved.Label} ({events} events)");
    }

    /// <summary>
    /// Write a save and its recording to the run's files, over whatever they
    /// held before.
    /// </summary>
    internal static void Write(SavedFight saved, CombatReplay recording)
    {
        Directory.CreateDirectory(CheckpointStore.RunDir(saved.StartTime));
        // Recording first, info last. The info's Boundary is what PickUp checks the recording's
        // event count against, so a recording without a matching info is refused.
        ReplayStore.WriteRecording(RecordingPath(saved.StartTime), recording, saved.Point.Boundary);
        DurableFile.WriteText(InfoPath(saved.StartTime), JsonSerializer.Serialize(saved, Json));
    }

    // ---- Picking one up ---------------------------------------------------

    static void OnCombatEnded()
    {
        if (TurnHistory.Suspended || Rewinder.Busy || ReplayViewer.Active) return;
        // With no fight record, the run's start time is read from RunManager's private field. 0
        // means there is no run to clean up.
        long startTime = TurnHistory.Current?.StartTime ?? Traverse.Create(RunManager.Instance).Field<long>("_startTime").Value;
        if (startTime != 0) Discard(startTime);
        _keptFight = null;
    }

    static void OnCombatSetUp(CombatState combat)
    {
        // The flag is consumed here, so only the first setup after a load can pick up a save.
        // Later fights in the run see false.
        bool loading = _loading;
        _loading = false;
        _leftAlone = 0;
        // A record that already has events is a fight in progress, not one being set up.
        if (TurnHistory.Suspended || ReplayViewer.Active || TurnHistory.Current is not { } fight
            || fight.Replay.events.Count != 0) return;   // only a fight that's just being set up

        fight.RoomHash = CheckpointStore.SlotHash(RunManager.Instance.NetService.Type == NetGameType.Host);

        var saved = Read(fight.StartTime);
        if (saved is null) return;

        // A save met on a fight that wasn't just loaded is one this run has moved past, so it
        // goes.
        if (!loading || fight.RoomHash is null || saved.RoomHash != fight.RoomHash)
        {
            // An older mod's save (the room hash came back empty then), or a
            // different fight than this one - either way it can't be picked up.
            Discard(fight.StartTime);
            return;
        }

        if (!CanPlay(saved, out var why))
        {
            Log.Warn($"[Backtrack] Can't pick up the saved fight of run {fight.StartTime}: {why}");
            Discard(fight.StartTime);
            Notice.Show("This fight starts over: " + why + ".", 8);
            return;
        }

        Log.Info($"[Backtrack] Picking up the fight on floor {saved.Floor} ({saved.Encounter}) at " +
                 $"{saved.Label}, saved {DateTimeOffset.FromUnixTimeSeconds(saved.SavedAt).ToLocalTime():g}");
        Curtain.Show($"Back to {saved.Label}…");
        // Set before the task starts, so Keep stops at once, even before the first await.
        _pickingUp = true;
        TaskHelper.RunSafely(Resume(fight, saved));
    }

    // A fight saved after an event's options is picked up when the load lands back
    // at the start of that event, in single-player and co-op runs but not in dailies,
    // and only if the room is still the one it was saved in.
    static void OnRoomEntered()
    {
        bool loading = _loading;
        _loading = false;
        // The same one-shot load flag as combat setup. An event pickup already under way isn't
        // started twice.
        if (!loading || TurnHistory.Suspended || ReplayViewer.Active || _pickingUp) return;
        var runManager = RunManager.Instance;
        bool coop = runManager.NetService.Type == NetGameType.Host;
        if (runManager.NetService.Type != NetGameType.Singleplayer && !coop) return;
        if (runManager.DailyTime != null || !EventFights.AtEventStart()) return;

        long startTime = Traverse.Create(runManager).Field<long>("_startTime").Value;
        var saved = Read(startTime);
        // Needs a save with at least one event choice, made in this same room.
        if (saved is not { EventChoices.Count: > 0 } || saved.RoomHash != CheckpointStore.SlotHash(coop)) return;

        if (!CanPlay(saved, out var why))
        {
            Log.Warn($"[Backtrack] Can't pick up the saved fight of run {startTime}: {why}");
            Discard(startTime);
            Notice.Show("Back at the start of the event: " + why + ".", 8);
            return;
        }

        Log.Info($"[Backtrack] Picking up the fight on floor {saved.Floor} ({saved.Encounter}) at " +
                 $"{saved.Label}, after the event's options ({string.Join(", ", saved.EventChoices!)}), saved " +
                 $"{DateTimeOffset.FromUnixTimeSeconds(saved.SavedAt).ToLocalTime():g}");
        Curtain.Show($"Back to {saved.Label}…");
        _pickingUp = true;
        // A null record marks an event pickup. PickUp then checks for the event start instead of a
        // running fight.
        TaskHelper.RunSafely(Resume(null, saved));
    }

    static async Task Resume(FightRecord? loaded, SavedFight saved)
    {
        // Cleared on every way out, exceptions included, or Keep would stay off for the rest of
        // the session.
        try { await PickUp(loaded, saved); }
        finally { _pickingUp = false; }
    }

    static async Task PickUp(FightRecord? loaded, SavedFight saved)
    {
        try
        {
            // The game lands us in the fight while it's still setting up (the
            // hooks fire before the players are returned to their zones), the
            // rooms are still shifting under us, and co-op has the load's
            // snapshot arriving a beat later still - so wait until nothing is
            // moving before the recording's events start playing out.
            await WaitUntilSettled();
            // Settling can take seconds, so the fight or event is checked again before anything is
            // replayed.
            bool stillHere = loaded is null
                ? EventFights.AtEventStart()
                : TurnHistory.Current == loaded && CombatManager.Instance.IsInProgress;
            if (!stillHere || Rewinder.Busy)
            {
                Log.Warn("[Backtrack] The loaded fight was gone before it could be picked up; it stays saved");
                // The save stays on disk, and Keep is told not to discard it for this fight.
                _leftAlone = saved.StartTime;
                Curtain.HideNow();
                return;
            }

            var replay = ReplayStore.ReadRecording(RecordingPath(saved.StartTime));
            // Events are counted after reading, so a recording that doesn't match its info is
            // treated as a failed pickup.
            if (replay.events.Count != saved.Point.Boundary)
                throw new InvalidDataException($"its recording has {replay.events.Count} events, not {saved.Point.Boundary}");

            // Co-op is asked only after settling, when the others' answers have had time to
            // arrive.
            if (RunManager.Instance.NetService.Type == NetGameType.Host &&
                await EveryoneCanFollow(saved.EventChoices is not null) is { } objection)
            {
                Log.Warn("[Backtrack] Not picking up the co-op fight: " + objection);
                _leftAlone = saved.StartTime;
                Curtain.HideNow();
                Notice.Show(saved.EventChoices is not null
                    ? "Back at the start of the event: " + objection + "."
                    : "This fight starts over: " + objection + ".", 10);
                return;
            }

            var fight = new FightRecord
            {
                Replay = replay, StartTime = saved.StartTime, Encounter = saved.Encounter,
                Floor = saved.Floor, RoomHash = saved.RoomHash, PlayerTurnsStarted = saved.Point.Ordinal,
                EventChoices = saved.EventChoices,
            };
            var turns = saved.Turns.ToList();
            // The open turn has no closed mark, so one is rebuilt from the saved point.
            if (saved.TurnOpen) turns.Add(new TurnMark { Ordinal = saved.Point.Ordinal, TurnNumber = saved.Point.TurnNumber });

            if (!TurnRewinder.BeginResume(fight, saved.Point, new()
            {
                Going = "Picking the fight up at " + saved.Label,
                Curtain = "Back to " + saved.Label + "…",
                Where = saved.Label + ", where the fight was left",
                Source = replay,
                Fallbacks = saved.Turns,
                RunTime = saved.RunTime,
                AtPoint = (live, at) => TurnHistory.Restore(fight, live, at, turns, saved.Points),
                GaveUp = () => Discard(saved.StartTime),
            }))
            {
                Log.Warn("[Backtrack] Something else was going on, so the saved fight wasn't picked up; it stays saved");
                _leftAlone = saved.StartTime;
                Curtain.HideNow();
            }
        }
        catch (Exception e)
        {
            Log.Error($"[Backtrack] Could not pick up the saved fight: {e}");
            // Any failure drops the save, so the next load starts the fight over rather than
            // failing again.
            Discard(saved.StartTime);
            Curtain.HideNow();
            Notice.Show($"Picking the fight up at {saved.Label} didn't work, so it starts over" +
                        $"{(saved.EventChoices is not null ? " from the event" : "")}.\n" +
                        $"{Rewinder.Sentence(e.Message)}", 10);
        }
    }

    // Until the game is past its own loading and the rooms have finished
    // moving for a few frames running - or gives up after a while if they
    // never do.
    static async Task WaitUntilSettled()
    {
        var game = NGame.Instance;
        var tree = (SceneTree)Godot.Engine.GetMainLoop();
        var deadline = DateTime.UtcNow.AddSeconds(SettleTimeoutSeconds);
        int quietFrames = 0;
        // Ten frames in a row must be quiet. One busy frame starts the count again at zero. After
        // 20 seconds it goes ahead regardless.
        while (quietFrames < 10 && DateTime.UtcNow < deadline)
        {
            bool busy = Rewinder.Busy || game.Transition.InTransition ||
                        RunManager.Instance.NetService.IsGameLoading;
            quietFrames = busy ? 0 : quietFrames + 1;
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>
    /// The co-op answer to <see cref="CanPlay"/>: everyone has to pick the fight
    /// up, so if anyone has an objection - or no Backtrack at all - there's no
    /// attempt. Waits until the fight can be picked up, everyone has answered, or
    /// the time is up, and hands back the objection, if any.
    /// </summary>
    static async Task<string?> EveryoneCanFollow(bool eventFight)
    {
        var deadline = DateTime.UtcNow.AddSeconds(HelloTimeoutSeconds);
        // Polls every 200 ms until the fight can be followed, everyone has answered, or 8 seconds
        // pass, so about 40 polls at most.
        while (!Coop.CanUndoInPlace(out var objection, eventFight) &&
               !Coop.EveryoneAnswered() && DateTime.UtcNow < deadline)
            await Task.Delay(200);

        // Asked once more, whatever ended the wait.
        return Coop.CanUndoInPlace(out var last, eventFight) ? null : last;
    }
}

// Runs the fight's point watch, the keeping of the save and the co-op undo
// buttons a few times a second.
public sealed partial class FightKeeperNode : Node
{
    double _since;

    public override void _Process(double delta)
    {
        _since += delta;
        // Ten runs a second at most. Resetting to 0 drops time past 0.1, so a long frame doesn't
        // cause runs to catch up.
        if (_since < 0.1) return;
        _since = 0;

        // Watch runs before Keep in the same tick, so a save made this tick already carries the
        // points Watch just recorded.
        FightKeeper.Safely("the fight's points", TurnHistory.Watch);
        FightKeeper.Safely("the fight", FightKeeper.Keep);
        FightKeeper.Safely("co-op undo buttons", Coop.ShareUndoState);
    }
}
