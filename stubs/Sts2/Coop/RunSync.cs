// Stands in for the game's co-op synchronizers outside fights: map travel, event options, resting and buying reach every side.
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Multiplayer.Game;

/// <summary>One player's decision outside a fight.</summary>
public struct RunSyncMessage : INetMessage
{
    public const byte Travel = 0, Option = 1, Rest = 2, Buy = 3;
    public byte what;
    public ulong player;
    public int a, b;
    // A client's decision is passed on by the host to the other clients.
    public bool ShouldBroadcast => true;
    public NetTransferMode Mode => NetTransferMode.ReliableOrdered;
    public LogLevel LogLevel => LogLevel.Debug;
    // Held back while a replay rebuilds a fight, and taken once it is done.
    public bool ShouldBuffer => true;
    public void Serialize(PacketWriter w) { w.WriteByte(what, 4); w.WriteULong(player); w.WriteInt(a); w.WriteInt(b); }
    public void Deserialize(PacketReader r) { what = r.ReadByte(4); player = r.ReadULong(); a = r.ReadInt(); b = r.ReadInt(); }
}

/// <summary>
/// The game calls the Local* methods where a player decides something outside a fight; in a co-op run
/// the decision is sent to the other side, which takes it the same way. Nothing is sent while a
/// decision that came from the other side is being taken.
/// </summary>
public static class RunSync
{
    private static INetGameService? _net;
    private static bool _applying;
    private static readonly MessageHandler<RunSyncMessage> Handler = Receive;

    /// <summary>Puts the handler on a co-op run's service (the lobby calls it before the run is set up).</summary>
    public static void Attach(INetGameService net)
    {
        if (ReferenceEquals(net, _net)) return;
        _net?.UnregisterMessageHandler(Handler);
        _net = net;
        net.RegisterMessageHandler(Handler);
    }

    private static bool Live => !_applying && _net is { IsConnected: true } net
        && ReferenceEquals(RunManager.Instance.NetService, net);

    public static void LocalTravel(MapCoord coord) => Send(RunSyncMessage.Travel, Me(), coord.col, coord.row);
    public static void LocalOption(Player player, int index) => Send(RunSyncMessage.Option, player.NetId, index, 0);
    public static void LocalRest() => Send(RunSyncMessage.Rest, Me(), 0, 0);
    public static void LocalBuy(Player player, int entryIndex) => Send(RunSyncMessage.Buy, player.NetId, entryIndex, 0);

    private static ulong Me() => _net?.NetId ?? 0;

    private static void Send(byte what, ulong player, int a, int b)
    {
        if (!Live) return;
        _net!.SendMessage(new RunSyncMessage { what = what, player = player, a = a, b = b });
    }

    private static void Receive(RunSyncMessage m, ulong sender)
    {
        var runs = RunManager.Instance;
        if (runs.DebugOnlyGetState() is not { } state) return;
        var player = state.GetPlayer(m.player);
        _applying = true;
        try
        {
            switch (m.what)
            {
                case RunSyncMessage.Travel:
                    var coord = new MapCoord(m.a, m.b);
                    // Already there (both moved at once, or this is an echo): nothing to do.
                    if (state.VisitedMapCoords.Contains(coord)) break;
                    runs.EnterMapCoord(coord).GetAwaiter().GetResult();
                    break;
                case RunSyncMessage.Option when player != null:
                    runs.EventSynchronizer.ReceiveOption(player, m.a);
                    break;
                case RunSyncMessage.Rest:
                    runs.Rest();
                    break;
                case RunSyncMessage.Buy when player != null:
                    runs.BuyFor(player, m.a);
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Warn($"[Net] Couldn't take {m.what} from {sender} ({m.a},{m.b}): {e.Message}");
        }
        finally { _applying = false; }
    }
}
