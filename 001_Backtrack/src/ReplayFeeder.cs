using System;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Runs;

namespace Backtrack;

/// <summary>
/// Plays a recorded fight back.
///
/// The recorded actions are enqueued again in order: player actions, hook actions, resumed actions
/// and player choices. Between them the feeder waits for the game to reach the point the recording
/// was made at - the end of a turn, the start of the players' turn, an empty queue.
/// </summary>
internal static class ReplayFeeder
{
    // How long a single recorded action gets before the replay is given up on.
    internal const double StepTimeoutSeconds = 20.0;

    // How long the step may go without the game doing anything before the replay is given up on.
    internal const double StallSeconds = 2.0;

    // The states a player turn can be in and the state it settles into. Both are looked up by name
    // once, to stay independent of where they are defined.
    private static readonly ActionSynchronizerCombatState PlayPhase = Enum.Parse<ActionSynchronizerCombatState>("PlayPhase");
    /// <summary>
    /// Enum.Parse throws when a name is missing, and in a static initializer that surfaces as a
    /// TypeInitializationException on the first use of ReplayFeeder.
    /// </summary>
    private static readonly ActionSynchronizerCombatState EndTurnPhaseOne = Enum.Parse<ActionSynchronizerCombatState>("EndTurnPhaseOne");

    /// <summary>Thrown to end a playback once the fight is over.</summary>
    internal sealed class FightOverException : Exception;

    /// <summary>How <see cref="Feed"/> moves from one recorded action to the next.</summary>
    internal sealed class Pacing
    {
        /// <summary>
        /// Called before a recorded player action is enqueued, with the action's index, giving the
        /// audience time to watch it play out.
        /// </summary>
        public Func<GameAction, int, Task>? BeforePlayerAction { get; init; }

        /// <summary>Whether the game sits paused somewhere - a death, victory or loss screen.</summary>
        public Func<bool> Paused { get; init; } = () => false;

        /// <summary>Throws once the audience has left, so the wait unwinds.</summary>
        public Action ThrowIfStopped { get; init; } = () => { };

        /// <summary>How long a step may wait before the fight is given up on. <see cref="ReplayFeeder.StepTimeoutSeconds"/>.</summary>
        public double StepTimeoutSeconds { get; init; } = ReplayFeeder.StepTimeoutSeconds;
    }

    /// <summary>
    /// Plays the recorded events back onto the queue. A <see cref="FightOverException"/> ends the
    /// playback quietly: the fight is over, so there is nothing left to unwind for the caller.
    /// </summary>
    public static async Task Feed(CombatReplay replay, RunState state, Func<int> playerTurns,
        Pacing? pacing = null)
    {
        // Only the fight ending is swallowed here; a TimeoutException from a stalled wait, or
        // whatever ThrowIfStopped throws, still reaches the caller.
        try { await FeedEvents(replay, state, playerTurns, pacing); }
        catch (FightOverException) { }
    }

