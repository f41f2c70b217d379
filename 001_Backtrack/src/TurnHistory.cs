using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Serialization.Polymorphic;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Debug;
using MegaCrit.Sts2.Core.Nodes.Events;
using MegaCrit.Sts2.Core.Nodes.Events.Custom.CrystalSphere;
using MegaCrit.Sts2.Core.Nodes.GodotExtensions;
using MegaCrit.Sts2.Core.Nodes.Rewards;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Rooms.PlayerCombat;
using MegaCrit.Sts2.Core.Nodes.RunHistoryScreen.Timeline;
using MegaCrit.Sts2.Core.Nodes.Screens.InspectScreens;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.TreasureRoomRelic;
using MegaCrit.Sts2.Core.Platform.Os;
using MegaCrit.Sts2.Core.Rng;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;
using MegaCrit.Sts2.addons.mega_text;

namespace Backtrack
{
    /// <summary>
    /// Follows the fight being played: where each player turn starts in the fight's
    /// combat replay, and the points a rewind can take the fight back to.
    /// </summary>
    internal static class TurnHistory
    {
        // The moves queued in play, each paired with its position in the recording
        // and its running count, until the action starts.
        static readonly Dictionary<GameAction, (int boundary, int move)> WaitingMoves = new();

        static ActionQueueSet _hookedQueue;
        static ActionExecutor _hookedExecutor;
        static int _moves;

        public static FightRecord Current { get; private set; }

        // (a playback can record a fight while it replays it)
        public static bool Suspended { get; set; }

        // The components rewinding is built on, checked before any of it runs.
        public static void Install()
        {
            // Every private field and setter used by reflection is looked up first, and all
            // missing ones are reported together.
            string[] missing = new (Type, string)[]
            {
                (typeof(CombatReplayWriter), "_replay"),
                (typeof(ActionQueueSet), "_actionQueues"),
                (typeof(ActionQueueSynchronizer), "_netService"),
                (typeof(PlayerChoiceSynchronizer), "_netService"),
            }
            .Where(m => AccessTools.Field(m.Item1, m.Item2) == null)
            .Select(m => $"{m.Item1.Name}.{m.Item2}")
            .Concat(new[] { "NetService" }
                .Where(p => AccessTools.Property(typeof(RunManager), p)?.SetMethod == null))
            .ToArray();
            // Thrown before any handler is attached, so nothing is installed halfway.
            if (missing.Length > 0)
                throw new MissingMemberException("not found: " + string.Join(", ", missing));

            RunManager.Instance.RunStarted += state =>
                Safely("run start", () => OnRunStarted(state));
            RunManager.Instance.RoomExited += () => Safely("room exit", OnRoomExited);
            CombatManager.Instance.CombatSetUp += combat =>
                Safely("combat setup", () => OnCombatSetUp(combat));
            CombatManager.Instance.TurnEnded += combat =>
                Safely("side switch", () => OnSidesSwitched(combat));
            CombatManager.Instance.CombatEnded += _ => Safely("combat end", OnCombatEnded);
        }

        // A fault in a handler is logged and drops the record rather than leaving
        // it half updated.
        static void Safely(string what, Action handler)
        {
            try { handler(); }
            catch (Exception ex)
            {
                Log.Error($"[Backtrack] Undo turn: handling {what} failed: {ex}");
                // Later events see no fight and do nothing until the next combat sets one up.
                Current = null;
            }
        }

        // Only one fight is on file at a time, so leaving the room drops it -
        // unless a playback is inside it.
        static void OnRoomExited()
        {
            // A playback leaves rooms as it replays, which mustn't drop the fight being played
            // back.
            if (Suspended) return;
            Current = null;
            WaitingMoves.Clear();
        }

        // The fight is over; a turn that was opened but never played is dropped.
        static void OnCombatEnded()
        {
            if (Suspended) return;
            var fight = Current;
            if (fight != null)
            {
                fight.Ended = true;
                var open = fight.OpenTurn;
                if (open != null) fight.Turns.Remove(open);   // a turn never played is not one to go back to
            }
        }

