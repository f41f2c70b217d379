// Stands in for the game's action queue (MegaCrit.Sts2.Core.GameActions, .GameActions.Multiplayer): actions, queue, executor, synchronizers.
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Entities.Multiplayer;

namespace MegaCrit.Sts2.Core.GameActions
{
    public enum GameActionType { None, PlayCard, UsePotion, DiscardPotion, EndPlayerTurn, UndoEndPlayerTurn, ReadyToBeginEnemyTurn, Hook, DebugWin }

    /// <summary>Something that changes the fight, run one at a time by the <see cref="ActionExecutor"/>.</summary>
    public abstract class GameAction
    {
        protected GameAction(Player player) { Player = player; }
        public uint Id { get; internal set; }
        public Player Player { get; }
        public abstract GameActionType ActionType { get; }
        /// <summary>The form the action takes in a recording or on the wire.</summary>
        public abstract NetAction ToNetAction();
        internal abstract void Execute(CombatState combat);
        public override string ToString() => $"{GetType().Name}#{Id} by {Player.NetId}";
    }

    /// <summary>Names a card of the fight by the fight's number for it.</summary>
    public readonly record struct NetCombatCard(uint CombatCardId, ModelId CardModelId)
    {
        public CardModel? ToCardModelOrNull()
        {
            uint id = CombatCardId;
            return CombatManager.Instance.DebugOnlyGetState()?.Players
                .Select(p => p.PlayerCombatState).Where(s => s != null)
                .SelectMany(s => s!.Hand.Cards.Concat(s.DrawPile.Cards).Concat(s.DiscardPile.Cards))
                .FirstOrDefault(c => c.CombatId == id)?.Model;
        }
    }

    public class PlayCardAction : GameAction
    {
        public PlayCardAction(Player player, NetCombatCard card, int? targetIndex) : base(player)
        {
            NetCombatCard = card;
            TargetIndex = targetIndex;
        }
        public NetCombatCard NetCombatCard { get; }
        public ModelId CardModelId => NetCombatCard.CardModelId;
        public int? TargetIndex { get; }
        public override GameActionType ActionType => GameActionType.PlayCard;
        public override NetAction ToNetAction() => new NetPlayCardAction { cardId = NetCombatCard.CombatCardId, modelId = CardModelId.ToString(), target = TargetIndex ?? -1 };

        internal override void Execute(CombatState combat)
        {
            if (Player.PlayerCombatState is not { } pcs || combat.CurrentSide != CombatSide.Player) return;
            var card = pcs.Hand.Cards.FirstOrDefault(c => c.CombatId == NetCombatCard.CombatCardId);
            if (card == null) { Log.Warn($"{this}: card {NetCombatCard.CombatCardId} is not in hand"); return; }
            if (card.Cost > pcs.Energy) { Log.Warn($"{this}: not enough energy for {card}"); return; }
            pcs.Energy -= card.Cost;
            pcs.Hand.Cards.Remove(card);
            if (card.Damage > 0) combat.Target(TargetIndex)?.TakeDamage(card.Damage);
            Player.Creature.Block += card.BlockGain;
            pcs.DiscardPile.Cards.Add(card);
        }
    }

    public class UsePotionAction : GameAction
    {
        public UsePotionAction(Player player, uint potionIndex, int? targetIndex) : base(player)
        {
            PotionIndex = potionIndex;
            TargetIndex = targetIndex;
        }
        public uint PotionIndex { get; }
        public int? TargetIndex { get; }
        public override GameActionType ActionType => GameActionType.UsePotion;
        public override NetAction ToNetAction() => new NetUsePotionAction { slot = PotionIndex, target = TargetIndex ?? -1 };

        internal override void Execute(CombatState combat)
        {
            var potion = Player.GetPotionAtSlotIndex((int)PotionIndex);
            if (potion == null) { Log.Warn($"{this}: no potion in slot {PotionIndex}"); return; }
            Player.Creature.Block += potion.Block;
            if (potion.Heal > 0) Player.Creature.CurrentHp = Math.Min(Player.Creature.MaxHp, Player.Creature.CurrentHp + potion.Heal);
            if (potion.Damage > 0) combat.Target(TargetIndex)?.TakeDamage(potion.Damage);
            Player.DiscardPotionAtSlotIndex((int)PotionIndex);
        }
    }

    public class DiscardPotionGameAction : GameAction
    {
        public DiscardPotionGameAction(Player player, uint potionIndex) : base(player) { PotionIndex = potionIndex; }
        public uint PotionIndex { get; }
        public override GameActionType ActionType => GameActionType.DiscardPotion;
        public override NetAction ToNetAction() => new NetDiscardPotionAction { slot = PotionIndex };
        internal override void Execute(CombatState combat) => Player.DiscardPotionAtSlotIndex((int)PotionIndex);
    }

