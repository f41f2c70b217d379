// Stands in for the game's net services (MegaCrit.Sts2.Core.Multiplayer): single-player, and host and client joined over TCP on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using Godot;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Transport;
using MegaCrit.Sts2.Core.Platform;

namespace MegaCrit.Sts2.Core.Multiplayer;

/// <summary>The service of a run with nobody else: nothing is ever sent or received.</summary>
public class NetSingleplayerGameService : INetGameService
{
    public NetGameType Type => NetGameType.Singleplayer;
    public ulong NetId { get; } = PlatformUtil.GetLocalPlayerId(PlatformType.None);
    public bool IsConnected => false;
    public bool IsGameLoading { get; set; }
    public PlatformType Platform => PlatformType.None;
    public void Update() { }
    public void SetBufferMessages(bool buffer) { }
    public void Disconnect(NetError reason, bool now = false) { }
    public void SendMessage<T>(T message) where T : INetMessage { }
    public void SendMessage<T>(T message, ulong peerId) where T : INetMessage { }
    public void RegisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new() { }
    public void UnregisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new() { }
}

// The net service's own messages: joining, being welcomed or refused, and hearing of others.
internal struct JoinMessage : INetMessage
{
    public ulong netId; public string name;
    public bool ShouldBroadcast => false; public NetTransferMode Mode => NetTransferMode.ReliableOrdered;
    public LogLevel LogLevel => LogLevel.Info; public bool ShouldBuffer => false;
    public void Serialize(PacketWriter w) { w.WriteULong(netId); w.WriteString(name ?? ""); }
    public void Deserialize(PacketReader r) { netId = r.ReadULong(); name = r.ReadString(); }
}

/// <summary>Host → client: accepted (refusal empty) or not; and, later, others joining or leaving.</summary>
internal struct PeerMessage : INetMessage
{
    public byte what; public ulong netId; public string name; public string refusal;
    public const byte Welcome = 0, Joined = 1, Left = 2, Refused = 3;
    public bool ShouldBroadcast => false; public NetTransferMode Mode => NetTransferMode.ReliableOrdered;
    public LogLevel LogLevel => LogLevel.Info; public bool ShouldBuffer => false;
    public void Serialize(PacketWriter w) { w.WriteByte(what, 2); w.WriteULong(netId); w.WriteString(name ?? ""); w.WriteString(refusal ?? ""); }
    public void Deserialize(PacketReader r) { what = r.ReadByte(2); netId = r.ReadULong(); name = r.ReadString(); refusal = r.ReadString(); }
}

/// <summary>
/// What host and client share: length-prefixed frames on non-blocking sockets, read and handed to the
/// handlers registered for their type on each <see cref="Update"/>, on the game's thread.
/// A frame is: type name, sender id, target id (0 = everyone), then the message's own fields.
/// </summary>
public abstract class NetSocketService : INetGameService
{
    protected sealed class Link
    {
        public Socket Socket = null!;
        public ulong PeerId;
        public string Name = "";
        public readonly List<byte> Inbox = new();
        public readonly Queue<byte[]> Outbox = new();
        public int OutOffset;
        public bool Closed;
    }

    private readonly Dictionary<string, List<Action<PacketReader, ulong>>> _handlers = new();
    private readonly Dictionary<Delegate, Action<PacketReader, ulong>> _wrapped = new();
    private readonly List<byte[]> _held = new();
    private bool _buffering;
    private Node? _pump;

    public abstract NetGameType Type { get; }
    public ulong NetId { get; protected set; }
    public string Name { get; protected set; }
    public abstract bool IsConnected { get; }
    public bool IsGameLoading { get; set; }
    public PlatformType Platform => PlatformType.None;

    /// <summary>Takes the local player's id unless given another one (two players in one process, as in tests).</summary>
    protected NetSocketService(ulong? netId)
    {
        NetId = netId ?? PlatformUtil.GetLocalPlayerId(PlatformType.None);
        Name = PlatformUtil.GetPlayerNameRaw(PlatformType.None, NetId);
        NetClientData.Remember(NetId, Name);
        StartPump();
    }

