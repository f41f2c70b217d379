using System;
using Backtrack.Gui;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Game;

namespace Backtrack;

// Undo asks from friends in a co-op run, which the host lets through, turns down or asks
// about, as its setting says.
internal static class UndoRequests
{
    // How long the host's prompt waits for an answer.
    internal const double AnswerSeconds = 20;

    /// <summary>
    /// The friend whose ask is on the host's prompt, null when none; only one ask waits at a time.
    /// </summary>
    private static ulong? _asking;

    // What a friend's undo buttons can offer right now; empty words mean nothing to undo.
    public static ClientUndoState CurrentState()
    {
        var setting = BacktrackConfig.Current.FriendsCanUndo;
        // Targets are only looked at while a fight runs and no rewind is under way; otherwise
        // every word stays empty.
        bool fighting = !Rewinder.Busy && CombatManager.Instance.IsInProgress;
        var turn = fighting ? TurnRewinder.Target(out _) : null;
        var move = fighting ? TurnRewinder.MoveTarget(out _) : null;
        string redoMove = "";
        var redo = fighting ? TurnRewinder.RedoTarget(out redoMove, out _) : null;
        return new ClientUndoState
        {
            Turn = turn?.Label ?? "",
            Move = move == null ? "" : move.Move ?? "the last move",
            Redo = redo != null ? redoMove : "",
            Ask = setting != BacktrackConfig.FriendsAlways,
            Allowed = setting != BacktrackConfig.FriendsNever,
        };
    }

    // A friend asks to undo <kind>, naming it by <seen>. Depending on the setting the host
    // turns it down, carries it out with a notice, or is asked first.
    public static void Received(INetGameService net, ulong friend, string name,
                                string kind, string seen)
    {
        Log.Info($"[Backtrack] {name} asks to undo ({kind}: {seen})");
        string setting = BacktrackConfig.Current.FriendsCanUndo;
        if (setting == BacktrackConfig.FriendsNever)
        {
            Coop.TurnDown(net, friend, "The host doesn't let friends undo.");
            return;
        }
        // A second ask while one waits on the prompt is turned down rather than queued.
        if (Rewinder.Busy || _asking != null)
        {
            Coop.TurnDown(net, friend, "The host is busy; try again in a moment.");
            return;
        }
        // Planned before prompting, so the host is never asked about something that can't be done
        // and the prompt can name it.
        if (Plan(kind, seen, out string doing, out string why) == null)
        {
            Coop.TurnDown(net, friend, why);
            return;
        }
        if (setting == BacktrackConfig.FriendsAlways)
        {
            Notice.Show(name + " asked to " + doing + ".", 5);
            Carry(net, friend, kind, seen);
            return;
        }
        // Set before the prompt opens, so Gone and later asks see it while the prompt waits.
        _asking = friend;
        RequestPrompt.Show(name + " wants to " + doing + ".", AnswerSeconds, answer =>
        {
            _asking = null;
            switch (answer)
            {
                case RequestPrompt.Answer.AlwaysAllow:
                    BacktrackConfig.Current.FriendsCanUndo = BacktrackConfig.FriendsAlways;
                    BacktrackConfig.Save();
                    Log.Info("[Backtrack] Friends can undo without asking from now on");
                    Carry(net, friend, kind, seen);
                    break;
                case RequestPrompt.Answer.Allow:
                    Carry(net, friend, kind, seen);
                    break;
                case RequestPrompt.Answer.TurnDown:
                    Coop.TurnDown(net, friend, "The host said no.");
                    break;
                // Any other answer, including none within AnswerSeconds, counts as a refusal.
                default:
                    Coop.TurnDown(net, friend, "The host didn't answer.");
                    break;
            }
        });
    }

    // The friend went or dropped while the prompt waited, so the ask stands for nobody.
    public static void Gone(ulong friend)
    {
        if (_asking == friend)
        {
            _asking = null;
            RequestPrompt.Close();
        }
    }

    // Carries out an allowed ask, checking again that it still names what the host would
    // undo, and tells the friend why when it doesn't.
    private static void Carry(INetGameService net, ulong friend, string kind, string seen)
    {
        if (Rewinder.Busy)
        {
            Coop.TurnDown(net, friend, "The host is busy; try again in a moment.");
            return;
        }
        // Planned again because the fight may have moved on while the prompt waited.
        Action undo = Plan(kind, seen, out string doing, out string why);
        if (undo == null)
        {
            Coop.TurnDown(net, friend, why);
            return;
        }
        undo();
    }

    // The undo an ask stands for, with the words for it; null with the reason when there is
    // nothing to undo or the fight has moved on since the friend asked.
    private static Action Plan(string kind, string seen, out string doing, out string why)
    {
        doing = "";
        switch (kind)
        {
            case "turn":
            {
                var mark = TurnRewinder.Target(out why);
                if (mark == null) return null;
                doing = "go back to the start of " + mark.Label;
                // The friend names the turn by the label CurrentState sent; a different label now
                // means the target changed since.
                if (mark.Label != seen)
                {
                    why = "The fight moved on before the host could undo that; try again.";
                    return null;
                }
                return () => TurnRewinder.Begin(mark);
            }
            case "move":
            {
                if (TurnRewinder.MoveTarget(out why) is { } move)
                {
                    // The same fallback words as CurrentState, so an unnamed move still matches
                    // what the friend saw.
                    string at = move.Move ?? "the last move";
                    doing = "undo " + at;
                    if (at != seen)
                    {
                        why = "The fight moved on before the host could undo that; try again.";
                        return null;
                    }
                    return TurnRewinder.BeginMove;
                }
                return null;
            }
            case "redo":
            {
                if (TurnRewinder.RedoTarget(out string at, out why) != null)
                {
                    doing = "redo " + at;
                    if (at != seen)
                    {
                        why = "The fight moved on before the host could undo that; try again.";
                        return null;
                    }
                    return TurnRewinder.BeginRedo;
                }
                return null;
            }
            default:
                // The other branches set why through the target calls; this one has to set it
                // itself.
                why = "The host's Spire Save Manager doesn't know that kind of undo.";
                return null;
        }
    }
}