    private static async Task FeedEvents(CombatReplay replay, RunState state, Func<int> playerTurns,
        Pacing? pacing)
    {
        RunManager runs = RunManager.Instance;
        CombatManager combat = CombatManager.Instance;

        // The number of player turns counted when the enemy's turn last began.
        int turnsFinished = 0;

        // Nothing is queued until the fight has actually begun.
        await WaitUntil(() => !runs.ActionExecutor.IsPaused, "the fight to start", null, pacing);

        int index = 0;
        while (index < replay.events.Count)
        {
            CombatReplayEvent recorded = replay.events[index];

            pacing?.ThrowIfStopped();

            switch (recorded.eventType)
            {
                case CombatReplayEventType.PlayerAction:
                {
                    // Nothing is played while a turn is still ending.
                    await WaitUntil(
                        () => !combat.EndingPlayerTurnPhaseOne && !combat.EndingPlayerTurnPhaseTwo,
                        "the turn to end", null, pacing);

                    // A recorded player action must carry a player id and an action; a missing one
                    // fails on .Value rather than being skipped.
                    Player player = state.GetPlayer(recorded.playerId!.Value)
                        ?? throw new InvalidOperationException($"no player {recorded.playerId}");
                    GameAction action = recorded.action!.ToGameAction(player);

                    // Ending the turn waits for a new players' turn to have begun.
                    if (action.ActionType == GameActionType.EndPlayerTurn)
                    {
                        // Copied so the wait compares against the count as it stood when this
                        // end-turn was reached.
                        int finished = turnsFinished;
                        // Example: turnsFinished is 3, so the wait holds until playerTurns()
                        // reports 4 and the synchronizer is in the play phase or the first
                        // end-turn phase.
                        await WaitUntil(() =>
                            {
                                if (playerTurns() <= finished)
                                    return false;
                                ActionSynchronizerCombatState phase = runs.ActionQueueSynchronizer.CombatState;
                                return phase == PlayPhase || phase == EndTurnPhaseOne;
                            },
                            "the players' turn",
                            // Stuck when it is the player's turn but no new turn has been counted.
                            () => playerTurns() <= finished && AtPlayerTurn(),
                            pacing);
                    }
                    // The audience gets to watch each player-driven action before it is queued.
                    if (pacing?.BeforePlayerAction is { } beforeAction && ActionQueueSet.IsGameActionPlayerDriven(action))
                        await beforeAction(action, index);
                    runs.ActionQueueSet.EnqueueWithoutSynchronizing(action);
                    // Counted once the enemy's turn is about to begin.
                    if (action is ReadyToBeginEnemyTurnAction)
                        turnsFinished = playerTurns();
                    // A ReadyToBeginEnemyTurnAction has already updated turnsFinished above,
                    // before the queue is drained.
                    if (action is EndPlayerTurnAction or ReadyToBeginEnemyTurnAction)
                    {
                        // Where the turn changes hands, the queue is left to empty before going on.
                        Task finishing = runs.ActionExecutor.FinishedExecutingActions();
                        // Polled through WaitUntil rather than awaited directly, so a queue that
                        // never drains times out and paused time is not counted.
                        await WaitUntil(() => finishing.IsCompleted, "the turn to end", null, pacing);
                        // The task is already complete here; awaiting it rethrows any fault the
                        // executor reported.
                        await finishing;
                    }
                    break;
                }
                case CombatReplayEventType.HookAction:
                {
                    // The hook action is rebuilt from the recorded hook id, player id and action
                    // type; all three must be present.
                    runs.ActionQueueSet.EnqueueWithoutSynchronizing(
                        runs.ActionQueueSynchronizer.GetHookActionForId(
                            recorded.hookId!.Value,
                            recorded.playerId!.Value,
                            recorded.gameActionType!.Value));
                    break;
                }
                case CombatReplayEventType.ResumeAction:
                {
                    runs.ActionQueueSet.ResumeActionWithoutSynchronizing(recorded.actionId!.Value);
                    break;
                }
                case CombatReplayEventType.PlayerChoice:
                {
                    // A replay has no opponent to answer: the choice is the one that was made.
                    Player player = state.GetPlayer(recorded.playerId!.Value)
                        ?? throw new InvalidOperationException($"no player {recorded.playerId}");
                    runs.PlayerChoiceSynchronizer.ReceiveReplayChoice(player, recorded.choiceId!.Value,
                        recorded.playerChoiceResult!.Value);
                    break;
                }
                default:
                    // An event type this switch does not know ends the playback instead of being
                    // skipped, since skipping would desynchronize everything after it.
                    throw new InvalidOperationException($"unknown recorded event {recorded.eventType}");
            }

            index++;
        }
    }

    /// <summary>
    /// Whether it is the player's turn and nothing is still going on behind it, using the turn
    /// history's idle reading.
    /// </summary>
    public static bool AtPlayerTurn() => AtPlayerTurn(TurnHistory.IsIdle);

    /// <summary>
    /// Whether it is the player's turn and nothing is still going on behind it, with
    /// <paramref name="idle"/> saying whether the game is idle.
    /// </summary>
    public static bool AtPlayerTurn(Func<bool> idle)
    {
        CombatManager combat = CombatManager.Instance;
        // No fight in progress, or no state to read, never counts as the player's turn.
        if (!combat.IsInProgress || combat.DebugOnlyGetState() is not { } state)
            return false;

        if (state.CurrentSide != CombatSide.Player || combat.EndingPlayerTurnPhaseOne || combat.EndingPlayerTurnPhaseTwo
            || RunManager.Instance.ActionExecutor.IsPaused || !idle())
        {
            return false;
        }

        // With no local player, or a dead one, there is no turn phase to wait on, so the other
        // checks alone decide.
        if (LocalContext.GetMe(state) is not { Creature.IsDead: false } me)
            return true;

        // A missing PlayerCombatState compares unequal and so reads as not at the player's turn.
        return me.PlayerCombatState?.Phase == PlayerTurnPhase.WaitingForAction;
    }

    /// <summary>
    /// Waits a frame at a time for <paramref name="condition"/> to hold, giving up after the step
    /// timeout, or once <paramref name="stuck"/> has held for <see cref="StallSeconds"/>. Time the
    /// game sits paused is not counted.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, string what, Func<bool>? stuck = null,
        Pacing? pacing = null)
    {
        double timeout = pacing?.StepTimeoutSeconds ?? StepTimeoutSeconds;
        double waited = 0;
        double stuckFor = 0;
        // Elapsed time comes from the wall clock between frames, not from the engine's frame
        // delta.
        var last = DateTime.UtcNow;

        SceneTree tree = (SceneTree)Engine.GetMainLoop();
        // When the condition already holds, this returns without waiting a frame.
        while (!condition())
        {
            pacing?.ThrowIfStopped();

            DateTime now = DateTime.UtcNow;
            double delta = (now - last).TotalSeconds;
            last = now;

            // The audience pausing to look at something is not the game getting stuck on it.
            if (pacing?.Paused() != true)
            {
                // last is advanced even while paused, so the paused span is dropped rather than
                // added in one lump afterwards.
                waited += delta;
                // stuckFor resets to zero whenever stuck stops holding; it must hold without a
                // break for more than StallSeconds to end the wait.
                stuckFor = stuck?.Invoke() == true ? stuckFor + delta : 0;
                if (waited > timeout || stuckFor > StallSeconds)
                    throw new TimeoutException("the replay got stuck waiting for " + what);
            }

            // The condition is checked once per processed frame.
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }
}