    public void RegisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new()
    {
        Action<PacketReader, ulong> call = (reader, sender) => handler(reader.Read<T>(), sender);
        _wrapped[handler] = call;
        if (!_handlers.TryGetValue(typeof(T).FullName!, out var list)) _handlers[typeof(T).FullName!] = list = new();
        list.Add(call);
    }

    public void UnregisterMessageHandler<T>(MessageHandler<T> handler) where T : INetMessage, new()
    {
        if (_wrapped.Remove(handler, out var call) && _handlers.TryGetValue(typeof(T).FullName!, out var list)) list.Remove(call);
    }

    public void SendMessage<T>(T message) where T : INetMessage => Send(message, 0);
    public void SendMessage<T>(T message, ulong peerId) where T : INetMessage => Send(message, peerId);

    private void Send<T>(T message, ulong target) where T : INetMessage
    {
        var writer = new PacketWriter();
        writer.WriteString(typeof(T).FullName!);
        writer.WriteULong(NetId);
        writer.WriteULong(target);
        writer.WriteBool(message.ShouldBroadcast);
        writer.WriteBool(message.ShouldBuffer);
        writer.Write(message);
        var frame = new byte[writer.BytePosition];
        Array.Copy(writer.Buffer, frame, frame.Length);
        // Every mode arrives reliably and in order over TCP; the message's own level decides whether its sending is shown.
        var line = $"[Net] {Type} {NetId} sends {typeof(T).Name} ({frame.Length} bytes) to {(target == 0 ? "everyone" : target)}";
        if (message.LogLevel >= LogLevel.Info) Log.Info(line); else Log.Debug(line);
        Route(frame, NetId, target, message.ShouldBroadcast);
    }

    /// <summary>Puts a frame on the links it goes to (the host picks among its clients; a client always sends to the host).</summary>
    protected abstract void Route(byte[] frame, ulong sender, ulong target, bool broadcast);

    public void SetBufferMessages(bool buffer)
    {
        _buffering = buffer;
        if (buffer) return;
        var held = _held.ToList();
        _held.Clear();
        foreach (var frame in held) Deliver(frame);
    }

    public abstract void Disconnect(NetError reason, bool now = false);

    /// <summary>Accepts, reads and writes what is waiting, and hands every whole frame to its handlers.</summary>
    public abstract void Update();

    protected static Link Wrap(Socket socket, ulong peerId = 0)
    {
        socket.Blocking = false;
        socket.NoDelay = true;
        return new Link { Socket = socket, PeerId = peerId };
    }

    /// <summary>Queues a frame with its length in front and writes what the socket takes now.</summary>
    protected static void Post(Link link, byte[] frame)
    {
        if (link.Closed) return;
        var framed = new byte[frame.Length + 4];
        BitConverter.GetBytes(frame.Length).CopyTo(framed, 0);
        frame.CopyTo(framed, 4);
        link.Outbox.Enqueue(framed);
        Flush(link);
    }

    protected static void Flush(Link link)
    {
        try
        {
            while (link.Outbox.Count > 0 && !link.Closed)
            {
                var head = link.Outbox.Peek();
                int sent = link.Socket.Send(head, link.OutOffset, head.Length - link.OutOffset, SocketFlags.None, out var error);
                if (error == SocketError.WouldBlock) return;
                if (error != SocketError.Success) { link.Closed = true; return; }
                link.OutOffset += sent;
                if (link.OutOffset < head.Length) return;
                link.Outbox.Dequeue();
                link.OutOffset = 0;
            }
        }
        catch (Exception) { link.Closed = true; }
    }

    /// <summary>Reads what has arrived; returns the whole frames, and marks the link closed when the other side went.</summary>
    protected static List<byte[]> Receive(Link link)
    {
        var frames = new List<byte[]>();
        var chunk = new byte[65536];
        try
        {
            while (!link.Closed)
            {
                int n = link.Socket.Receive(chunk, 0, chunk.Length, SocketFlags.None, out var error);
                if (error == SocketError.WouldBlock) break;
                if (error != SocketError.Success || n == 0) { link.Closed = true; break; }
                link.Inbox.AddRange(new ArraySegment<byte>(chunk, 0, n));
            }
        }
        catch (Exception) { link.Closed = true; }
        Flush(link);
        while (link.Inbox.Count >= 4)
        {
            int length = BitConverter.ToInt32(link.Inbox.GetRange(0, 4).ToArray());
            if (length < 0) { link.Closed = true; break; }
            if (link.Inbox.Count < 4 + length) break;
            frames.Add(link.Inbox.GetRange(4, length).ToArray());
            link.Inbox.RemoveRange(0, 4 + length);
        }
        return frames;
    }

