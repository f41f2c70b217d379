// Stands in for the game's message contract (MegaCrit.Sts2.Core.Multiplayer.Transport): INetMessage and NetTransferMode.
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;

namespace MegaCrit.Sts2.Core.Multiplayer.Transport;

public enum NetTransferMode { ReliableOrdered }

/// <summary>A message that crosses the connection; its body goes through PacketWriter/PacketReader.</summary>
public interface INetMessage : IPacketSerializable
{
    /// <summary>A client's message that the host passes on to the other clients.</summary>
    bool ShouldBroadcast { get; }
    NetTransferMode Mode { get; }
    LogLevel LogLevel { get; }
    /// <summary>Held back while the service buffers messages (see INetGameService.SetBufferMessages).</summary>
    bool ShouldBuffer { get; }
}
