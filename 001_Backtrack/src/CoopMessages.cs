/*
 * Defines two coop network messages whose Serialize and Deserialize write and read the same fields
 * in the same order, so any change to one must be mirrored in the other. Both use reliable ordered
 * delivery and are neither broadcast nor buffered. The first carries a kind, protocol, rewind id,
 * text and an optional run save; the second carries one turn's combat replay tagged with rewind
 * id, ordinal, turn number and fingerprint.
 */
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace Backtrack;

public struct zzBacktrackMessage : INetMessage, IPacketSerializable
{
    /// <summary>
    /// Sent in 8 bits; ToString reads it back as a Coop.Kind value.
    /// </summary>
    public byte kind;
    public int protocol;
    public int rewindId;
    public string text;
    public SerializableRun run;
    public bool ShouldBroadcast =>
        false;
    public NetTransferMode Mode =>
        NetTransferMode.ReliableOrdered;
    public LogLevel LogLevel =>
        LogLevel.Debug;
    public bool ShouldBuffer =>
        false;
    public void Serialize(PacketWriter writer)
    {
        writer.WriteByte(kind, 8);
        writer.WriteInt(protocol, 32);
        writer.WriteInt(rewindId, 32);
        // A null text goes out as an empty string, so the receiver gets "" rather than null.
        writer.WriteString(text ?? "");
        // The presence flag comes before the run, and Deserialize reads it first to decide whether
        // a run follows; a null run arrives as null.
        writer.WriteBool(run != null);
        if (run != null)
            writer.Write(run);
    }
    public void Deserialize(PacketReader reader)
    {
        kind = reader.ReadByte(8);
        protocol = reader.ReadInt(32);
        rewindId = reader.ReadInt(32);
        text = reader.ReadString();
        run = reader.ReadBool() ? reader.Read<SerializableRun>() : null;
    }
    public override string ToString() =>
        $"Backtrack {(Coop.Kind)kind} #{rewindId}";
}

public struct zzBacktrackTurnMessage : INetMessage, IPacketSerializable
{
    public int rewindId;
    public int ordinal;
    public int turnNumber;
    public string fingerprint;
    public CombatReplay replay;
    public bool ShouldBroadcast =>
        false;
    public NetTransferMode Mode =>
        NetTransferMode.ReliableOrdered;
    public LogLevel LogLevel =>
        LogLevel.Debug;
    public bool ShouldBuffer =>
        false;
    public void Serialize(PacketWriter writer)
    {
        writer.WriteInt(rewindId, 32);
        writer.WriteInt(ordinal, 32);
        writer.WriteInt(turnNumber, 32);
        writer.WriteString(fingerprint ?? "");
        // No presence flag is written here, so Deserialize always reads a replay after the
        // fingerprint.
        writer.Write(replay);
    }
    public void Deserialize(PacketReader reader)
    {
        rewindId = reader.ReadInt(32);
        ordinal = reader.ReadInt(32);
        turnNumber = reader.ReadInt(32);
        fingerprint = reader.ReadString();
        replay = reader.Read<CombatReplay>();
    }
    public override string ToString() =>
        $"Backtrack turn {turnNumber} #{rewindId} ({replay?.events.Count} events)";
}
