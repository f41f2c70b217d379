// Stands in for the game's fights (MegaCrit.Sts2.Core.Combat, .Context, Entities.Multiplayer.NetFullCombatState): a small numeric fight.
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace MegaCrit.Sts2.Core.Combat
{
    public enum CombatSide { Player, Enemy }

    /// <summary>
    /// Where a player is in their turn. WaitingForAction: their turn, free to act. The mod reads that same
    /// phase under two names (ReplayFeeder: WaitingForAction, TurnHistory: OneTurn), so OneTurn is an alias of it.
    /// </summary>
    public enum PlayerTurnPhase { None, WaitingForAction, OneTurn = WaitingForAction, TurnEnded, EnemyTurn }

    /// <summary>A body with hit points: a player's (kept between fights) or an enemy's.</summary>
    public class Creature
    {
        public Creature(int maxHp, int currentHp, string name = "")
        {
            MaxHp = maxHp;
            CurrentHp = Math.Clamp(currentHp, 0, maxHp);
            Name = name;
        }

        public string Name { get; set; }
        public int CurrentHp { get; set; }
        public int MaxHp { get; set; }
        public int Block { get; set; }
        public bool IsDead => CurrentHp <= 0;
        /// <summary>An enemy's damage on its next turn (0 for players).</summary>
        public int Intent { get; set; }

        /// <summary>Block soaks first; returns the hit points lost.</summary>
        public int TakeDamage(int amount)
        {
            int soaked = Math.Min(Block, amount);
            Block -= soaked;
            int lost = Math.Min(CurrentHp, amount - soaked);
            CurrentHp -= lost;
            return lost;
        }

        public override string ToString() => $"{Name} {CurrentHp}/{MaxHp}" + (Block > 0 ? $" block {Block}" : "");
    }

    /// <summary>A card as it sits in a fight: the deck's card plus the fight's own number for it.</summary>
    public sealed class CombatCard
    {
        public CombatCard(uint combatId, CardModel model) { CombatId = combatId; Model = model; }
        public uint CombatId { get; }
        public CardModel Model { get; }
        public int Cost => Model.Cost;
        public int Damage => Model.Damage;
        public int BlockGain => Model.Block;
        public override string ToString() => $"{Model.Title} ({Cost})";
    }

    public sealed class CardPile
    {
        public List<CombatCard> Cards { get; } = new();
    }

    /// <summary>A player's share of a fight.</summary>
    public class PlayerCombatState
    {
        public const int HandSize = 5;
        public int TurnNumber { get; set; }
        public int Energy { get; set; }
        public int MaxEnergy { get; set; } = 3;
        public PlayerTurnPhase Phase { get; set; }
        public CardPile Hand { get; } = new();
        public CardPile DrawPile { get; } = new();
        public CardPile DiscardPile { get; } = new();

        /// <summary>Draws from the draw pile, reshuffling the discards with <paramref name="shuffle"/> when it runs out.</summary>
        internal void Draw(int count, Func<int, int> shuffle)
        {
            for (int i = 0; i < count; i++)
            {
                if (DrawPile.Cards.Count == 0)
                {
                    if (DiscardPile.Cards.Count == 0) return;
                    DrawPile.Cards.AddRange(CombatState.Shuffled(DiscardPile.Cards, shuffle));
                    DiscardPile.Cards.Clear();
                }
                Hand.Cards.Add(DrawPile.Cards[0]);
                DrawPile.Cards.RemoveAt(0);
            }
        }
    }

    /// <summary>One fight: the players, the enemies and whose side is acting.</summary>
    public class CombatState
    {
        private readonly Func<int, int> _shuffle;

        internal CombatState(RunState run, CombatRoom room, EncounterModel? encounter, Func<int, int> shuffle)
        {
            RunState = run;
            Room = room;
            Encounter = encounter;
            _shuffle = shuffle;
        }

        public RunState RunState { get; }
        public CombatRoom Room { get; }
        public EncounterModel? Encounter { get; }
        public CombatSide CurrentSide { get; internal set; } = CombatSide.Player;
        public int RoundNumber { get; internal set; }
        public IReadOnlyList<Player> Players => RunState.Players;
        public List<Creature> Enemies { get; } = new();
        public IEnumerable<Creature> LivingEnemies => Enemies.Where(e => !e.IsDead);
        internal uint NextCardId { get; set; }

        internal int Roll(int max) => _shuffle(max);

        /// <summary>A Fisher-Yates shuffle driven by the run's shuffle stream.</summary>
        internal static List<CombatCard> Shuffled(IEnumerable<CombatCard> cards, Func<int, int> roll)
        {
            var list = cards.ToList();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = roll(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            return list;
        }

        internal void Draw(PlayerCombatState pcs, int count) => pcs.Draw(count, _shuffle);

        public Creature? Target(int? index)
        {
            if (index is { } i && i >= 0 && i < Enemies.Count && !Enemies[i].IsDead) return Enemies[i];
            return LivingEnemies.FirstOrDefault();
        }
    }

    /// <summary>Runs the fight: sets it up, switches sides, ends it, and tells everyone as it goes.</summary>
    public class CombatManager
    {
        public static CombatManager Instance { get; } = new();

        private CombatState? _state;
        private readonly HashSet<Player> _readyToEnd = new();
        private readonly HashSet<Player> _readyForEnemies = new();
        private bool _paused;

        public event Action<CombatState>? CombatSetUp;
        public event Action<CombatState>? TurnStarted;
        public event Action<CombatState>? TurnEnded;
        public event Action<CombatRoom>? CombatWon;
        public event Action<CombatRoom>? CombatEnded;

        public bool IsInProgress { get; private set; }
        public bool IsPaused => _paused;
        public bool EndingPlayerTurnPhaseOne { get; set; }
        public bool EndingPlayerTurnPhaseTwo { get; set; }

        public CombatState? DebugOnlyGetState() => _state;
        public bool IsPlayerReadyToEndTurn(Player player) => _readyToEnd.Contains(player);

        public void Pause() => _paused = true;

        public void Unpause()
        {
            _paused = false;
            RunManager.Instance.ActionExecutor.Pump();
        }

        private static RunManager Runs => RunManager.Instance;

        /// <summary>Starts the fight of <paramref name="room"/>; the recording begins from <paramref name="roomSave"/> (the save written on entering the room).</summary>
        internal void SetUpCombat(RunState run, CombatRoom room, EncounterModel? encounter, SerializableRun roomSave)
        {
            if (IsInProgress) Abandon();
            // The draws come from the room save's shuffle stream, so the same save always gives the same hands.
            var rng = RunRngSet.FromSave(roomSave.SerializableRng).Shuffle;
            int Roll(int max) => max <= 1 ? 0 : (int)((uint)rng.NextInt() % (uint)max);
            var state = new CombatState(run, room, encounter, Roll);
            int floor = Math.Max(1, run.TotalFloor);
            string id = encounter?.Id.Entry ?? "monster";
            int baseHp = encounter?.MonsterHp is > 0 and var h ? h : 12 + floor * 2;
            // Plain monster rooms hold one or two (by the encounter's name); elites and bosses stand alone.
            int count = encounter?.RoomType.ToString() is "Boss" or "Elite" ? 1 : 1 + id.Aggregate(0, (a, c) => a + c) % 2;
            for (int i = 0; i < count; i++)
            {
                int hp = count == 1 ? baseHp : (baseHp * 2 + 2) / 3;
                state.Enemies.Add(new Creature(hp, hp, $"{id.ToLowerInvariant()}#{i + 1}"));
            }
            foreach (var player in run.Players)
            {
                var pcs = new PlayerCombatState { MaxEnergy = Math.Max(1, player.MaxEnergy) };
                var deck = player.Deck.Select(c => new CombatCard(state.NextCardId++, c));
                pcs.DrawPile.Cards.AddRange(CombatState.Shuffled(deck, Roll));
                player.Creature.Block = 0;
                player.PlayerCombatState = pcs;
            }
            state.RoundNumber = 1;
            foreach (var player in run.Players)
                if (player.PlayerCombatState is { } first) first.TurnNumber = 1;
            _state = state;
            _readyToEnd.Clear();
            _readyForEnemies.Clear();
            EndingPlayerTurnPhaseOne = EndingPlayerTurnPhaseTwo = false;
            Runs.CombatReplayWriter.Begin(roomSave);
            IsInProgress = true;
            CombatSetUp?.Invoke(state);
            StartPlayerTurn(state);
        }

        /// <summary>The players' turn begins: block falls away, energy refills, a new hand is drawn.</summary>
        private void StartPlayerTurn(CombatState state)
        {
            _readyToEnd.Clear();
            _readyForEnemies.Clear();
            foreach (var enemy in state.LivingEnemies)
                enemy.Intent = (state.Encounter?.MonsterDamage is > 0 and var d ? d : 6) + state.RoundNumber % 3 - 1;
            foreach (var player in state.Players)
            {
                if (player.PlayerCombatState is not { } pcs) continue;
                player.Creature.Block = 0;
                pcs.Energy = pcs.MaxEnergy;
                state.Draw(pcs, PlayerCombatState.HandSize);
                pcs.Phase = player.Creature.IsDead ? PlayerTurnPhase.None : PlayerTurnPhase.WaitingForAction;
            }
            Runs.ActionQueueSynchronizer.CombatState = ActionSynchronizerCombatState.PlayPhase;
            TurnStarted?.Invoke(state);
        }

        internal void PlayerEndedTurn(Player player)
        {
            if (_state is not { } state || state.CurrentSide != CombatSide.Player) return;
            _readyToEnd.Add(player);
            if (player.PlayerCombatState is { } pcs) pcs.Phase = PlayerTurnPhase.TurnEnded;
            if (!state.Players.Where(p => !p.Creature.IsDead).All(_readyToEnd.Contains)) return;
            // Phase one: everyone's hand goes to the discard pile; then each player says it is ready for the enemies.
            EndingPlayerTurnPhaseOne = true;
            Runs.ActionQueueSynchronizer.CombatState = ActionSynchronizerCombatState.EndTurnPhaseOne;
            foreach (var p in state.Players)
                if (p.PlayerCombatState is { } ps)
                {
                    ps.DiscardPile.Cards.AddRange(ps.Hand.Cards);
                    ps.Hand.Cards.Clear();
                }
            EndingPlayerTurnPhaseOne = false;
            // Each machine speaks for its own player (in single player, the only one).
            if (Context.LocalContext.GetMe(state) is { Creature.IsDead: false } me)
                Runs.ActionQueueSynchronizer.RequestEnqueue(new ReadyToBeginEnemyTurnAction(me));
        }

        internal void PlayerTookBackEndTurn(Player player)
        {
            if (_state is not { } state || state.CurrentSide != CombatSide.Player || EndingPlayerTurnPhaseOne) return;
            if (Runs.ActionQueueSynchronizer.CombatState != ActionSynchronizerCombatState.PlayPhase) return;
            _readyToEnd.Remove(player);
            if (player.PlayerCombatState is { } pcs) pcs.Phase = PlayerTurnPhase.WaitingForAction;
        }

        internal void PlayerReadyForEnemies(Player player)
        {
            if (_state is not { } state || state.CurrentSide != CombatSide.Player) return;
            _readyForEnemies.Add(player);
            if (!state.Players.Where(p => !p.Creature.IsDead).All(_readyForEnemies.Contains)) return;
            // Phase two: the sides switch (TurnEnded is raised once the side has switched, so CurrentSide
            // names the side whose turn comes next), the enemies act, and the sides switch back.
            EndingPlayerTurnPhaseTwo = true;
            Runs.ActionQueueSynchronizer.CombatState = ActionSynchronizerCombatState.EndTurnPhaseTwo;
            state.CurrentSide = CombatSide.Enemy;
            foreach (var p in state.Players)
                if (p.PlayerCombatState is { } ps) ps.Phase = PlayerTurnPhase.EnemyTurn;
            TurnEnded?.Invoke(state);
            Runs.ActionQueueSynchronizer.CombatState = ActionSynchronizerCombatState.EnemyTurn;
            TurnStarted?.Invoke(state);
            foreach (var enemy in state.LivingEnemies.ToList())
            {
                enemy.Block = 0;
                var victim = state.Players.Where(p => !p.Creature.IsDead).OrderBy(p => p.NetId).FirstOrDefault();
                victim?.Creature.TakeDamage(enemy.Intent);
            }
            if (CheckEnd()) { EndingPlayerTurnPhaseTwo = false; return; }
            state.RoundNumber++;
            state.CurrentSide = CombatSide.Player;
            foreach (var p in state.Players)
                if (p.PlayerCombatState is { } ps) ps.TurnNumber = state.RoundNumber;
            TurnEnded?.Invoke(state);
            EndingPlayerTurnPhaseTwo = false;
            StartPlayerTurn(state);
        }

        /// <summary>Ends the fight once a side is down. Returns whether it ended.</summary>
        internal bool CheckEnd()
        {
            if (_state is not { } state || !IsInProgress) return false;
            bool won = !state.LivingEnemies.Any();
            bool lost = state.Players.All(p => p.Creature.IsDead);
            if (!won && !lost) return false;
            Finish(state, won);
            return true;
        }

        private void Finish(CombatState state, bool won)
        {
            IsInProgress = false;
            Runs.ActionQueueSynchronizer.CombatState = ActionSynchronizerCombatState.NotInCombat;
            foreach (var p in state.Players)
            {
                p.Creature.Block = 0;
                if (p.PlayerCombatState is { } pcs) pcs.Phase = PlayerTurnPhase.None;
            }
            Runs.ActionQueueSet.Clear();
            if (won) CombatWon?.Invoke(state.Room);
            CombatEnded?.Invoke(state.Room);
            foreach (var p in state.Players) p.PlayerCombatState = null;
            _state = null;
            FightHooks.RaiseFinished(state.Room, won);
        }

        internal void Abandon()
        {
            if (_state is { } state)
                foreach (var p in state.Players) p.PlayerCombatState = null;
            _state = null;
            IsInProgress = false;
            EndingPlayerTurnPhaseOne = EndingPlayerTurnPhaseTwo = false;
            _readyToEnd.Clear();
            _readyForEnemies.Clear();
        }
    }


    /// <summary>Where the run side of the game calls into the fight side, and hears back from it.</summary>
    public static class FightHooks
    {
        /// <summary>Raised after CombatEnded, with whether the players won; the run leaves the room (or ends) on it.</summary>
        public static event Action<CombatRoom, bool>? CombatFinished;

        /// <summary>Called by RunManager once a run is set up (its NetService in place): fresh queues, ids and recorder.</summary>
        public static void RunSetUp(RunManager runs)
        {
            CombatManager.Instance.Abandon();
            runs.ActionQueueSet.Reset();
            runs.ActionExecutor.Reset();
            runs.ActionQueueSynchronizer.Reset(runs.NetService);
            runs.PlayerChoiceSynchronizer.Reset(runs.NetService);
            runs.RewardsSetSynchronizer.RewardIds.Clear();
            runs.CombatReplayWriter.Reset();
            runs.ChecksumTracker.IsEnabled = true;
            runs.CombatStateSynchronizer.IsDisabled = false;
        }

        /// <summary>Called by RunManager when a combat room is entered (after RoomEntered), with the save written on entering it.</summary>
        public static void EnterCombat(RunState state, CombatRoom room, EncounterModel? encounter, SerializableRun roomSave) =>
            CombatManager.Instance.SetUpCombat(state, room, encounter, roomSave);

        /// <summary>Called by RunManager.CleanUp: drops a fight in progress without raising anything.</summary>
        public static void CleanUp()
        {
            CombatManager.Instance.Abandon();
            RunManager.Instance.ActionQueueSet.Clear();
        }

        internal static void RaiseFinished(CombatRoom room, bool won) => CombatFinished?.Invoke(room, won);
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    /// <summary>Who "me" is on this machine.</summary>
    public static class LocalContext
    {
        private static ulong? _netId;

        /// <summary>The local player's net id: set explicitly, else the run's net service's.</summary>
        public static ulong? NetId
        {
            get => _netId ?? RunManager.Instance.NetService?.NetId;
            set => _netId = value;
        }

        public static Player? GetMe(IRunState? state) => state is RunState run ? Pick(run.Players) : null;

        public static Player? GetMe(CombatState? state) => state == null ? null : Pick(state.Players);

        private static Player? Pick(IReadOnlyList<Player> players)
        {
            var id = NetId;
            return players.FirstOrDefault(p => p.NetId == id) ?? (players.Count == 1 ? players[0] : null);
        }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Multiplayer
{
    /// <summary>Everything a fight is at one moment, in a fixed order, so equal fights give equal bytes.</summary>
    public class NetFullCombatState : IPacketSerializable
    {
        public bool inCombat;
        public int round;
        public int side;
        public List<(ulong netId, int hp, int maxHp, int block, int energy, int turn, int phase, List<uint> hand, List<uint> draw, List<uint> discard)> players = new();
        public List<(int hp, int maxHp, int block, int intent)> enemies = new();

        public static NetFullCombatState FromRun(RunState run, object? extra)
        {
            var result = new NetFullCombatState();
            var combat = CombatManager.Instance.DebugOnlyGetState();
            if (combat == null || !ReferenceEquals(combat.RunState, run)) combat = null;
            result.inCombat = combat != null && CombatManager.Instance.IsInProgress;
            result.round = combat?.RoundNumber ?? 0;
            result.side = (int)(combat?.CurrentSide ?? CombatSide.Player);
            foreach (var p in run.Players.OrderBy(p => p.NetId))
            {
                var pcs = p.PlayerCombatState;
                List<uint> Ids(CardPile? pile) => pile?.Cards.Select(c => c.CombatId).ToList() ?? new();
                result.players.Add((p.NetId, p.Creature.CurrentHp, p.Creature.MaxHp, p.Creature.Block, pcs?.Energy ?? 0,
                    pcs?.TurnNumber ?? 0, (int)(pcs?.Phase ?? PlayerTurnPhase.None), Ids(pcs?.Hand), Ids(pcs?.DrawPile), Ids(pcs?.DiscardPile)));
            }
            foreach (var e in combat?.Enemies ?? new())
                result.enemies.Add((e.CurrentHp, e.MaxHp, e.Block, e.Intent));
            return result;
        }

        public void Serialize(PacketWriter writer)
        {
            writer.WriteBool(inCombat);
            writer.WriteInt(round);
            writer.WriteInt(side, 8);
            writer.WriteInt(players.Count, 8);
            foreach (var p in players)
            {
                writer.WriteULong(p.netId);
                foreach (int v in new[] { p.hp, p.maxHp, p.block, p.energy, p.turn, p.phase }) writer.WriteInt(v);
                writer.WriteUIntList(p.hand, 16);
                writer.WriteUIntList(p.draw, 16);
                writer.WriteUIntList(p.discard, 16);
            }
            writer.WriteInt(enemies.Count, 8);
            foreach (var e in enemies)
                foreach (int v in new[] { e.hp, e.maxHp, e.block, e.intent }) writer.WriteInt(v);
        }

        public void Deserialize(PacketReader reader)
        {
            inCombat = reader.ReadBool();
            round = reader.ReadInt();
            side = reader.ReadInt(8);
            players.Clear();
            int n = reader.ReadInt(8);
            for (int i = 0; i < n; i++)
                players.Add((reader.ReadULong(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt(),
                    reader.ReadUIntList(16), reader.ReadUIntList(16), reader.ReadUIntList(16)));
            enemies.Clear();
            int m = reader.ReadInt(8);
            for (int i = 0; i < m; i++)
                enemies.Add((reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt()));
        }
    }
}