    /// <summary>The sender, target and broadcast flag of a frame, read without its body.</summary>
    protected static (string type, ulong sender, ulong target, bool broadcast) Header(byte[] frame)
    {
        var reader = new PacketReader();
        reader.Reset(frame);
        return (reader.ReadString(), reader.ReadULong(), reader.ReadULong(), reader.ReadBool());
    }

    /// <summary>Hands a frame to the handlers of its type, or holds it while buffering asks for that.</summary>
    protected void Deliver(byte[] frame)
    {
        var reader = new PacketReader();
        reader.Reset(frame);
        string type = reader.ReadString();
        ulong sender = reader.ReadULong();
        reader.ReadULong();
        reader.ReadBool();
        bool bufferable = reader.ReadBool();
        if (_buffering && bufferable) { _held.Add(frame); return; }
        if (!_handlers.TryGetValue(type, out var list) || list.Count == 0)
        {
            Log.Debug($"[Net] No handler for {type}; dropped");
            return;
        }
        foreach (var handler in list.ToList())
        {
            // Every handler reads the body from its start.
            var own = new PacketReader();
            own.Reset(frame);
            own.ReadString(); own.ReadULong(); own.ReadULong(); own.ReadBool(); own.ReadBool();
            try { handler(own, sender); }
            catch (Exception e) { Log.Error($"[Net] A handler for {type} from {sender} failed: {e}"); }
        }
    }

    /// <summary>A frame the service itself reads (join, welcome, peers): its type, sender and body.</summary>
    protected static bool Is<T>(byte[] frame, out T message, out ulong sender) where T : INetMessage, new()
    {
        var reader = new PacketReader();
        reader.Reset(frame);
        message = default!;
        sender = 0;
        if (reader.ReadString() != typeof(T).FullName) return false;
        sender = reader.ReadULong();
        reader.ReadULong(); reader.ReadBool(); reader.ReadBool();
        message = reader.Read<T>();
        return true;
    }

    /// <summary>Services the connection every frame from the scene tree, whatever screen is up.</summary>
    private void StartPump()
    {
        if (Engine.GetMainLoop() is not SceneTree tree) return;
        _pump = new NetServicePump(this) { Name = $"NetServicePump{Type}" };
        tree.Root.CallDeferred(Node.MethodName.AddChild, _pump);
    }

    protected void StopPump()
    {
        if (_pump != null && GodotObject.IsInstanceValid(_pump)) _pump.QueueFree();
        _pump = null;
    }
}

/// <summary>Calls the service's Update every frame until the service is closed.</summary>
public partial class NetServicePump : Node
{
    private readonly NetSocketService? _net;
    public NetServicePump() { }
    public NetServicePump(NetSocketService net) => _net = net;
    public override void _Process(double delta)
    {
        try { _net?.Update(); }
        catch (Exception e) { Log.Error($"[Net] Servicing the connection failed: {e}"); }
    }
}

/// <summary>The host: listens on 127.0.0.1, knows its connected peers and passes broadcast messages on.</summary>
public class NetHostGameService : NetSocketService
{
    private readonly TcpListener _listener;
    private readonly List<Link> _links = new();
    private bool _open = true;

    public override NetGameType Type => NetGameType.Host;
    public override bool IsConnected => _open;
    public int Port { get; }

    /// <summary>Players who joined and are still here, oldest first.</summary>
    public IEnumerable<NetClientData> ConnectedPeers =>
        _links.Where(l => l.PeerId != 0 && !l.Closed).Select(l => new NetClientData { NetId = l.PeerId, Name = l.Name }).ToList();

    public event Action<NetClientData>? PeerConnected;
    public event Action<ulong, NetError>? PeerDisconnected;

