// Stands in for the game's typed fight commands (MegaCrit.Sts2.Core.Commands): play, potion, end, win, fight.
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Commands
{
    /// <summary>The program's fight commands; <see cref="Handle"/> returns false for a line that isn't one.</summary>
    public static class FightCommands
    {
        private static bool _hooked, _installed;

        public static TextWriter Out { get; set; } = Console.Out;

        public static bool Handle(string[] words)
        {
            if (words.Length == 0) return false;
            string verb = words[0].ToLowerInvariant();
            if (verb is not ("fight" or "play" or "potion" or "end" or "win")) return false;
            Hook();
            var combat = CombatManager.Instance;
            if (!combat.IsInProgress || combat.DebugOnlyGetState() is not { } state || LocalContext.GetMe(state) is not { } me)
            {
                Out.WriteLine("fight: no fight in progress");
                return true;
            }
            int? Arg(int i) => words.Length > i && int.TryParse(words[i], out int v) ? v : null;
            var sync = RunManager.Instance.ActionQueueSynchronizer;
            switch (verb)
            {
                case "fight":
                    Describe(state);
                    break;
                case "play":
                    var hand = me.PlayerCombatState?.Hand.Cards ?? new();
                    if (Arg(1) is not { } n || n < 1 || n > hand.Count) { Out.WriteLine($"fight: play 1..{hand.Count} [target]"); break; }
                    var card = hand[n - 1];
                    sync.RequestEnqueue(new PlayCardAction(me, new NetCombatCard(card.CombatId, card.Model.Id), Arg(2) - 1));
                    break;
                case "potion":
                    if (Arg(1) is not { } slot || slot < 0 || me.GetPotionAtSlotIndex(slot) == null) { Out.WriteLine("fight: potion <slot> [target]"); break; }
                    sync.RequestEnqueue(new UsePotionAction(me, (uint)slot, Arg(2) - 1));
                    break;
                case "end":
                    if (state.CurrentSide != CombatSide.Player) { Out.WriteLine("fight: it's the enemies' turn"); break; }
                    sync.RequestEnqueue(new EndPlayerTurnAction(me, state.RoundNumber));
                    break;
                case "win":
                    sync.RequestEnqueue(new DebugWinAction(me));
                    break;
            }
            return true;
        }

        /// <summary>One line per side: "fight: turn 2 player hp 70/80 block 5 energy 1 hand [Strike (1), Defend (1)] | enemies 1:x 10/20".</summary>
        public static void Describe(CombatState state)
        {
            foreach (var p in state.Players)
            {
                var pcs = p.PlayerCombatState;
                Out.WriteLine($"fight: turn {pcs?.TurnNumber} {state.CurrentSide} player {p.NetId} hp {p.Creature.CurrentHp}/{p.Creature.MaxHp} block {p.Creature.Block} " +
                    $"energy {pcs?.Energy} draw {pcs?.DrawPile.Cards.Count} discard {pcs?.DiscardPile.Cards.Count} hand [{string.Join(", ", pcs?.Hand.Cards ?? new())}]");
            }
            Out.WriteLine("fight: enemies " + string.Join(", ", state.Enemies.Select((e, i) => $"{i + 1}:{e}" + (e.IsDead ? "" : $" intends {e.Intent}"))));
        }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            var combat = CombatManager.Instance;
            combat.TurnStarted += s => { if (s.CurrentSide == CombatSide.Player) Describe(s); };
            combat.CombatWon += _ => Out.WriteLine("fight: won");
            combat.CombatEnded += _ => Out.WriteLine("fight: over");
        }

        /// <summary>Prints the fight as it goes from the first fight on (the program calls this at start).</summary>
        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            Hook();
            ActionExecutor.AfterActionExecuted += a =>
            {
                // A replay (the viewer, or an undo catching up) only shows its turn starts.
                if (a is not ReadyToBeginEnemyTurnAction && RunManager.Instance.NetService.Type != NetGameType.Replay
                    && CombatManager.Instance.DebugOnlyGetState() is { } s && CombatManager.Instance.IsInProgress) Describe(s);
            };
        }
    }
}