    public class EndPlayerTurnAction : GameAction
    {
        public EndPlayerTurnAction(Player player, int roundNumber) : base(player) { RoundNumber = roundNumber; }
        public int RoundNumber { get; }
        public override GameActionType ActionType => GameActionType.EndPlayerTurn;
        public override NetAction ToNetAction() => new NetEndPlayerTurnAction { round = RoundNumber };
        internal override void Execute(CombatState combat)
        {
            if (combat.RoundNumber != RoundNumber) { Log.Warn($"{this}: round {RoundNumber} is over"); return; }
            CombatManager.Instance.PlayerEndedTurn(Player);
        }
    }

    public class UndoEndPlayerTurnAction : GameAction
    {
        public UndoEndPlayerTurnAction(Player player) : base(player) { }
        public override GameActionType ActionType => GameActionType.UndoEndPlayerTurn;
        public override NetAction ToNetAction() => new NetUndoEndPlayerTurnAction();
        internal override void Execute(CombatState combat) => CombatManager.Instance.PlayerTookBackEndTurn(Player);
    }

    /// <summary>A player's side of the end of the turn is done; once everyone's is, the enemies act.</summary>
    public class ReadyToBeginEnemyTurnAction : GameAction
    {
        public ReadyToBeginEnemyTurnAction(Player player) : base(player) { }
        public override GameActionType ActionType => GameActionType.ReadyToBeginEnemyTurn;
        public override NetAction ToNetAction() => new NetReadyToBeginEnemyTurnAction();
        internal override void Execute(CombatState combat) => CombatManager.Instance.PlayerReadyForEnemies(Player);
    }

    /// <summary>The typed "win" command: every enemy falls.</summary>
    public class DebugWinAction : GameAction
    {
        public DebugWinAction(Player player) : base(player) { }
        public override GameActionType ActionType => GameActionType.DebugWin;
        public override NetAction ToNetAction() => new NetDebugWinAction();
        internal override void Execute(CombatState combat)
        {
            foreach (var enemy in combat.Enemies) enemy.CurrentHp = 0;
        }
    }

    /// <summary>An action a game hook (a relic, a power) started, named by its hook id.</summary>
    public class HookGameAction : GameAction
    {
        public HookGameAction(Player player, uint hookId, GameActionType type) : base(player) { HookId = hookId; HookType = type; }
        public uint HookId { get; }
        public GameActionType HookType { get; }
        public override GameActionType ActionType => HookType;
        public override NetAction ToNetAction() => throw new InvalidOperationException("hook actions are recorded by id");
        internal override void Execute(CombatState combat) { }
    }

    /// <summary>The queues of actions waiting to run, one per player.</summary>
    public class ActionQueueSet
    {
        private sealed class ActionQueue
        {
            public ulong playerId;
            public List<GameAction> actions = new();
        }

        private readonly List<ActionQueue> _actionQueues = new();

        /// <summary>Raised once the action is queued and the replay writer has recorded it.</summary>
        public event Action<GameAction>? ActionEnqueued;

        public uint NextActionId { get; private set; }

        public static bool IsGameActionPlayerDriven(GameAction action) =>
            action is PlayCardAction or UsePotionAction or DiscardPotionGameAction or EndPlayerTurnAction or UndoEndPlayerTurnAction;

        public void EnqueueWithoutSynchronizing(GameAction action) => Enqueue(action);

        internal void Enqueue(GameAction action)
        {
            action.Id = NextActionId++;
            var queue = _actionQueues.FirstOrDefault(q => q.playerId == action.Player.NetId);
            if (queue == null) _actionQueues.Add(queue = new ActionQueue { playerId = action.Player.NetId });
            queue.actions.Add(action);
            RunManager.Instance.CombatReplayWriter.RecordEnqueued(action);
            ActionEnqueued?.Invoke(action);
            RunManager.Instance.ActionExecutor.Schedule();
        }

        /// <summary>Lets an action that waits on something carry on (recorded as a ResumeAction).</summary>
        public void ResumeActionWithoutSynchronizing(uint actionId)
        {
            RunManager.Instance.CombatReplayWriter.RecordResume(actionId);
            RunManager.Instance.ActionExecutor.Schedule();
        }

        public void FastForwardNextActionId(uint nextActionId) => NextActionId = nextActionId;

        /// <summary>The action to run next: the oldest across the queues.</summary>
        internal GameAction? Next() =>
            _actionQueues.Where(q => q.actions.Count > 0).Select(q => q.actions[0]).OrderBy(a => a.Id).FirstOrDefault();