        // Put back a fight, positioned where its save says it was. Only the marks
        // before that position are kept.
        public static void Restore(FightRecord fight, CombatReplay replay, TurnMark at,
            IEnumerable<TurnMark> turns, IEnumerable<TurnMark> points)
        {
            // How many entries the position skips below an index. Example: with at.Skip [4, 6],
            // index 8 gives 2, so a FeedTo of 8 becomes 6.
            int Consumed(int index) => at.Skip?.Count(s => s < index) ?? 0;

            var past = turns.ToList();
            var known = past
                .Where(t => t.IsClosed && t.Boundary < at.Boundary)
                .OrderBy(t => t.Ordinal).ToList();
            // The turn the save says is open may already have a mark of its own past
            // that position; it then opens again, unmarked.
            bool reopens = known.All(t => t.Ordinal != at.Ordinal)
                        && past.Any(t => t.Ordinal == at.Ordinal);
            var keptPoints = points.Where(p => p.IsClosed && p.Boundary < at.Boundary)
                .OrderBy(p => p.Boundary)
                .Select(p =>
                {
                    var copy = Copy(p);
                    // Entries the position itself skips are dropped, and the
                    // positions after them move down by as many.
                    if (p.FeedTo is { } feedTo && p.Skip is { } skip && at.Skip != null)
                    {
                        // Example: with at.Skip [4, 6], a Skip of [4, 6, 7] becomes [5] and a
                        // FeedTo of 8 becomes 6.
                        copy.FeedTo = feedTo - Consumed(feedTo);
                        copy.Skip = skip.Where(s => !at.Skip.Contains(s))
                            .Select(s => s - Consumed(s)).ToList();
                    }
                    return copy;
                }).ToList();
            // The position is copied, preferring a point at the same boundary, so the caller's
            // mark is never edited.
            var start = Copy(points.FirstOrDefault(p => p.Boundary == at.Boundary) ?? at);
            // The position reached is fed as it stands, with nothing to skip.
            start.FeedTo = null;
            start.Skip = null;
            keptPoints.Add(start);

            fight.Replay = replay;
            fight.Ended = false;
            // The next turn opened is numbered after the position's own.
            fight.PlayerTurnsStarted = at.Ordinal;
            fight.Turns.Clear();
            fight.Turns.AddRange(known);
            if (reopens) fight.Turns.Add(new TurnMark { Ordinal = at.Ordinal, TurnNumber = at.TurnNumber });
            fight.Points.Clear();
            fight.Points.AddRange(keptPoints);
            // Queued moves belong to the timeline being replaced.
            WaitingMoves.Clear();
            Current = fight;
        }

        // Undone moves stay redoable until a new move overwrites them. The current
        // timeline's marks are copied beside it, since both are edited as they go.
        public static void KeepForRedo(FightRecord fight)
        {
            // Only the first call after a move keeps a timeline, so repeated undos still redo to
            // the furthest point; a new move in play clears it.
            fight.Redo ??= new RedoTimeline
            {
                Replay = fight.Replay,
                Turns = fight.Turns.Select(Copy).ToList(),
                Points = fight.Points.Select(Copy).ToList(),
            };
        }

        // The points that can take the fight back - the goal of Back to and the
        // place Undo turn stops without crossing. One already met by another is
        // the same place.
        internal static IEnumerable<TurnMark> Spots(IEnumerable<TurnMark> turns,
            IEnumerable<TurnMark> points) =>
            points.Where(p => p.IsClosed).Concat(turns.Where(t => t.IsClosed))
                .GroupBy(p => p.Boundary).Select(g => g.First()).OrderBy(p => p.Boundary);

        /// <summary>
        /// Skip gets a list of its own, so editing one timeline's copy never changes the other's.
        /// </summary>
        static TurnMark Copy(TurnMark mark) => new TurnMark
        {
            Ordinal = mark.Ordinal,
            TurnNumber = mark.TurnNumber,
            Boundary = mark.Boundary,
            Fingerprint = mark.Fingerprint,
            Hp = mark.Hp,
            MaxHp = mark.MaxHp,
            Block = mark.Block,
            Energy = mark.Energy,
            HandSize = mark.HandSize,
            Move = mark.Move,
            FeedTo = mark.FeedTo,
            Skip = mark.Skip?.ToList(),
        };

        // The replay the writer is adding to.
        public static CombatReplay LiveReplay() =>
            Traverse.Create(RunManager.Instance.CombatReplayWriter).Field<CombatReplay>("_replay").Value;

