// Stands in for the game's co-op lobby (MegaCrit.Sts2.Core.Multiplayer.Game.Lobby): host a saved or new run, join it, and load it on every side.
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace MegaCrit.Sts2.Core.Multiplayer.Game.Lobby;

/// <summary>What the lobby tells the screen that shows it.</summary>
public interface ILoadRunLobbyListener
{
    void PlayerConnected(ulong playerId);
    void PlayerDisconnected(ulong playerId);
    /// <summary>Asked on the host once every player of the run is in and ready; false waits.</summary>
    Task<bool> ShouldAllowRunToBegin();
    /// <summary>Awaited on every side just before the run loads.</summary>
    Task RunBeginning();
    /// <summary>The lobby closed before the run began (refused, host gone, …).</summary>
    void LobbyFailed(string reason);
}

/// <summary>The lobby's own messages: the run (host → client), ready (client → host), begin (host → client).</summary>
internal struct LobbyMessage : INetMessage
{
    public const byte RunOffer = 0, Ready = 1, Begin = 2;
    public byte what;
    public ulong seed;
    public List<ulong> players;
    public SerializableRun? run;
    public bool ShouldBroadcast => false; public NetTransferMode Mode => NetTransferMode.ReliableOrdered;
    public LogLevel LogLevel => LogLevel.Debug; public bool ShouldBuffer => false;
    public void Serialize(PacketWriter w)
    {
        w.WriteByte(what, 2);
        w.WriteULong(seed);
        w.WriteInt(players?.Count ?? 0, 8);
        foreach (var p in players ?? new()) w.WriteULong(p);
        w.WriteBool(run != null);
        if (run != null) w.Write(run);
    }
    public void Deserialize(PacketReader r)
    {
        what = r.ReadByte(2);
        seed = r.ReadULong();
        int n = r.ReadInt(8);
        players = new();
        for (int i = 0; i < n; i++) players.Add(r.ReadULong());
        run = r.ReadBool() ? r.Read<SerializableRun>() : null;
    }
}

/// <summary>
/// Brings the players of one co-op run together and starts it on every side at once: from a save
/// (only the save's players may join) or, without one, as a new run for whoever joined.
/// </summary>
public class LoadRunLobby
{
    /// <summary>The port a lobby goes up on or joins when none is typed: env STS2_COOP_PORT, else 33771.</summary>
    public static int DefaultPort =>
        int.TryParse(Environment.GetEnvironmentVariable("STS2_COOP_PORT"), out var p) ? p : 33771;

    public static LoadRunLobby? Current { get; private set; }
    /// <summary>The port this game last hosted on, which a reopened lobby uses again so friends find it.</summary>
    public static int? LastPort { get; private set; }

    private readonly ILoadRunLobbyListener _listener;
    private readonly HashSet<ulong> _ready = new();
    private readonly MessageHandler<LobbyMessage> _handler;
    private bool _begun;

    public INetGameService NetService { get; }
    /// <summary>The run being loaded; null for a new run (host) or until the host sent it (client).</summary>
    public SerializableRun? Run { get; private set; }

    public LoadRunLobby(INetGameService net, ILoadRunLobbyListener listener, SerializableRun? run)
    {
        NetService = net;
        _listener = listener;
        Run = run;
        _handler = OnMessage;
        net.RegisterMessageHandler(_handler);
        if (net is NetHostGameService host)
        {
            if (run != null)
                host.Admit = id => run.Players.Any(p => p.NetId == id) ? null : $"player {id} isn't in this run";
            host.PeerConnected += OnPeerConnected;
            host.PeerDisconnected += OnPeerDisconnected;
        }
        else if (net is NetClientGameService client)
        {
            client.Disconnected += why => { if (!_begun) Fail(client.Refusal ?? $"the connection ended ({why})"); };
            client.PeerJoined += (id, _) => _listener.PlayerConnected(id);
            client.PeerLeft += id => _listener.PlayerDisconnected(id);
        }
        Current = this;
    }

    /// <summary>Hosts <paramref name="save"/> on the default port (the multiplayer menu's Host with a co-op save).</summary>
    public static LoadRunLobby StartHost(SerializableRun? save, int port = 0, ILoadRunLobbyListener? listener = null)
    {
        Current?.Close();
        // A lobby reopened from a run ends that run's session first, and goes up where it was.
        if (RunManager.Instance.NetService is NetHostGameService { IsConnected: true } old) old.Disconnect(NetError.Quit);
        var host = new NetHostGameService(port != 0 ? port : LastPort ?? DefaultPort);
        LastPort = host.Port;
        Log.Info(save == null ? "[Lobby] Hosting a new co-op run; waiting for a friend to join"
            : $"[Lobby] Hosting the co-op run started at {save.StartTime}; waiting for {save.Players.Count - 1} friend(s)");
        return new LoadRunLobby(host, listener ?? new LogLobbyListener(), save);
    }

    /// <summary>Joins the lobby hosted on 127.0.0.1:<paramref name="port"/>.</summary>
    public static LoadRunLobby Join(int port, ILoadRunLobbyListener? listener = null)
    {
        Current?.Close();
        return new LoadRunLobby(new NetClientGameService(port == 0 ? DefaultPort : port), listener ?? new LogLobbyListener(), null);
    }

    private void OnPeerConnected(NetClientData peer)
    {
        _listener.PlayerConnected(peer.NetId);
        NetService.SendMessage(new LobbyMessage { what = LobbyMessage.RunOffer, run = Run }, peer.NetId);
    }

    private void OnPeerDisconnected(ulong id, NetError why)
    {
        _ready.Remove(id);
        if (!_begun) _listener.PlayerDisconnected(id);
    }