        internal void Remove(GameAction action)
        {
            foreach (var q in _actionQueues) q.actions.Remove(action);
        }

        internal bool IsEmpty => _actionQueues.All(q => q.actions.Count == 0);

        internal void Clear()
        {
            foreach (var q in _actionQueues) q.actions.Clear();
            RunManager.Instance.ActionExecutor.Settle();
        }

        internal void Reset()
        {
            _actionQueues.Clear();
            NextActionId = 0;
        }
    }

    /// <summary>Runs queued actions one at a time, after the current frame's work (or at once when there is no frame loop).</summary>
    public class ActionExecutor
    {
        private readonly List<TaskCompletionSource> _waiters = new();
        private bool _scheduled;

        public event Action<GameAction>? BeforeActionExecuted;
        /// <summary>Raised after any executor's action ran (static, so it outlives the executor a new run brings).</summary>
        public static event Action<GameAction>? AfterActionExecuted;

        public bool IsRunning { get; private set; }
        public bool IsPaused => CombatManager.Instance.IsPaused || !CombatManager.Instance.IsInProgress;

        private static ActionQueueSet Queues => RunManager.Instance.ActionQueueSet;

        public Task FinishedExecutingActions()
        {
            if (!IsRunning && Queues.IsEmpty) return Task.CompletedTask;
            var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Add(waiter);
            return waiter.Task;
        }

        internal void Schedule()
        {
            if (_scheduled || IsRunning) return;
            var context = SynchronizationContext.Current;
            if (context == null) { Pump(); return; }
            _scheduled = true;
            context.Post(_ => { _scheduled = false; Pump(); }, null);
        }

        /// <summary>Runs everything queued, unless paused or already running.</summary>
        public void Pump()
        {
            if (IsRunning) return;
            while (!IsPaused && Queues.Next() is { } action && CombatManager.Instance.DebugOnlyGetState() is { } combat)
            {
                BeforeActionExecuted?.Invoke(action);
                IsRunning = true;
                try { action.Execute(combat); }
                catch (Exception e) { Log.Error($"Action {action} failed: {e}"); }
                finally
                {
                    Queues.Remove(action);
                    IsRunning = false;
                }
                RunManager.Instance.ChecksumTracker.Note();
                AfterActionExecuted?.Invoke(action);
                CombatManager.Instance.CheckEnd();
            }
            Settle();
        }

        internal void Settle()
        {
            if (IsRunning || !Queues.IsEmpty) return;
            var waiters = _waiters.ToList();
            _waiters.Clear();
            foreach (var w in waiters) w.TrySetResult();
        }

