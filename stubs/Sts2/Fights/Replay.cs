// Stands in for the game's fight recordings (MegaCrit.Sts2.Core.Multiplayer.Replay): CombatReplay, its writer, and the replay net service.
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace MegaCrit.Sts2.Core.Multiplayer.Replay
{
    public enum CombatReplayEventType { PlayerAction, HookAction, ResumeAction, PlayerChoice }

    /// <summary>One recorded step of a fight.</summary>
    public class CombatReplayEvent : IPacketSerializable
    {
        public CombatReplayEventType eventType;
        public ulong? playerId;
        public NetAction? action;
        public uint? hookId;
        public GameActionType? gameActionType;
        public uint? actionId;
        public uint? choiceId;
        public PlayerChoiceResult? playerChoiceResult;

        public void Serialize(PacketWriter writer)
        {
            writer.WriteInt((int)eventType, 4);
            writer.WriteBool(playerId.HasValue); if (playerId is { } p) writer.WriteULong(p);
            writer.WriteBool(action != null); if (action != null) NetAction.WriteTagged(writer, action);
            writer.WriteBool(hookId.HasValue); if (hookId is { } h) writer.WriteUInt(h);
            writer.WriteBool(gameActionType.HasValue); if (gameActionType is { } t) writer.WriteInt((int)t, 8);
            writer.WriteBool(actionId.HasValue); if (actionId is { } a) writer.WriteUInt(a);
            writer.WriteBool(choiceId.HasValue); if (choiceId is { } c) writer.WriteUInt(c);
            writer.WriteBool(playerChoiceResult.HasValue); if (playerChoiceResult is { } r) writer.Write(r);
        }

        public void Deserialize(PacketReader reader)
        {
            eventType = (CombatReplayEventType)reader.ReadInt(4);
            playerId = reader.ReadBool() ? reader.ReadULong() : null;
            action = reader.ReadBool() ? NetAction.ReadTagged(reader) : null;
            hookId = reader.ReadBool() ? reader.ReadUInt() : null;
            gameActionType = reader.ReadBool() ? (GameActionType)reader.ReadInt(8) : null;
            actionId = reader.ReadBool() ? reader.ReadUInt() : null;
            choiceId = reader.ReadBool() ? reader.ReadUInt() : null;
            playerChoiceResult = reader.ReadBool() ? reader.Read<PlayerChoiceResult>() : null;
        }

        public override string ToString() => $"{eventType} {playerId} {action?.GetType().Name}{hookId}{actionId}{choiceId}";
    }

    /// <summary>A fight's recording: the save it started from, the ids it started with, and every step.</summary>
    public class CombatReplay : IPacketSerializable
    {
        public string? version;
        public string? gitCommit;
        public uint modelIdHash;
        public List<uint> choiceIds = new();
        public List<uint> rewardIds = new();
        public uint nextActionId;
        public uint nextChecksumId;
        public uint nextHookId;
        public SerializableRun serializableRun = null!;
        public List<CombatReplayEvent> events = new();

        public void Serialize(PacketWriter writer)
        {
            writer.WriteString(version ?? "");
            writer.WriteString(gitCommit ?? "");
            writer.WriteUInt(modelIdHash);
            writer.WriteUIntList(choiceIds, 16);
            writer.WriteUIntList(rewardIds, 16);
            writer.WriteUInt(nextActionId);
            writer.WriteUInt(nextChecksumId);
            writer.WriteUInt(nextHookId);
            writer.Write(serializableRun);
            writer.WriteList(events, 32);
        }

        public void Deserialize(PacketReader reader)
        {
            version = reader.ReadString();
            gitCommit = reader.ReadString();
            modelIdHash = reader.ReadUInt();
            choiceIds = reader.ReadUIntList(16);
            rewardIds = reader.ReadUIntList(16);
            nextActionId = reader.ReadUInt();
            nextChecksumId = reader.ReadUInt();
            nextHookId = reader.ReadUInt();
            serializableRun = reader.Read<SerializableRun>();
            events = reader.ReadList<CombatReplayEvent>(32);
        }
    }

    /// <summary>Records the fight in progress: begun at combat set-up, one event per queued action, resume and choice.</summary>
    public class CombatReplayWriter
    {
        private CombatReplay? _replay;

        public bool IsEnabled { get; set; } = true;

        internal void Begin(SerializableRun roomSave)
        {
            _replay = null;
            if (!IsEnabled) return;
            var runs = RunManager.Instance;
            var copy = JsonSerializationUtility.FromJson<SerializableRun>(JsonSerializationUtility.ToJson(roomSave));
            _replay = new CombatReplay
            {
                version = Debug.ReleaseInfoManager.Instance.ReleaseInfo?.Version,
                gitCommit = "standin",
                modelIdHash = ModelIdSerializationCache.Hash,
                choiceIds = runs.PlayerChoiceSynchronizer.ChoiceIds.ToList(),
                rewardIds = runs.RewardsSetSynchronizer.RewardIds.ToList(),
                nextActionId = runs.ActionQueueSet.NextActionId,
                nextChecksumId = runs.ChecksumTracker.NextChecksumId,
                nextHookId = runs.ActionQueueSynchronizer.NextHookId,
                serializableRun = copy?.SaveData ?? roomSave,
            };
        }

        private void Add(CombatReplayEvent e)
        {
            if (IsEnabled && _replay != null && CombatManager.Instance.IsInProgress) _replay.events.Add(e);
        }

        internal void RecordEnqueued(GameAction action)
        {
            if (action is HookGameAction hook)
                Add(new CombatReplayEvent { eventType = CombatReplayEventType.HookAction, playerId = hook.Player.NetId, hookId = hook.HookId, gameActionType = hook.HookType });
            else
                Add(new CombatReplayEvent { eventType = CombatReplayEventType.PlayerAction, playerId = action.Player.NetId, action = action.ToNetAction() });
        }

        internal void RecordResume(uint actionId) =>
            Add(new CombatReplayEvent { eventType = CombatReplayEventType.ResumeAction, actionId = actionId });

        internal void RecordChoice(ulong playerId, uint choiceId, PlayerChoiceResult result) =>
            Add(new CombatReplayEvent { eventType = CombatReplayEventType.PlayerChoice, playerId = playerId, choiceId = choiceId, playerChoiceResult = result });

        internal void Reset()
        {
            _replay = null;
            IsEnabled = true;
        }
    }

    /// <summary>The net service of a watched recording: nobody to talk to, the recording speaks for everyone.</summary>
    public class NetReplayGameService : INetGameService
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new();

        public NetReplayGameService() : this(1) { }
        public NetReplayGameService(ulong netId) { NetId = netId; }

        public NetGameType Type => NetGameType.Replay;
        public ulong NetId { get; set; }
        public bool IsConnected => false;
        public bool IsGameLoading => false;
        public PlatformType Platform => default;
        public bool BufferingMessages { get; private set; }
        public void Update() { }
        public void SetBufferMessages(bool buffer) => BufferingMessages = buffer;
        public void Disconnect(NetError reason, bool now = false) { }
        public void SendMessage<T>(T message) where T : INetMessage { }
        public void SendMessage<T>(T message, ulong peerId) where T : INetMessage { }

        public void RegisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new()
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new();
            list.Add(handler);
        }

        public void UnregisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new()
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }
    }
}