    /// <summary>Decides whether a player may join (null = yes, else the reason it can't).</summary>
    public Func<ulong, string?>? Admit { get; set; }

    public NetHostGameService(int port, ulong? netId = null) : base(netId)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Log.Info($"[Net] Hosting on 127.0.0.1:{Port} as {Name} ({NetId})");
    }

    protected override void Route(byte[] frame, ulong sender, ulong target, bool broadcast)
    {
        foreach (var link in _links.Where(l => l.PeerId != 0 && l.PeerId != sender && (target == 0 || l.PeerId == target)).ToList())
            Post(link, frame);
    }

    public override void Update()
    {
        if (!_open) return;
        while (_listener.Pending()) _links.Add(Wrap(_listener.AcceptSocket()));
        foreach (var link in _links.ToList())
        {
            foreach (var frame in Receive(link))
            {
                if (link.PeerId == 0)
                {
                    if (Is<JoinMessage>(frame, out var join, out _)) Welcome(link, join);
                    continue;
                }
                // A client that leaves on purpose says so first.
                if (Is<PeerMessage>(frame, out var bye, out _) && bye.what == PeerMessage.Left) { link.Closed = true; Drop(link, NetError.Quit); break; }
                var (_, _, target, broadcast) = Header(frame);
                // A client's message for everyone, or for another client, is passed on by the host.
                if (target != NetId && (broadcast || target != 0)) Route(frame, link.PeerId, target, broadcast);
                if (target == 0 || target == NetId) Deliver(frame);
            }
            if (link.Closed && _links.Contains(link)) Drop(link, NetError.ConnectionLost);
        }
    }

    private void Welcome(Link link, JoinMessage join)
    {
        string? refusal = join.netId == 0 || join.netId == NetId || _links.Any(l => l.PeerId == join.netId)
            ? $"a player with id {join.netId} is already in this game"
            : Admit?.Invoke(join.netId);
        if (refusal != null)
        {
            Log.Warn($"[Net] Refused {join.name} ({join.netId}): {refusal}");
            PostControl(link, new PeerMessage { what = PeerMessage.Refused, refusal = refusal });
            Flush(link);
            link.Closed = true;
            _links.Remove(link);
            try { link.Socket.Close(); } catch (Exception) { }
            return;
        }
        link.PeerId = join.netId;
        link.Name = join.name;
        NetClientData.Remember(join.netId, join.name);
        PostControl(link, new PeerMessage { what = PeerMessage.Welcome, netId = NetId, name = Name });
        foreach (var other in _links.Where(l => l != link && l.PeerId != 0))
        {
            PostControl(link, new PeerMessage { what = PeerMessage.Joined, netId = other.PeerId, name = other.Name });
            PostControl(other, new PeerMessage { what = PeerMessage.Joined, netId = join.netId, name = join.name });
        }
        Log.Info($"[Net] {join.name} ({join.netId}) joined");
        PeerConnected?.Invoke(new NetClientData { NetId = join.netId, Name = join.name });
    }

    private void PostControl(Link link, PeerMessage message)
    {
        var writer = new PacketWriter();
        writer.WriteString(typeof(PeerMessage).FullName!);
        writer.WriteULong(NetId); writer.WriteULong(link.PeerId); writer.WriteBool(false); writer.WriteBool(false);
        writer.Write(message);
        Post(link, writer.Buffer[..writer.BytePosition]);
    }

    private void Drop(Link link, NetError why)
    {
        _links.Remove(link);
        try { link.Socket.Close(); } catch (Exception) { }
        if (link.PeerId == 0) return;
        Log.Info($"[Net] {link.Name} ({link.PeerId}) left: {why}");
        foreach (var other in _links.Where(l => l.PeerId != 0))
            PostControl(other, new PeerMessage { what = PeerMessage.Left, netId = link.PeerId, name = link.Name });
        PeerDisconnected?.Invoke(link.PeerId, why);
    }

    public override void Disconnect(NetError reason, bool now = false)
    {
        if (!_open) return;
        Log.Info($"[Net] Host stops: {reason}");
        foreach (var link in _links.ToList())
        {
            Flush(link);
            try { link.Socket.Shutdown(SocketShutdown.Both); link.Socket.Close(); } catch (Exception) { }
            if (link.PeerId != 0) PeerDisconnected?.Invoke(link.PeerId, reason);
        }
        _links.Clear();
        _listener.Stop();
        _open = false;
        StopPump();
    }
}