    private void OnMessage(LobbyMessage message, ulong sender)
    {
        switch (message.what)
        {
            case LobbyMessage.RunOffer when NetService.Type == NetGameType.Client:
                Run = message.run;
                Log.Info($"[Lobby] The host offers {(Run == null ? "a new run" : $"the run started at {Run.StartTime}")}; ready");
                NetService.SendMessage(new LobbyMessage { what = LobbyMessage.Ready });
                break;
            case LobbyMessage.Ready when NetService is NetHostGameService:
                _ready.Add(sender);
                _ = TryBegin();
                break;
            case LobbyMessage.Begin when NetService.Type == NetGameType.Client:
                Run = message.run ?? Run;
                NetService.UnregisterMessageHandler(_handler);
                _ = Begin(message.seed, message.players);
                break;
        }
    }

    /// <summary>Starts the run once everyone it needs is in and ready, and the listener agrees.</summary>
    private async Task TryBegin()
    {
        if (_begun || NetService is not NetHostGameService host) return;
        var present = host.ConnectedPeers.Select(p => p.NetId).Where(_ready.Contains).ToList();
        bool everyone = Run == null
            ? present.Count > 0
            : Run.Players.Where(p => p.NetId != host.NetId).All(p => present.Contains(p.NetId));
        if (!everyone || !await _listener.ShouldAllowRunToBegin() || _begun) return;
        NetService.UnregisterMessageHandler(_handler);
        var players = new List<ulong> { host.NetId };
        players.AddRange(present);
        var seed = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
        // A saved run is sent before anyone loads it; a new one is made by the host first and its
        // first save sent, so every side has the very same run (start time included).
        if (Run != null) host.SendMessage(new LobbyMessage { what = LobbyMessage.Begin, run = Run });
        await Begin(seed, players);
        if (Run == null && RunManager.Instance.LastSave is { } made)
            host.SendMessage(new LobbyMessage { what = LobbyMessage.Begin, run = made });
    }

    private async Task Begin(ulong seed, List<ulong> players)
    {
        if (_begun) return;
        _begun = true;
        if (Current == this) Current = null;
        // Nobody joins a run under way; a rewind through the lobby opens a new one.
        if (NetService is NetHostGameService host) host.Admit = _ => "the run has already begun";
        try
        {
            await _listener.RunBeginning();
            if (Run != null) await LoadRun(NetService, Run);
            else await StartNewRun(NetService, seed, players);
        }
        catch (Exception e)
        {
            Log.Error($"[Lobby] The co-op run couldn't begin: {e}");
            NetService.Disconnect(NetError.Quit);
            Fail(e.Message);
        }
    }

    /// <summary>Loads a co-op run from its save on this machine, with this machine's service: what every side does when the lobby begins.</summary>
    public static async Task LoadRun(INetGameService net, SerializableRun save)
    {
        net.SetIsGameLoading(true);
        try
        {
            var state = RunState.FromSerializable(save);
            RunSync.Attach(net);
            await RunManager.Instance.SetUpSavedMultiplayer(state, save, net);
            NGame.Instance!.ReactionContainer.InitializeNetworking(net);
            await NGame.Instance!.LoadRun(state, save.PreFinishedRoom);
            Log.Info($"[Lobby] The co-op run started at {save.StartTime} is loaded ({net.Type} {net.NetId})");
        }
        finally { net.SetIsGameLoading(false); }
    }

    private static async Task StartNewRun(INetGameService net, ulong seed, IReadOnlyList<ulong> players)
    {
        net.SetIsGameLoading(true);
        try
        {
            RunSync.Attach(net);
            await RunManager.Instance.SetUpNewMultiplayer(net, seed, players);
            NGame.Instance!.ReactionContainer.InitializeNetworking(net);
            var state = RunManager.Instance.DebugOnlyGetState() ?? throw new InvalidOperationException("the new run has no state");
            await NGame.Instance!.LoadRun(state, null);
            Log.Info($"[Lobby] A new co-op run for {string.Join(", ", players)} is under way ({net.Type} {net.NetId})");
        }
        finally { net.SetIsGameLoading(false); }
    }

    private void Fail(string reason)
    {
        if (Current == this) Current = null;
        Log.Warn($"[Lobby] Closed: {reason}");
        _listener.LobbyFailed(reason);
    }

    /// <summary>Leaves the lobby before the run began.</summary>
    public void Close()
    {
        if (_begun) return;
        _begun = true;
        NetService.UnregisterMessageHandler(_handler);
        NetService.Disconnect(NetError.Quit);
        if (Current == this) Current = null;
    }
}

internal static class NetLoading
{
    public static void SetIsGameLoading(this INetGameService net, bool loading)
    {
        if (net is NetSocketService socket) socket.IsGameLoading = loading;
    }
}

/// <summary>The listener of a lobby started by a typed command: says what happens, and begins as soon as everyone is in.</summary>
public class LogLobbyListener : ILoadRunLobbyListener
{
    public void PlayerConnected(ulong playerId) => Log.Info($"[Lobby] {Platform.PlatformUtil.GetPlayerNameRaw(Platform.PlatformType.None, playerId)} ({playerId}) is in the lobby");
    public void PlayerDisconnected(ulong playerId) => Log.Info($"[Lobby] {Platform.PlatformUtil.GetPlayerNameRaw(Platform.PlatformType.None, playerId)} ({playerId}) left the lobby");
    public Task<bool> ShouldAllowRunToBegin() => Task.FromResult(true);
    public Task RunBeginning() { Log.Info("[Lobby] The run begins"); return Task.CompletedTask; }
    public void LobbyFailed(string reason) => Log.Warn($"[Lobby] {reason}");
}
