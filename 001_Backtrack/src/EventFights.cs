using System.Reflection;
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Runs.History;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Settings;

namespace Backtrack;

/// <summary>
/// Fights that start inside an event: works out which options of the event led to the fight, and
/// chooses them again through the game's own synchronizer so the fight can be rebuilt.
/// </summary>
internal static class EventFights
{
    /// <summary>
    /// Time allowed for each wait in ChooseAgain; a timeout is rethrown as a ChoiceException.
    /// </summary>
    private const double StepTimeoutSeconds = 15;

    /// <summary>
    /// ChooseAgain reports every failure as this type, so callers need to catch only one.
    /// </summary>
    internal sealed class ChoiceException(string message) : Exception(message);

    /// <summary>What <c>EventSynchronizer</c> pages through when every player votes for the same
    /// option. The vote that settles the choice is part of the synchronized game
    /// state and appears in no save, so a replay has to cast it itself.</summary>
    private static MethodInfo ChooseMethod => AccessTools.Method(typeof(EventSynchronizer),
        "ChooseOptionForSharedEvent", new[] { typeof(uint) });

    /// <summary>The option keys a run history records for the choices of an event, in order; null
    /// the moment the history can't speak for the whole event (an option with no name, another
    /// input taken before the event, or a choice that never settled).</summary>
    public static List<string> ChoicesBehind(RunState state, CombatReplay replay, out string why)
    {
        var runs = RunManager.Instance;
        var events = runs.EventSynchronizer;
        // A mid-event encounter started inside an event lives in its own room, a stack deeper than a plain one's.
        if (state.CurrentRoomCount != 2 || state.CurrentRoom is not CombatRoom room || room.ParentEventId == null
            || events.Events.Count == 0) { why = "it started inside another room"; return null; }
        // The vote that closes an event is sent to the server before every client pages past it,
        // so the history is often one speaking for fewer choices than have come before the fight.
        if (ChooseMethod == null) { why = "this game version's events can't be replayed"; return null; }
        // Only the current map point's history is read, since the fight and its event share that
        // point.
        var history = state.CurrentMapPointHistoryEntry;
        var me = LocalContext.GetMe(state) ?? state.Players[0];
        // An option with no title becomes empty text, which is rejected below; with no history the
        // list starts empty.
        var choices = history?.GetEntry(me.NetId).EventChoices.Select(c => c.Title?.LocEntryKey ?? "").ToList() ?? [];
        var pages = PagesTurned(events);
        // When exactly the closing choice is missing, the option still marked chosen fills it in:
        // two pages turned and one recorded choice gives the marked option as the second.
        if (choices.Count == pages - 1
            && events.GetEventForPlayer(me).CurrentOptions.FirstOrDefault(o => o.WasChosen)?.HistoryName?.LocEntryKey
                is { Length: > 0 } last)
            choices.Add(last);
        // Each turned page needs one named choice, so zero choices or a count mismatch means the
        // options can't be replayed.
        if (choices.Count == 0 || choices.Count != pages || choices.Any(c => c.Length == 0))
        { why = "the run history doesn't have every option that led to it"; return null; }
        // history is non-null here, because a null history leaves the list empty and already
        // returned. Any other recorded input, or action, hook or choice ids that moved past the
        // replay's, means the options alone can't rebuild the state.
        if (!state.Players.All(p =>
            {
                var entry = history!.GetEntry(p.NetId);
                return OtherInputs.All(name =>
                    AccessTools.Property(entry.GetType(), name)?.GetValue(entry) is not System.Collections.ICollection c || c.Count == 0);
            })
            || runs.ActionQueueSet.NextActionId != replay.nextActionId
            || runs.ActionQueueSynchronizer.NextHookId != replay.nextHookId
            || !runs.PlayerChoiceSynchronizer.ChoiceIds.SequenceEqual(replay.choiceIds))
        { why = "more than the event's options came before it (a potion, a reward, a purchase or a choice)"; return null; }
        // why is empty only on success; every null return sets a reason.
        why = "";
        return choices;
    }

    /// <summary>Another kind of input, per player; any entry's being set means the event's
    /// options aren't the only thing behind the fight.</summary>
    private static readonly string[] OtherInputs =
        ["CardChoices", "RelicChoices", "PotionChoices", "AncientChoices", "PotionUsed", "PotionDiscarded", "BoughtRelics", "BoughtPotions", "BoughtColorless"];

    /// <summary>Nothing has been chosen in the event yet: the run is in an event room outside combat,
    /// no event is finished and no page has turned.</summary>
    public static bool AtEventStart()
    {
        var runs = RunManager.Instance;
        var events = runs.EventSynchronizer;
        // Null outside a run, which counts as not at an event's start.
        var state = runs.DebugOnlyGetState();
        // A room count of 1 means no fight is nested in the event room yet.
        return state != null
            && state.CurrentRoomCount == 1 && state.CurrentRoom is EventRoom
            && !CombatManager.Instance.IsInProgress
            && runs.EventSynchronizer.Events.Count > 0
            && runs.EventSynchronizer.Events.All(e => !e.IsFinished)
            && PagesTurned(events) == 0;
    }

    /// <summary>The pagination the event has gotten to. Each choice turns one page, so its value
    /// is how many choices have been made.</summary>
    private static uint PagesTurned(EventSynchronizer events) => Traverse.Create(events).Field<uint>("_pageIndex").Value;