/// <summary>A client: joined to a host on 127.0.0.1; everything it sends goes to the host.</summary>
public class NetClientGameService : NetSocketService
{
    private readonly Link _host;
    private bool _welcomed, _gone;
    private readonly Dictionary<ulong, string> _peers = new();

    public override NetGameType Type => NetGameType.Client;
    public override bool IsConnected => _welcomed && !_gone;
    public ulong HostId { get; private set; }
    public string? Refusal { get; private set; }
    /// <summary>The other players as the host announced them (the host included).</summary>
    public IReadOnlyDictionary<ulong, string> Peers => _peers;

    public event Action<ulong, string>? PeerJoined;
    public event Action<ulong>? PeerLeft;
    public event Action<NetError>? Disconnected;

    /// <summary>Connects to the host at 127.0.0.1:<paramref name="port"/> and asks to join; welcome or refusal arrives through Update.</summary>
    public NetClientGameService(int port, ulong? netId = null) : base(netId)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // No host there: the pump that the base started goes with the service.
        try { socket.Connect(IPAddress.Loopback, port); }
        catch (SocketException) { StopPump(); throw; }
        _host = Wrap(socket);
        var join = new JoinMessage { netId = NetId, name = Name };
        var writer = new PacketWriter();
        writer.WriteString(typeof(JoinMessage).FullName!);
        writer.WriteULong(NetId); writer.WriteULong(0); writer.WriteBool(false); writer.WriteBool(false);
        writer.Write(join);
        Post(_host, writer.Buffer[..writer.BytePosition]);
        Log.Info($"[Net] Joining 127.0.0.1:{port} as {Name} ({NetId})");
    }

    protected override void Route(byte[] frame, ulong sender, ulong target, bool broadcast) => Post(_host, frame);

    public override void Update()
    {
        // A join that found no host never got its link.
        if (_gone || _host == null) return;
        foreach (var frame in Receive(_host))
        {
            if (Is<PeerMessage>(frame, out var peer, out _))
            {
                switch (peer.what)
                {
                    case PeerMessage.Welcome:
                        _welcomed = true;
                        HostId = peer.netId;
                        _peers[peer.netId] = peer.name;
                        NetClientData.Remember(peer.netId, peer.name);
                        Log.Info($"[Net] Joined {peer.name} ({peer.netId})");
                        break;
                    case PeerMessage.Joined:
                        _peers[peer.netId] = peer.name;
                        NetClientData.Remember(peer.netId, peer.name);
                        PeerJoined?.Invoke(peer.netId, peer.name);
                        break;
                    case PeerMessage.Left:
                        _peers.Remove(peer.netId);
                        PeerLeft?.Invoke(peer.netId);
                        break;
                    case PeerMessage.Refused:
                        Refusal = peer.refusal;
                        Log.Warn($"[Net] The host refused to let us in: {peer.refusal}");
                        Close(NetError.Kicked);
                        return;
                }
                continue;
            }
            Deliver(frame);
        }
        if (_host.Closed) Close(NetError.HostLeft);
    }

    private void Close(NetError why)
    {
        if (_gone) return;
        _gone = true;
        try { _host.Socket.Close(); } catch (Exception) { }
        StopPump();
        Log.Info($"[Net] Disconnected: {why}");
        Disconnected?.Invoke(why);
    }

    public override void Disconnect(NetError reason, bool now = false)
    {
        if (_gone) return;
        var writer = new PacketWriter();
        writer.WriteString(typeof(PeerMessage).FullName!);
        writer.WriteULong(NetId); writer.WriteULong(HostId); writer.WriteBool(false); writer.WriteBool(false);
        writer.Write(new PeerMessage { what = PeerMessage.Left, netId = NetId, name = Name });
        Post(_host, writer.Buffer[..writer.BytePosition]);
        Flush(_host);
        try { _host.Socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        Close(reason);
    }
}