        internal void Reset()
        {
            _scheduled = false;
            Settle();
        }
    }
}

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
    /// <summary>Where the players' turn stands, as the action synchronizer sees it.</summary>
    public enum ActionSynchronizerCombatState { NotInCombat, PlayPhase, EndTurnPhaseOne, EndTurnPhaseTwo, EnemyTurn }

    /// <summary>An action as written into a recording or a message; <see cref="ToGameAction"/> rebuilds it for a player.</summary>
    public abstract class NetAction : IPacketSerializable
    {
        private static readonly Type[] Types =
        {
            typeof(NetPlayCardAction), typeof(NetUsePotionAction), typeof(NetDiscardPotionAction), typeof(NetEndPlayerTurnAction),
            typeof(NetUndoEndPlayerTurnAction), typeof(NetReadyToBeginEnemyTurnAction), typeof(NetDebugWinAction),
        };

        public abstract GameAction ToGameAction(Player player);
        public virtual void Serialize(PacketWriter writer) { }
        public virtual void Deserialize(PacketReader reader) { }

        public static void WriteTagged(PacketWriter writer, NetAction action) =>
            MegaCrit.Sts2.Core.Multiplayer.Serialization.Polymorphic.PolymorphicTypes.Write(writer, action, Types);

        public static NetAction ReadTagged(PacketReader reader) =>
            MegaCrit.Sts2.Core.Multiplayer.Serialization.Polymorphic.PolymorphicTypes.Read<NetAction>(reader, Types);
    }

    public class NetPlayCardAction : NetAction
    {
        public uint cardId;
        public string modelId = "";
        public int target = -1;
        public override GameAction ToGameAction(Player player) =>
            new PlayCardAction(player, new NetCombatCard(cardId, ModelId.Deserialize(modelId)), target < 0 ? null : target);
        public override void Serialize(PacketWriter writer) { writer.WriteUInt(cardId); writer.WriteString(modelId); writer.WriteInt(target, 8); }
        public override void Deserialize(PacketReader reader) { cardId = reader.ReadUInt(); modelId = reader.ReadString(); target = reader.ReadInt(8); }
    }

    public class NetUsePotionAction : NetAction
    {
        public uint slot;
        public int target = -1;
        public override GameAction ToGameAction(Player player) => new UsePotionAction(player, slot, target < 0 ? null : target);
        public override void Serialize(PacketWriter writer) { writer.WriteUInt(slot, 8); writer.WriteInt(target, 8); }
        public override void Deserialize(PacketReader reader) { slot = reader.ReadUInt(8); target = reader.ReadInt(8); }
    }

    public class NetDiscardPotionAction : NetAction
    {
        public uint slot;
        public override GameAction ToGameAction(Player player) => new DiscardPotionGameAction(player, slot);
        public override void Serialize(PacketWriter writer) => writer.WriteUInt(slot, 8);
        public override void Deserialize(PacketReader reader) => slot = reader.ReadUInt(8);
    }

    public class NetEndPlayerTurnAction : NetAction
    {
        public int round;
        public override GameAction ToGameAction(Player player) => new EndPlayerTurnAction(player, round);
        public override void Serialize(PacketWriter writer) => writer.WriteInt(round);
        public override void Deserialize(PacketReader reader) => round = reader.ReadInt();
    }

    public class NetUndoEndPlayerTurnAction : NetAction
    {
        public override GameAction ToGameAction(Player player) => new UndoEndPlayerTurnAction(player);
    }

    public class NetReadyToBeginEnemyTurnAction : NetAction
    {
        public override GameAction ToGameAction(Player player) => new ReadyToBeginEnemyTurnAction(player);
    }

    public class NetDebugWinAction : NetAction
    {
        public override GameAction ToGameAction(Player player) => new DebugWinAction(player);
    }

    /// <summary>An action crossing the connection: a client's request to the host, or the host's word to every client.</summary>
    public struct ActionEnqueueMessage : INetMessage
    {
        public ulong playerId;
        public bool fromHost;
        public NetAction action;
        public bool ShouldBroadcast => false;
        public NetTransferMode Mode => NetTransferMode.ReliableOrdered;
        public LogLevel LogLevel => LogLevel.Debug;
        public bool ShouldBuffer => true;
        public void Serialize(PacketWriter writer)
        {
            writer.WriteULong(playerId);
            writer.WriteBool(fromHost);
            NetAction.WriteTagged(writer, action);
        }
        public void Deserialize(PacketReader reader)
        {
            playerId = reader.ReadULong();
            fromHost = reader.ReadBool();
            action = NetAction.ReadTagged(reader);
        }
        public override string ToString() => $"{action?.GetType().Name} for {playerId}";
    }

    /// <summary>
    /// Takes the actions players ask for into the queue. The host is the authority in co-op: it queues its own
    /// and its clients' actions and tells every client, in that order; a client only asks. While a replay plays,
    /// the recording supplies the actions instead.
    /// </summary>
    public class ActionQueueSynchronizer
    {
        private INetGameService? _netService;
        private INetGameService? _listening;
        private MessageHandler<ActionEnqueueMessage>? _handler;

        public uint NextHookId { get; private set; }
        public ActionSynchronizerCombatState CombatState { get; internal set; }

        private INetGameService Net => _netService ?? RunManager.Instance.NetService;

        public void RequestEnqueue(GameAction action)
        {
            var net = Net;
            switch (net.Type)
            {
                case NetGameType.Replay:
                    Log.Debug($"Replay: {action} is left to the recording");
                    return;
                case NetGameType.Client:
                    net.SendMessage(new ActionEnqueueMessage { playerId = action.Player.NetId, action = action.ToNetAction() });
                    return;
                case NetGameType.Host:
                    RunManager.Instance.ActionQueueSet.Enqueue(action);
                    net.SendMessage(new ActionEnqueueMessage { playerId = action.Player.NetId, fromHost = true, action = action.ToNetAction() });
                    return;
                default:
                    RunManager.Instance.ActionQueueSet.Enqueue(action);
                    return;
            }
        }

        private void OnMessage(ActionEnqueueMessage message, ulong senderId)
        {
            var net = Net;
            bool host = net.Type == NetGameType.Host;
            // A host takes requests from clients (each for its own player); a client takes the host's word only.
            if (host == message.fromHost || (host && message.playerId != senderId)) return;
            if (!CombatManager.Instance.IsInProgress || RunManager.Instance.DebugOnlyGetState()?.GetPlayer(message.playerId) is not { } player) return;
            var action = message.action.ToGameAction(player);
            RunManager.Instance.ActionQueueSet.Enqueue(action);
            if (host) net.SendMessage(message with { fromHost = true });
        }

        public GameAction GetHookActionForId(uint hookId, ulong playerId, GameActionType gameActionType)
        {
            var player = RunManager.Instance.DebugOnlyGetState()?.GetPlayer(playerId)
                ?? throw new InvalidOperationException($"no player {playerId} for hook {hookId}");
            if (hookId >= NextHookId) NextHookId = hookId + 1;
            return new HookGameAction(player, hookId, gameActionType);
        }

        public void FastForwardHookId(uint nextHookId) => NextHookId = nextHookId;

        internal void Reset(INetGameService? net)
        {
            if (_listening != null && _handler != null) _listening.UnregisterMessageHandler(_handler);
            _listening = null;
            _netService = net;
            NextHookId = 0;
            CombatState = ActionSynchronizerCombatState.NotInCombat;
            if (net?.Type is NetGameType.Host or NetGameType.Client)
            {
                _handler ??= OnMessage;
                net.RegisterMessageHandler(_handler);
                _listening = net;
            }
        }
    }

    /// <summary>What a player picked when the game asked them to choose (card indexes, or none).</summary>
    public struct PlayerChoiceResult : IPacketSerializable
    {
        public List<int> indexes;
        public void Serialize(PacketWriter writer)
        {
            var list = indexes ?? new List<int>();
            writer.WriteInt(list.Count, 8);
            foreach (int i in list) writer.WriteInt(i, 16);
        }
        public void Deserialize(PacketReader reader)
        {
            int n = reader.ReadInt(8);
            indexes = new List<int>();
            for (int i = 0; i < n; i++) indexes.Add(reader.ReadInt(16));
        }
    }

    /// <summary>Numbers each player's choices and hands results to whoever waits on them.</summary>
    public class PlayerChoiceSynchronizer
    {
        private INetGameService? _netService;
        private readonly List<uint> _choiceIds = new();
        private readonly Dictionary<(ulong, uint), PlayerChoiceResult> _results = new();

        /// <summary>The next choice id, per player slot.</summary>
        public IReadOnlyList<uint> ChoiceIds => _choiceIds;

        public void ReceiveReplayChoice(Player player, uint choiceId, PlayerChoiceResult result)
        {
            _results[(player.NetId, choiceId)] = result;
            RunManager.Instance.CombatReplayWriter.RecordChoice(player.NetId, choiceId, result);
            int slot = SlotOf(player);
            if (slot >= 0)
            {
                while (_choiceIds.Count <= slot) _choiceIds.Add(0);
                if (choiceId >= _choiceIds[slot]) _choiceIds[slot] = choiceId + 1;
            }
        }

        public bool TryTakeResult(Player player, uint choiceId, out PlayerChoiceResult result) =>
            _results.Remove((player.NetId, choiceId), out result);

        public void FastForwardChoiceIds(List<uint> choiceIds)
        {
            _choiceIds.Clear();
            _choiceIds.AddRange(choiceIds);
        }

        private static int SlotOf(Player player) =>
            RunManager.Instance.DebugOnlyGetState()?.Players.ToList().IndexOf(player) ?? -1;

        internal void Reset(INetGameService? net)
        {
            _netService = net;
            _choiceIds.Clear();
            _results.Clear();
        }
    }

    /// <summary>Numbers the reward sets handed out, so every peer gives the same rewards the same ids.</summary>
    public class RewardsSetSynchronizer
    {
        public List<uint> RewardIds { get; } = new();
        public void FastForwardRewardIds(List<uint> rewardIds)
        {
            RewardIds.Clear();
            RewardIds.AddRange(rewardIds);
        }
    }

    /// <summary>Fingerprints the fight after each action, so peers (or a replay) can tell when they drift apart.</summary>
    public class ChecksumTracker
    {
        public bool IsEnabled { get; set; } = true;
        public uint NextChecksumId { get; private set; }
        public List<(uint id, string checksum)> Recent { get; } = new();

        internal void Note()
        {
            if (!IsEnabled || RunManager.Instance.DebugOnlyGetState() is not { } run) return;
            var writer = new PacketWriter();
            writer.Write(NetFullCombatState.FromRun(run, null));
            string sum = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(writer.Buffer.AsSpan(0, writer.BytePosition)))[..16];
            Recent.Add((NextChecksumId++, sum));
            if (Recent.Count > 64) Recent.RemoveAt(0);
        }
    }

    /// <summary>Sends the full fight state to peers on request; off while a replay plays.</summary>
    public class CombatStateSynchronizer
    {
        public bool IsDisabled { get; set; }
    }
}