    /// <summary>Sets every player's vote to the option and tells each player of the change.</summary>
    private static void ShowVotes(EventSynchronizer events, int index)
    {
        // Only a list of per-player votes is changed; anything else leaves the votes untouched.
        var votes = Traverse.Create(events).Field("_playerVotes").GetValue() as List<uint?>;
        if (votes == null) return;
        for (var i = 0; i < votes.Count; i++) votes[i] = (uint)index;
        // The event's backing delegate is null with no subscribers, and then nobody is told.
        if (AccessTools.Field(typeof(EventSynchronizer), "PlayerVoteChanged")?.GetValue(events) is Action<Player> changed
            && RunManager.Instance.DebugOnlyGetState() is { } state)
            foreach (var p in state.Players) changed(p);
    }

    /// <summary>Re-enters the event's recorded choices one by one through the synchronizer, the
    /// same way the client's own screens send them, then waits for the event's fight to begin.</summary>
    public static async Task ChooseAgain(IReadOnlyList<string> choices, Action throwIfStopped = null)
    {
        var runs = RunManager.Instance;
        var events = runs.EventSynchronizer;
        // Checked before any waiting so a game lacking the method fails at once.
        var choose = ChooseMethod
            ?? throw new ChoiceException("this game version's events can't be replayed");
        // Without a stop check the replay runs until it finishes or a step times out.
        var pacing = new ReplayFeeder.Pacing { ThrowIfStopped = throwIfStopped ?? (() => { }), StepTimeoutSeconds = StepTimeoutSeconds };
        try
        {
            foreach (var key in choices)
            {
                // Wait for the option to be offered rather than failing when it isn't there yet.
                var index = -1;
                // index is set inside the predicate, so the vote uses the index seen on the poll
                // that succeeded.
                await ReplayFeeder.WaitUntil(() => (index = OptionIndex(events, key)) >= 0,
                    "the event to offer " + Describe(key), null, pacing);
                // Votes are made unanimous first, since the chosen method handles only the case
                // where every player picked the same option.
                ShowVotes(events, index);
                // Reflection wraps a thrown exception in TargetInvocationException, unwrapped
                // below.
                choose.Invoke(events, [(uint)index]);
            }
            // Room count 2 with a combat room is the same shape ChoicesBehind requires for a
            // mid-event fight.
            await ReplayFeeder.WaitUntil(() => runs.DebugOnlyGetState() is { CurrentRoomCount: 2, CurrentRoom: CombatRoom },
                "the event's fight to begin", null, pacing);
        }
        catch (TimeoutException timeout) { throw new ChoiceException(timeout.Message); }
        catch (TargetInvocationException thrown) when (thrown.InnerException != null)
        { throw new ChoiceException(thrown.InnerException.Message); }
    }

    /// <summary>A friendly name for the option in a failure message.</summary>
    private static string Describe(string key)
    {
        // "a.b.title" and "a.b" both give "the option b"; a key with no dot is used whole.
        var parts = key.Split('.');
        return "the option " + (parts.Length >= 2 && parts[^1] == "title" ? parts[^2] : parts[^1]);
    }

    /// <summary>The index of the open option with the key, the same in every event, or -1 while an
    /// event is finished, offers no such option or the events disagree.</summary>
    private static int OptionIndex(EventSynchronizer events, string key)
    {
        // Stays -1 when there are no events; with several, all must offer the option at the same
        // index, so 2 and 2 give 2 but 2 and 3 give -1.
        var found = -1;
        foreach (var model in events.Events)
        {
            if (model.IsFinished) return -1;
            var index = -1;
            var options = model.CurrentOptions;
            for (var i = 0; i < options.Count && index < 0; i++)
                if (options[i] is { WasChosen: false, IsLocked: false } o && o.HistoryName?.LocEntryKey == key) index = i;
            if (index < 0 || found >= 0 && index != found) return -1;
            found = index;
        }
        return found;
    }

    /// <summary>Runs the room-exit handlers that events left subscribed, so no event keeps running
    /// beside the fight.</summary>
    public static void EndLeftoverEvents()
    {
        if (AccessTools.Field(typeof(RunManager), "RoomExited")?.GetValue(RunManager.Instance) is not Action exited) return;
        // Only handlers whose target is an EventModel run; other room-exit subscribers are left
        // alone.
        foreach (var handler in exited.GetInvocationList().Where(h => h.Target is EventModel))
        {
            // Each handler has its own try, so one failure doesn't stop the rest.
            try { ((Action)handler)(); }
            catch (Exception err) { Log.Warn($"[Backtrack] Tidying up after {handler.Target} failed: {err.Message}"); }
        }
    }

    /// <summary>Turns an "instant" fast mode setting into "fast" until disposed.</summary>
    public static IDisposable NotInstant() => new SpeedOverride();

    private sealed class SpeedOverride : IDisposable
    {
        private static readonly FastModeType Instant = Enum.Parse<FastModeType>("Instant");
        private readonly bool _wasInstant;
        public SpeedOverride()
        {
            // Only an Instant setting is changed, and Dispose restores Instant only when this
            // override changed it.
            _wasInstant = SaveManager.Instance.PrefsSave.FastMode == Instant;
            if (_wasInstant) SaveManager.Instance.PrefsSave.FastMode = Enum.Parse<FastModeType>("Fast");
        }
        public void Dispose()
        {
            if (_wasInstant) SaveManager.Instance.PrefsSave.FastMode = Instant;
        }
    }
}