        // A short digest of the full combat state, so two states can be compared.
        public static string Fingerprint()
        {
            try
            {
                var state = RunManager.Instance.DebugOnlyGetState();
                // A null fingerprint is stored as is, and marks without one still work.
                if (state == null) return null;    // no run
                var writer = new PacketWriter();
                writer.Write(NetFullCombatState.FromRun(state, null));
                // Only the written bytes are hashed, not the unused part of the buffer. Sixteen
                // hex characters keep the first 8 bytes of the digest.
                return Convert.ToHexString(SHA256.HashData(writer.Buffer.AsSpan(0, writer.BytePosition)))[..16];
            }
            catch (Exception ex)
            {
                Log.Warn("[Backtrack] Could not fingerprint the combat state: " + ex.Message);
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Recording.

        static void OnRunStarted(RunState _)
        {
            var queue = RunManager.Instance.ActionQueueSet;
            // The queue and executor may be kept between runs; each instance gets its handlers
            // once, so no move is recorded twice.
            if (!ReferenceEquals(_hookedQueue, queue))
            {
                _hookedQueue = queue;
                queue.ActionEnqueued += action => Safely("an action", () => OnActionEnqueued(action));
            }
            var executor = RunManager.Instance.ActionExecutor;
            if (!ReferenceEquals(_hookedExecutor, executor))
            {
                _hookedExecutor = executor;
                executor.BeforeActionExecuted += action => Safely("an action starting", () => OnActionStarting(action));
            }

            // A playback that starts a run keeps its fight.
            if (!Suspended) Current = null;    // nothing from the last run is reachable
        }

        static void OnCombatSetUp(CombatState combat)
        {
            if (Suspended) return;
            // Cleared before any check, so a fight that isn't followed leaves nothing from the
            // last one.
            Current = null;
            WaitingMoves.Clear();
            try
            {
                var run = RunManager.Instance;
                // Only single-player and hosted games, and not the daily run.
                if (run.NetService.Type is not (NetGameType.Singleplayer or NetGameType.Host)
                    || run.DailyTime != null)
                    return;
                if (run.DebugOnlyGetState() is not { } start) return;
                var replay = LiveReplay();
                // A recording that already holds entries didn't begin with this fight.
                if (replay == null || replay.events.Count != 0) return;    // the recording isn't this fight's own

                // A fight that isn't the run's first room is followed only when the
                // event choices that led to it are known (see EventFights).
                List<string> followed = null;
                if (start.CurrentRoomCount != 1
                    && (followed = EventFights.ChoicesBehind(start, replay, out string why)) == null)
                {
                    Log.Info($"[Backtrack] The fight on floor {start.TotalFloor} can't be undone: {why}");
                    return;
                }

                // The map drawings to load are carried into the recording.
                var drawings = run.MapDrawingsToLoad;
                // Carried in, so the drawings are in place when the recording is played back.
                if (drawings != null) replay.serializableRun.MapDrawings = drawings;

                var fight = new FightRecord
                {
                    Replay = replay,
                    StartTime = Traverse.Create(run).Field<long>("_startTime").Value,
                    Encounter = EncounterTitle(combat),
                    Floor = start.TotalFloor,
                    EventChoices = followed,
                };
                if (followed != null)
                    Log.Info($"[Backtrack] Following the fight on floor {start.TotalFloor}, " +
                        $"which started in an event after: {string.Join(", ", followed)}");
                // The first player turn is opened here; later ones when the sides switch to the
                // player.
                OpenTurn(fight, combat);
                Current = fight;
            }
            catch (Exception ex)
            {
                Log.Error($"[Backtrack] Could not start following the fight: {ex}");
            }
        }

        static void OnSidesSwitched(CombatState combat)
        {
            if (Suspended) return;
            var fight = Current;
            // Only a switch to the player side opens a turn.
            if (fight == null || fight.Ended || combat.CurrentSide != CombatSide.Player) return;
            OpenTurn(fight, combat);
        }

        // A player's turn: the one before it - never played, or one a move already
        // lies inside - hasn't happened.
        static void OpenTurn(FightRecord fight, CombatState combat)
        {
            // The count goes up even when the open turn is dropped, so ordinals can skip numbers.
            fight.PlayerTurnsStarted++;
            var open = fight.OpenTurn;
            if (open != null) fight.Turns.Remove(open);
            fight.Turns.Add(new TurnMark
            {
                Ordinal = fight.PlayerTurnsStarted,
                TurnNumber = LocalContext.GetMe(combat)?.PlayerCombatState?.TurnNumber
                    ?? fight.PlayerTurnsStarted,
            });
        }

        // Only moves made in play are recorded. The boundary of the move is its
        // position in the recording.
        static void OnActionEnqueued(GameAction action)
        {
            var fight = Current;
            if (Suspended || fight == null || fight.Ended
                || !ActionQueueSet.IsGameActionPlayerDriven(action)
                || !CombatManager.Instance.IsInProgress) return;
            // Any new move in play makes the undone moves unreachable.
            fight.Redo = null;

            var mark = fight.OpenTurn;
            try
            {
                var events = fight.Replay.events;
                // The move must be the last entry of the live recording, with the same networked
                // type, or its boundary would point at the wrong entry.
                if (!ReferenceEquals(fight.Replay, LiveReplay()) || events.Count == 0
                    || events[^1].eventType != CombatReplayEventType.PlayerAction
                    || events[^1].action?.GetType() != action.ToNetAction().GetType())
                {
                    // Our own marks say a move was made that was never recorded, so
                    // rewinding can't reproduce it.
                    Log.Warn($"[Backtrack] The fight's recording doesn't end with {action}; " +
                        $"{(mark != null ? $"turn {mark.TurnNumber}" : "this move")} can't be undone");
                    // Without a mark this turn can't be undone, but the fight stays followed.
                    if (mark != null) fight.Turns.Remove(mark);
                    return;
                }
                // The boundary is the number of entries before this move, so going back to it
                // replays everything up to but not including the move.
                int at = events.Count - 1;
                // The state is only fingerprinted when nothing else is still running.
                bool idle = IsIdle();
                string fingerprint = idle ? Fingerprint() : null;
                string move = MoveName(action);
                // Both numbers are needed when the move starts: the boundary places the point, and
                // the count checks that no move went missing in between.
                WaitingMoves[action] = (at, _moves++);

                if (mark != null)
                {
                    mark.Boundary = at;
                    mark.Fingerprint = fingerprint;
                    mark.Move = move;
                    Describe(mark);
                }

                // While anything is still running, the state is mid-resolution, so the point waits
                // or the move is named on a point already there.
                if (idle && WaitingForPlayers())
                    NotePoint(fight, at, fingerprint).Move = move;
                else
                {
                    // A point already at this boundary takes the move's name.
                    var last = fight.Points.LastOrDefault();
                    if (last?.Boundary == at) last.Move = move;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[Backtrack] Could not mark {(mark != null ? $"the start of turn {mark.TurnNumber}" : "a move")}: {ex}");
                if (mark != null) fight.Turns.Remove(mark);
            }
        }

        // When a queued move starts while everything still queued is the player's
        // own moves, at the player's turn, a point is noted before all of them,
        // with the entries to skip and how far to feed from it.
        static void OnActionStarting(GameAction action)
        {
            // The entry is removed whatever follows. A move not in the map, whether not made in
            // play or queued before a clear, is ignored.
            if (!WaitingMoves.Remove(action, out var move) || Suspended) return;
            var f = Current;
            if (f == null || f.Ended) return;
            var replay = LiveReplay();
            if (replay == null || !ReferenceEquals(replay, f.Replay)
                || f.Turns.Any(t => t.Boundary == move.boundary)) return;

            var queue = RunManager.Instance.ActionQueueSet;
            if (Traverse.Create(queue).Field("_actionQueues").GetValue() is not System.Collections.IEnumerable queues) return;
            var pending = queues.Cast<object>()
                .SelectMany(q => Traverse.Create(q).Field<List<GameAction>>("actions").Value ?? new())
                .ToList();
            // _moves counts every move enqueued so far, so this is how many moves were enqueued
            // from this one on. Example: this move got 5 and _moves is now 8, so exactly 3 must
            // still be queued.
            if (pending.Count != _moves - move.move) return;     // some of our moves never arrived
            if (!pending.All(a => ReferenceEquals(a, action) || WaitingMoves.ContainsKey(a))) return;   // someone else's
            if (!ReplayFeeder.AtPlayerTurn(() => true) || !SomeoneCanAct()) return;

            // The queued moves' positions in the recording, in order; the point
            // goes in before all of them.
            var order = pending.Select(a => ReferenceEquals(a, action)
                    ? move.boundary : WaitingMoves[a].boundary).OrderBy(at => at).ToList();
            // The queued moves are the last entries of the recording, so the point sits just
            // before them. Example: 20 entries with 3 moves queued gives boundary 17.
            int boundary = replay.events.Count - order.Count;
            // Only when this move is the first of them and no point lies at or past
            // that boundary yet.
            if (order[0] != move.boundary || f.Points.Any(p => p.Boundary >= boundary)) return;
            var point = NotePoint(f, boundary, Fingerprint());
            // Feeding from this point runs up to the current end of the recording, leaving out the
            // queued moves' own entries.
            point.FeedTo = replay.events.Count;
            point.Skip = order;
            point.Move = MoveName(action);
        }

        // Notes a point at the end of the recording whenever the players are
        // waiting to act and none is there yet.
        public static void Watch()
        {
            var fight = Current;
            if (Suspended || Rewinder.Busy || fight == null || fight.Ended) return;
            var replay = LiveReplay();
            if (replay == null || !ReferenceEquals(replay, fight.Replay)
                || fight.Points.LastOrDefault()?.Boundary == replay.events.Count
                || !WaitingForPlayers()) return;
            NotePoint(fight, replay.events.Count, Fingerprint());
        }

        static TurnMark NotePoint(FightRecord fight, int boundary, string fingerprint)
        {
            // A point already at this boundary is returned unchanged, keeping its first
            // fingerprint and state.
            var existing = fight.Points.FirstOrDefault(p => p.Boundary == boundary);
            if (existing != null) return existing;
            var me = LocalContext.GetMe(CombatManager.Instance.DebugOnlyGetState());
            var point = new TurnMark
            {
                Ordinal = fight.PlayerTurnsStarted,
                TurnNumber = me?.PlayerCombatState?.TurnNumber ?? fight.OpenTurn?.TurnNumber
                    ?? fight.PlayerTurnsStarted,
                Boundary = boundary,
                Fingerprint = fingerprint,
            };
            Describe(point);
            // Points past this boundary belong to a timeline that can't be reached any more.
            // Removing them keeps Points in ascending boundary order, which the last-point checks
            // rely on.
            fight.Points.RemoveAll(p => p.Boundary > boundary);
            fight.Points.Add(point);
            return point;
        }

        // How this player's share stands, read from the combat state.
        internal static void Describe(TurnMark mark)
        {
            // With no local player, the mark keeps the values it had.
            if (LocalContext.GetMe(CombatManager.Instance.DebugOnlyGetState()) is not { } me) return;
            mark.Hp = me.Creature.CurrentHp;
            mark.MaxHp = me.Creature.MaxHp;
            mark.Block = me.Creature.Block;
            mark.Energy = me.PlayerCombatState?.Energy ?? 0;
            mark.HandSize = me.PlayerCombatState?.Hand.Cards.Count ?? 0;
        }

        public static bool WaitingForPlayers() => ReplayFeeder.AtPlayerTurn() && SomeoneCanAct();

        // Some living player is in the phase where they can play and hasn't
        // readied the end of the turn.
        static bool SomeoneCanAct()
        {
            var combat = CombatManager.Instance;
            return combat.DebugOnlyGetState() is { } state && state.Players.Any(p =>
                !p.Creature.IsDead && p.PlayerCombatState is { Phase: PlayerTurnPhase.OneTurn }
                && !combat.IsPlayerReadyToEndTurn(p));
        }

        // The game's own name for the move, read back for the record (see TurnMark.Move).
        internal static string MoveName(GameAction action)
        {
            // Any lookup failure falls back to a generic name rather than losing the mark.
            try { return NameOf(action) ?? "the last move"; }
            catch (Exception) { return "the last move"; }
        }

        // A card its networked form can't resolve is looked up by its model id.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string NameOf(GameAction action) => action switch
        {
            PlayCardAction play => play.NetCombatCard.ToCardModelOrNull()?.Title
                ?? ModelDb.GetByIdOrNull<CardModel>(play.CardModelId)?.Title,
            UsePotionAction potion => potion.Player.GetPotionAtSlotIndex((int)potion.PotionIndex)
                ?.Title.GetFormattedText(),
            EndPlayerTurnAction => "End Turn",
            UndoEndPlayerTurnAction => "taking back End Turn",
            DiscardPotionGameAction => "discarding a potion",
            _ => null,
        };

        // ---------------------------------------------------------------------
        // Shared helpers

        public static bool IsIdle()
        {
            var run = RunManager.Instance;
            if (run.ActionExecutor.IsRunning) return false;
            // If the queues can't be read, only the executor decides.
            if (Traverse.Create(run.ActionQueueSet).Field("_actionQueues").GetValue() is not System.Collections.IEnumerable qs) return true;
            return qs.Cast<object>().All(q =>
                !(Traverse.Create(q).Field<List<GameAction>>("actions").Value?.Count > 0));
        }

        static string EncounterTitle(CombatState combat)
        {
            // A title that can't be formatted is left empty so the fight is still followed.
            try { return combat.Encounter?.Title.GetFormattedText() ?? ""; }
            catch { return ""; }
        }
    }
}
