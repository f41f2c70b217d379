// Stands in for the game's net-service contract (MegaCrit.Sts2.Core.Multiplayer.Game): INetGameService and NetGameType.
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Platform;

namespace MegaCrit.Sts2.Core.Multiplayer.Game;

public enum NetGameType { Singleplayer, Host, Client, Replay }

/// <summary>A handler registered for one message type: the message and the net id of the peer that sent it.</summary>
public delegate void MessageHandler<in T>(T message, ulong senderId) where T : INetMessage;

public interface INetGameService
{
    NetGameType Type { get; }
    /// <summary>This machine's player id (the host is always 1 in the stand-in's co-op).</summary>
    ulong NetId { get; }
    bool IsConnected { get; }
    bool IsGameLoading { get; }
    PlatformType Platform { get; }
    /// <summary>Services the connection: reads what arrived and hands it to the registered handlers.</summary>
    void Update();
    /// <summary>While true, incoming messages whose ShouldBuffer is true are held and delivered when it turns false.</summary>
    void SetBufferMessages(bool buffer);
    void Disconnect(NetError reason, bool now = false);
    /// <summary>Host: to every peer; client: to the host.</summary>
    void SendMessage<T>(T message) where T : INetMessage;
    void SendMessage<T>(T message, ulong peerId) where T : INetMessage;
    void RegisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new();
    void UnregisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new();
}
