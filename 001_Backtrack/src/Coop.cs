using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Backtrack.Gui;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Game.Lobby;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

/// <summary>
/// Backtrack's side of a co-op run: tells host and friends which Backtrack each one runs, mirrors the
/// host's undo buttons to the friends, carries their asks to the host, and takes every friend along
/// when the host rewinds or undoes in place. Everything goes through <see cref="zzBacktrackMessage"/>
/// and <see cref="zzBacktrackTurnMessage"/> on the run's own net service.
/// </summary>
internal static class Coop
{
    /// <summary>What a <see cref="zzBacktrackMessage"/> is about; sent as its first eight bits.</summary>
    internal enum Kind : byte
    {
        // Anything unknown to an older Backtrack is dropped by its switch, so values are only ever added.
        None = 0,
        Hello = 1,       // "I run Backtrack <protocol>; answer me" (either way)
        Welcome = 2,     // the answer to a hello; same fields, but asks for no answer
        UndoState = 3,   // host → friend: ClientUndoState.Format() in text
        Ask = 4,         // friend → host: "kind\nseen" in text
        TurnDown = 5,    // host → friend: the reason in text
        LobbyNotice = 6, // host → friend: where in text, the lobby's port in rewindId
        Rewind = 7,      // host → friend: where in text; without a run it warns, with one it loads
        Undo = 8,        // host → friend: the landing's details in text; the recording follows as a turn message
        Arrived = 9,     // friend → host: done with rewindId, the landed fingerprint in text
        Failed = 10,     // friend → host: rewindId went wrong, the reason in text
    }

    /// <summary>
    /// The protocol a hello carries: the Backtrack release it came in, in tenths, so 6 is 0.6.
    /// Fights undo in place from 0.3 on; fights that an event started need 0.6, which picks the event's
    /// options again on the friend's side.
    /// </summary>
    internal const int Protocol = 6;
    private const int FightProtocol = 3;
    private const int EventFightProtocol = 6;

    /// <summary>
    /// How long a friend may take to answer the hello before it counts as having no Backtrack. Longer
    /// than FightKeeper's own wait, so that wait ends on "hasn't answered yet" rather than a verdict.
    /// </summary>
    private const double HelloSeconds = 10;

    /// <summary>How long the host waits for every friend to land, after its own landing.</summary>
    private const double FollowSeconds = 120;

    /// <summary>How long a friend waits for the host's lobby to come back after a lobby notice.</summary>
    private const double RejoinSeconds = 90;

    // The live service the handlers are on; replay proxies are never attached.
    private static INetGameService? _net;
    private static readonly HandlerPair Handlers = new();

    // Per friend (host) or for the host (friend): the protocol each answered with, and since when
    // each unanswered one has been waited on.
    private static readonly Dictionary<ulong, int> Versions = new();
    private static readonly Dictionary<ulong, DateTime> Waiting = new();
    // The host's friends as last seen, so joins and leaves are noticed between polls.
    private static readonly HashSet<ulong> Friends = new();
    // What each friend was last sent of the undo state, so it is sent only on change.
    private static readonly Dictionary<ulong, string> Shared = new();

    // The host's in-place actions waiting on friends, by rewind id.
    private static readonly Dictionary<int, Following> Follows = new();
    private static int _lastRewindId;

    // A friend's in-place action: the details that came ahead of the recording or run, and the
    // teardown started on the warning, which the load waits for.
    private static readonly Dictionary<int, string> UndoDetails = new();
    private static Task? _teardown;

    private static DateTime _askedAt;
    private static string _asked = "";
    private static (int Port, DateTime Until)? _rejoin;

    /// <summary>The host's undo buttons as last mirrored to this friend; null before any arrived.</summary>
    public static ClientUndoState? ClientUndo { get; private set; }

    /// <summary>From an ask until the host's answer: a turn-down, the undo arriving, or the ask timing out.</summary>
    public static bool AskingToUndo { get; private set; }

    /// <summary>A friend whose host runs a Backtrack that takes asks, and lets friends undo at all.</summary>
    public static bool CanAskToUndo =>
        _net is { Type: NetGameType.Client, IsConnected: true }
        && Versions.Values.Any(v => v >= FightProtocol)
        && ClientUndo is { Allowed: true };

    /// <summary>
    /// Hooks the run's net service whenever a run starts; ShareUndoState catches a service that comes
    /// later. Never throws: ModEntry calls it outside any try, and co-op is an extra.
    /// </summary>
    public static void Install()
    {
        try
        {
            RunManager.Instance.RunStarted += _ => Safely("attaching to the run's connection", Attach);
            Log.Info($"[Backtrack] Co-op protocol {Protocol} ready");
        }
        catch (Exception e)
        {
            Log.Warn("[Backtrack] Co-op undo and rewind are unavailable in this game version: " + e.Message);
        }
    }

#region Keeping up with the connection

    /// <summary>
    /// Called ten times a second on every machine. Keeps the handlers on the run's live service and,
    /// as host, notices friends joining and leaving and sends each friend the undo state when it
    /// changed.
    /// </summary>
    public static void ShareUndoState()
    {
        Attach();
        if (_net == null) return;
        if (!_net.IsConnected)
        {
            Detach("the connection ended");
            return;
        }
        if (_net is NetHostGameService host)
        {
            FollowFriends(host);
            if (Friends.Count == 0) return;
            var text = UndoRequests.CurrentState().Format();
            foreach (var friend in Friends.Where(f => Versions.ContainsKey(f)))
            {
                if (Shared.TryGetValue(friend, out var last) && last == text) continue;
                Shared[friend] = text;
                Send(new zzBacktrackMessage { kind = (byte)Kind.UndoState, text = text }, friend);
            }
        }
        // A friend's ask that got no answer at all stops dimming the buttons after the host's prompt
        // would have given up.
        else if (AskingToUndo && (DateTime.UtcNow - _askedAt).TotalSeconds > UndoRequests.AnswerSeconds + 10)
        {
            AskingToUndo = false;
            Notice.Show("The host didn't answer your ask to " + _asked + ".", 5);
        }
    }

    /// <summary>
    /// Puts the handlers on the run's service when it is a live host or client that isn't attached
    /// yet. Replay proxies are left alone: the live service under them stays attached.
    /// </summary>
    private static void Attach()
    {
        var net = RunManager.Instance.NetService;
        if (ReferenceEquals(net, _net) || net is not { Type: NetGameType.Host or NetGameType.Client, IsConnected: true }) return;
        if (_net != null) Detach("the run moved to another connection");

        _net = net;
        Handlers.Register(net);
        Log.Info($"[Backtrack] Co-op: attached as {net.Type} {net.NetId}");
        if (net is NetHostGameService host) FollowFriends(host);
        // A friend's hello goes to the host only; the host greets each friend as it sees them.
        else Hello(null);
    }

    private static void Detach(string why)
    {
        if (_net == null) return;
        Log.Info($"[Backtrack] Co-op: detached ({why})");
        Handlers.Unregister(_net);
        var wasClient = _net.Type == NetGameType.Client;
        _net = null;
        foreach (var friend in Friends) UndoRequests.Gone(friend);
        Friends.Clear();
        Versions.Clear();
        Waiting.Clear();
        Shared.Clear();
        UndoDetails.Clear();
        ClientUndo = null;
        AskingToUndo = false;
        // An action waiting on friends can't finish now, so it fails at once instead of timing out.
        foreach (var follow in Follows.Values) follow.Fail("the connection ended");
        Follows.Clear();
        // A friend told where the run is going rejoins the host's lobby when it comes back up.
        if (wasClient && _rejoin is { } rejoin && DateTime.UtcNow < rejoin.Until)
            _ = Guard("rejoining the host's lobby", () => Rejoin(rejoin.Port, rejoin.Until));
        _rejoin = null;
    }

    /// <summary>The host's friends now: greets the new ones, and lets go of those who left.</summary>
    private static void FollowFriends(NetHostGameService host)
    {
        var now = GameCompat.ConnectedPeers(host).Select(p => p.NetId).ToHashSet();
        foreach (var joined in now.Where(f => !Friends.Contains(f)).ToList())
        {
            Friends.Add(joined);
            Log.Info($"[Backtrack] Co-op: {Name(joined)} joined");
            Hello(joined);
        }
        foreach (var left in Friends.Where(f => !now.Contains(f)).ToList())
        {
            Friends.Remove(left);
            Versions.Remove(left);
            Waiting.Remove(left);
            Shared.Remove(left);
            Log.Info($"[Backtrack] Co-op: {Name(left)} left");
            // An ask on the host's prompt from a friend who left stands for nobody.
            UndoRequests.Gone(left);
            foreach (var follow in Follows.Values) follow.Leave(left);
        }
    }

    /// <summary>Greets a friend (or, from a friend, the host) and starts the wait for the answer.</summary>
    private static void Hello(ulong? to)
    {
        var message = new zzBacktrackMessage { kind = (byte)Kind.Hello, text = ModEntry.Version };
        if (to is { } friend)
        {
            Waiting.TryAdd(friend, DateTime.UtcNow);
            Send(message, friend);
        }
        else
        {
            Waiting.TryAdd(0, DateTime.UtcNow);
            Send(message, null);
        }
    }

#endregion

#region What host and friends can do

    /// <summary>
    /// Whether every friend has answered the hello, or has been waited on long enough to count as
    /// having no Backtrack. Outside co-op nobody is waited on.
    /// </summary>
    public static bool EveryoneAnswered()
    {
        if (_net is not NetHostGameService host) return _net == null || Versions.Count > 0 || Unanswered(0) == null;
        FollowFriends(host);
        return Friends.All(f => Versions.ContainsKey(f) || Unanswered(f) == null);
    }

    /// <summary>
    /// Whether the host's undo in this fight can be carried out on every friend: each runs a Backtrack
    /// new enough for it. <paramref name="why"/> is the reason as a clause, for a caller's sentence.
    /// </summary>
    public static bool CanUndoInPlace(out string why, bool eventFight)
        => EveryoneFollows(eventFight ? EventFightProtocol : FightProtocol, out why);

    /// <summary>
    /// Whether a checkpoint rewind can be carried out on every friend without leaving the session;
    /// otherwise it goes through the lobby, and <paramref name="reason"/> says why as a clause.
    /// </summary>
    public static bool CanRewindInPlace(out string reason)
    {
        if (_net is { Type: NetGameType.Client })
        {
            reason = "only the host can take the run back";
            return false;
        }
        if (_net == null && RunManager.Instance.NetService.Type is NetGameType.Host)
        {
            reason = "the co-op connection isn't ready yet";
            return false;
        }
        return EveryoneFollows(FightProtocol, out reason);
    }

    private static bool EveryoneFollows(int needed, out string why)
    {
        why = "";
        // Without a host connection there is nobody who has to follow.
        if (_net is not NetHostGameService host) return true;
        FollowFriends(host);
        foreach (var friend in Friends)
        {
            if (Versions.TryGetValue(friend, out var version))
            {
                if (version >= needed) continue;
                why = $"{Name(friend)} needs Backtrack {Release(needed)} or later";
                return false;
            }
            why = Unanswered(friend) is { } waited
                ? $"{Name(friend)}'s Backtrack hasn't answered yet ({waited:0}s)"
                : $"{Name(friend)} doesn't have Backtrack {Release(needed)} or later";
            return false;
        }
        return true;
    }

    /// <summary>How long a hello has gone unanswered, while it may still be answered; null once given up.</summary>
    private static double? Unanswered(ulong who)
    {
        if (!Waiting.TryGetValue(who, out var since)) return null;
        var waited = (DateTime.UtcNow - since).TotalSeconds;
        return waited < HelloSeconds ? waited : null;
    }

    private static string Release(int protocol) => $"0.{protocol}";

    private static string Name(ulong id)
    {
        var platform = _net?.Platform ?? RunManager.Instance.NetService.Platform;
        var name = CheckpointStore.PlayerName(platform, id);
        return name.Length > 0 ? name : $"player {id}";
    }

#endregion

#region Asking the host to undo

    /// <summary>
    /// A friend asks the host to undo <paramref name="kind"/> ("turn", "move" or "redo"), naming it by
    /// what the friend's buttons showed; <paramref name="doing"/> is the friend's own wording.
    /// </summary>
    public static void AskToUndo(string kind, string seen, string doing)
    {
        if (AskingToUndo || !CanAskToUndo) return;
        AskingToUndo = true;
        _askedAt = DateTime.UtcNow;
        _asked = doing;
        Log.Info($"[Backtrack] Asking the host to {doing}");
        Send(new zzBacktrackMessage { kind = (byte)Kind.Ask, text = kind + "\n" + seen }, null);
        Notice.Show(ClientUndo?.Ask == false ? "The host will " + doing + "…" : "Asked the host to " + doing + "…", 4);
    }

    /// <summary>Tells a friend the host won't carry out its ask, and why (a whole sentence).</summary>
    public static void TurnDown(INetGameService net, ulong friend, string why)
    {
        Log.Info($"[Backtrack] Turning down {Name(friend)}'s ask: {why}");
        try
        {
            net.SendMessage(new zzBacktrackMessage { kind = (byte)Kind.TurnDown, protocol = Protocol, text = why }, friend);
        }
        catch (Exception e)
        {
            // The friend has most likely just left; the ask ends with it.
            Log.Warn($"[Backtrack] Couldn't tell {Name(friend)} the ask was turned down: {e.Message}");
        }
    }

#endregion

#region Taking every friend along

    /// <summary>
    /// Tells every friend where the host is taking the run before the host leaves it and reopens the
    /// lobby, and which port to rejoin; a friend with Backtrack rejoins by itself.
    /// </summary>
    public static void SendLobbyNotice(NetHostGameService host, string where)
    {
        FollowFriends(host);
        foreach (var friend in Friends)
            Send(new zzBacktrackMessage { kind = (byte)Kind.LobbyNotice, rewindId = host.Port, text = where }, friend);
        Log.Info($"[Backtrack] Told {Friends.Count} friend(s) the run goes back to {where} through the lobby");
    }

    /// <summary>
    /// Rewinds the co-op run to a checkpoint on the host and every friend without leaving the session.
    /// The friends are warned and leave the run first; <paramref name="load"/> then puts the checkpoint
    /// in place (after any pending save) and hands back the run, which every side loads. Returns once
    /// every friend has it on screen; throws when anyone couldn't.
    /// </summary>
    public static async Task HostRewindInPlace(string where, Func<Task<SerializableRun>> load)
    {
        var net = _net as NetHostGameService ?? throw new InvalidOperationException("this game isn't hosting a co-op run");
        var game = NGame.Instance;
        var id = ++_lastRewindId;
        var follow = new Following(id, Friends);
        Follows[id] = follow;
        var pump = Pump(net);
        try
        {
            foreach (var friend in follow.Pending)
                Send(new zzBacktrackMessage { kind = (byte)Kind.Rewind, rewindId = id, text = where }, friend);

            await Rewinder.FadeOutAndStopAudio(game);
            RunManager.Instance.CleanUp();
            game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackRewinding" });

            var save = await load();
            foreach (var friend in follow.Pending)
                Send(new zzBacktrackMessage { kind = (byte)Kind.Rewind, rewindId = id, text = where, run = save }, friend);

            await LoadRun(net, save);
            await game.Transition.FadeIn();
            await follow.Wait(FollowSeconds);
        }
        finally
        {
            Follows.Remove(id);
            pump.QueueFree();
        }
    }

    /// <summary>
    /// Undoes to a point of the fight on the host and every friend without leaving the session. The
    /// friends get the landing's details and the cut recording, and every side tears the fight down,
    /// reloads the room and replays to the point. Returns once every friend has landed; the host's
    /// own banner and fade-in are left to the caller, which shows them after this returns.
    /// </summary>
    public static async Task HostUndoInPlace(CombatReplay replay, int ordinal, int turnNumber, string label,
        string? fingerprint, Action revive, Action arrived, string? where, IReadOnlyList<string>? eventChoices,
        bool noBanner, int? boundary, bool ahead)
    {
        var net = _net as NetHostGameService ?? throw new InvalidOperationException("this game isn't hosting a co-op run");
        var game = NGame.Instance;
        var runs = RunManager.Instance;
        var id = ++_lastRewindId;
        var follow = new Following(id, Friends) { Expected = fingerprint };
        Follows[id] = follow;
        var pump = Pump(net);
        try
        {
            // The details first and the recording after it: both travel in order on one connection,
            // so the friend has the details by the time the recording arrives.
            var details = Details.Format(label, where, eventChoices, noBanner, boundary, ahead);
            foreach (var friend in follow.Pending)
            {
                Send(new zzBacktrackMessage { kind = (byte)Kind.Undo, rewindId = id, text = details }, friend);
                net.SendMessage(new zzBacktrackTurnMessage
                {
                    rewindId = id, ordinal = ordinal, turnNumber = turnNumber, fingerprint = fingerprint ?? "", replay = replay,
                }, friend);
            }

            await LeaveFight(game, runs);
            revive();

            var save = replay.serializableRun;
            var state = RunState.FromSerializable(save);
            await runs.SetUpSavedMultiplayer(state, save, net);
            game.ReactionContainer.InitializeNetworking(net);
            using (await TurnRewinder.LoadAndReplay(state, replay, ordinal, label, net, eventChoices))
                arrived();

            // The host's own game goes on only once every friend stands at the same point.
            await follow.Wait(FollowSeconds);
        }
        finally
        {
            Follows.Remove(id);
            pump.QueueFree();
        }
    }

    /// <summary>Loads a co-op run's save with the live connection, the way the game's lobby starts one.</summary>
    private static async Task LoadRun(INetGameService net, SerializableRun save)
    {
        var game = NGame.Instance;
        var state = RunState.FromSerializable(save);
        await RunManager.Instance.SetUpSavedMultiplayer(state, save, net);
        game.ReactionContainer.InitializeNetworking(net);
        await game.LoadRun(state, save.PreFinishedRoom);
    }

    /// <summary>Keeps the connection serviced while no run is on screen to do it.</summary>
    private static NetPump Pump(INetGameService net)
    {
        var pump = new NetPump(net) { Name = "BacktrackNetPump" };
        ((SceneTree)Engine.GetMainLoop()).Root.CallDeferred(Node.MethodName.AddChild, pump);
        return pump;
    }

    /// <summary>An in-place action on the host, waiting for each friend to land or fail.</summary>
    private sealed class Following
    {
        private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly int _id;
        public readonly HashSet<ulong> Pending;
        public string? Expected;

        public Following(int id, IEnumerable<ulong> friends)
        {
            _id = id;
            Pending = friends.ToHashSet();
        }

        public void Landed(ulong friend, string fingerprint)
        {
            if (Expected != null && fingerprint.Length > 0 && fingerprint != Expected)
                Log.Warn($"[Backtrack] {Name(friend)} landed on a different state (fingerprint {fingerprint}, expected {Expected})");
            Log.Info($"[Backtrack] {Name(friend)} followed #{_id}");
            Leave(friend);
        }

        public void Leave(ulong friend)
        {
            if (Pending.Remove(friend) && Pending.Count == 0) _done.TrySetResult();
        }

        public void Fail(string why) => _done.TrySetException(new InvalidOperationException(why));

        public async Task Wait(double seconds)
        {
            if (Pending.Count == 0) return;
            var timeout = Task.Delay(TimeSpan.FromSeconds(seconds));
            if (await Task.WhenAny(_done.Task, timeout) == timeout)
                throw new TimeoutException($"{string.Join(" and ", Pending.Select(Name))} didn't get there within {seconds:0} seconds");
            await _done.Task;
        }
    }

    /// <summary>
    /// The parts of an undo that the turn message has no field for, one key=value per line. Event
    /// choices are joined with a unit separator, which no option key holds.
    /// </summary>
    private sealed record Details(string Label, string? Where, IReadOnlyList<string>? EventChoices, bool NoBanner, int? Boundary, bool Ahead)
    {
        public static string Format(string label, string? where, IReadOnlyList<string>? choices, bool noBanner, int? boundary, bool ahead)
        {
            var lines = new List<string> { "label=" + Flat(label), "banner=" + (noBanner ? 0 : 1), "ahead=" + (ahead ? 1 : 0) };
            if (where != null) lines.Add("where=" + Flat(where));
            if (choices != null) lines.Add("choices=" + string.Join('\u001f', choices.Select(Flat)));
            if (boundary != null) lines.Add("boundary=" + boundary);
            return string.Join('\n', lines);
        }

        public static Details Parse(string text)
        {
            var f = text.Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            return new Details(f.GetValueOrDefault("label", ""), f.GetValueOrDefault("where"),
                f.TryGetValue("choices", out var c) ? (c.Length == 0 ? new List<string>() : c.Split('\u001f').ToList()) : null,
                f.GetValueOrDefault("banner") == "0",
                f.TryGetValue("boundary", out var b) && int.TryParse(b, out var n) ? n : null,
                f.GetValueOrDefault("ahead") == "1");
        }

        // A line break would end the value early, so it travels as a space.
        private static string Flat(string s) => s.Replace('\n', ' ');
    }

#endregion

#region Receiving

    /// <summary>Hands each received message to its kind's handling; a failure is logged, never thrown into the connection.</summary>
    private static void Received(zzBacktrackMessage message, ulong sender)
    {
        var kind = (Kind)message.kind;
        Log.Debug($"[Backtrack] Co-op: {kind} #{message.rewindId} from {sender}");
        var host = _net is NetHostGameService;
        switch (kind)
        {
            case Kind.Hello:
            case Kind.Welcome:
                // A friend's id is its own; the host's answer is kept under 0, since a friend has one host.
                var who = host ? sender : 0;
                var known = Versions.TryGetValue(who, out var had) && had == message.protocol;
                Versions[who] = message.protocol;
                Waiting.Remove(who);
                // Hellos cross when both sides greet at once, so each answer may come twice.
                if (!known) Log.Info($"[Backtrack] Co-op: {Name(sender)} runs Backtrack {message.text} (protocol {message.protocol})");
                if (kind == Kind.Hello)
                    Send(new zzBacktrackMessage { kind = (byte)Kind.Welcome, text = ModEntry.Version }, host ? sender : null);
                // A friend who just answered is sent the undo state now rather than on the next change.
                if (host) Shared.Remove(sender);
                break;
            case Kind.UndoState when !host:
                ClientUndo = ClientUndoState.Parse(message.text);
                break;
            case Kind.Ask when host:
                var ask = message.text.Split('\n', 2);
                UndoRequests.Received(_net!, sender, Name(sender), ask[0], ask.Length > 1 ? ask[1] : "");
                break;
            case Kind.TurnDown when !host:
                AskingToUndo = false;
                Notice.Show(message.text, 6);
                break;
            case Kind.LobbyNotice when !host:
                _rejoin = (message.rewindId, DateTime.UtcNow.AddSeconds(RejoinSeconds));
                Notice.Show($"The host is taking the run back to {message.text}. Everyone returns to the menu and the lobby reopens there; " +
                            "you rejoin by yourself, or from Multiplayer → Join.", 10);
                break;
            case Kind.Rewind when !host && message.run == null:
                _teardown = Guard("leaving the run for the host's rewind", () => FollowRewindStart(message.text));
                break;
            case Kind.Rewind when !host:
                _ = Guard("following the host's rewind", () => FollowRewind(message.rewindId, message.text, message.run));
                break;
            case Kind.Undo when !host:
                UndoDetails[message.rewindId] = message.text;
                break;
            case Kind.Arrived when host:
                if (Follows.TryGetValue(message.rewindId, out var follow)) follow.Landed(sender, message.text);
                break;
            case Kind.Failed when host:
                Follows.GetValueOrDefault(message.rewindId)?.Fail($"{Name(sender)} couldn't follow: {message.text}");
                break;
            default:
                Log.Debug($"[Backtrack] Co-op: ignored {kind} from {sender}");
                break;
        }
    }

    private static void ReceivedTurn(zzBacktrackTurnMessage message, ulong sender)
    {
        if (_net is NetHostGameService) return;
        _ = Guard("following the host's undo", () => FollowUndo(message));
    }

    /// <summary>
    /// The same steps as a single-player undo's teardown, on host and friend alike, with the live
    /// connection kept in place.
    /// </summary>
    private static async Task LeaveFight(NGame game, RunManager runs)
    {
        await game.Transition.FadeOut(0.05f, "res://materials/transitions/fade_transition_mat.tres");
        TurnRewinder.StopAudio();
        runs.CleanUp(true);
        game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackRewinding" });
        await TurnRewinder.DrainOldFight();
        await Rewinder.PendingSave();
    }

    /// <summary>A friend leaves the run when the host starts a rewind, so the host's save is in place before anything reloads.</summary>
    private static async Task FollowRewindStart(string where)
    {
        Rewinder.Busy = true;
        Curtain.Show("The host takes everyone back to " + where + "…");
        var game = NGame.Instance;
        await Rewinder.FadeOutAndStopAudio(game);
        RunManager.Instance.CleanUp();
        game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackRewinding" });
        await Rewinder.PendingSave();
    }

    /// <summary>A friend loads the run the host rewound to, and tells the host when it is there.</summary>
    private static async Task FollowRewind(int id, string where, SerializableRun run)
    {
        var net = _net!;
        var pump = Pump(net);
        try
        {
            // The warning's teardown may still be fading out.
            if (_teardown is { } teardown) await teardown;
            Rewinder.Busy = true;
            await LoadRun(net, run);
            await NGame.Instance.Transition.FadeIn();
            Curtain.HideNow();
            Send(new zzBacktrackMessage { kind = (byte)Kind.Arrived, rewindId = id }, null);
            Log.Info($"[Backtrack] Followed the host back to {where}");
        }
        catch (Exception e)
        {
            Send(new zzBacktrackMessage { kind = (byte)Kind.Failed, rewindId = id, text = e.Message }, null);
            Curtain.HideNow();
            await Rewinder.RecoverToMainMenu($"Following the host back to {where} didn't work. Rejoin the host from Multiplayer → Join.\n\n{Rewinder.Sentence(e.Message)}");
            throw;
        }
        finally
        {
            _teardown = null;
            Rewinder.Busy = false;
            pump.QueueFree();
        }
    }

    /// <summary>
    /// A friend's side of the host's undo: the same teardown and replay as the host, with this side's
    /// connection, then the landing, checked against the fingerprint the host recorded.
    /// </summary>
    private static async Task FollowUndo(zzBacktrackTurnMessage message)
    {
        var net = _net!;
        var game = NGame.Instance;
        var runs = RunManager.Instance;
        var details = Details.Parse(UndoDetails.GetValueOrDefault(message.rewindId, ""));
        UndoDetails.Remove(message.rewindId);
        var started = DateTime.UtcNow;
        var curtain = "Back to " + (details.Label.Length > 0 ? details.Label : "the host's point") + "…";
        Log.Info($"[Backtrack] Following the host's undo to {details.Label} (player turn {message.ordinal}, {message.replay.events.Count} events)");

        AskingToUndo = false;
        Rewinder.Busy = true;
        TurnHistory.Suspended = true;
        if (details.Boundary is { } boundary)
            Curtain.Rewind(curtain, details.Ahead ? RewindTape.Ahead(boundary) : RewindTape.Reel(boundary), details.Ahead);
        else Curtain.Show(curtain);
        var pump = Pump(net);
        try
        {
            CombatManager.Instance.Pause();
            await LeaveFight(game, runs);

            var save = message.replay.serializableRun;
            var state = RunState.FromSerializable(save);
            await runs.SetUpSavedMultiplayer(state, save, net);
            game.ReactionContainer.InitializeNetworking(net);
            string landed;
            using (await TurnRewinder.LoadAndReplay(state, message.replay, message.ordinal, details.Label, net, details.EventChoices))
            {
                if (details.Boundary is { } b) RewindTape.Rewound(b);
                TurnHistory.Suspended = false;
                landed = TurnHistory.Fingerprint();
            }
            Send(new zzBacktrackMessage { kind = (byte)Kind.Arrived, rewindId = message.rewindId, text = landed ?? "" }, null);
            await TurnRewinder.Landed(details.Label, message.turnNumber,
                message.fingerprint.Length > 0 ? message.fingerprint : null, landed, started, banner: !details.NoBanner);
        }
        catch (Exception e)
        {
            Send(new zzBacktrackMessage { kind = (byte)Kind.Failed, rewindId = message.rewindId, text = e.Message }, null);
            Curtain.HideNow();
            await Rewinder.RecoverToMainMenu($"Following the host back to {details.Label} didn't work. Rejoin the host from Multiplayer → Join.\n\n{Rewinder.Sentence(e.Message)}");
            throw;
        }
        finally
        {
            TurnHistory.Suspended = false;
            Rewinder.Busy = false;
            pump.QueueFree();
        }
    }

    /// <summary>
    /// A friend told where the run was going: back to the menu once the host has left, then into the
    /// host's lobby as soon as it is up again, with nothing to answer there.
    /// </summary>
    private static async Task Rejoin(int port, DateTime until)
    {
        Curtain.HideNow();
        if (RunManager.Instance.IsInProgress) RunManager.Instance.CleanUp();
        if (NGame.Instance.MainMenu == null) await NGame.Instance.ReturnToMainMenu();
        var tree = (SceneTree)Engine.GetMainLoop();
        Exception? last = null;
        while (DateTime.UtcNow < until)
        {
            try
            {
                LoadRunLobby.Join(port, QuietLobbyListener.Create());
                Log.Info($"[Backtrack] Rejoining the host's lobby on port {port}");
                return;
            }
            catch (Exception e)
            {
                // The host is still loading the checkpoint; its lobby isn't listening yet.
                last = e;
            }
            var next = DateTime.UtcNow.AddSeconds(1);
            while (DateTime.UtcNow < next) await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        Notice.Show("The host's lobby didn't come back; rejoin from Multiplayer → Join." +
                    (last != null ? "\n" + Rewinder.Sentence(last.Message) : ""), 10);
    }

#endregion

#region Plumbing

    /// <summary>Sends a Backtrack message stamped with this side's protocol: to one friend, or with no friend given, to the host.</summary>
    private static void Send(zzBacktrackMessage message, ulong? to)
    {
        if (_net == null) return;
        message.protocol = Protocol;
        message.text ??= "";
        try
        {
            if (to is { } friend) _net.SendMessage(message, friend);
            else _net.SendMessage(message);
        }
        catch (Exception e)
        {
            // A friend can leave between the poll and the send; that is noticed on the next poll.
            Log.Warn($"[Backtrack] Co-op: couldn't send {(Kind)message.kind}: {e.Message}");
        }
    }

    private static void Safely(string what, Action action)
    {
        try { action(); }
        catch (Exception e) { Log.Error($"[Backtrack] Co-op: {what} failed: {e}"); }
    }

    /// <summary>Runs a received action to its end; its failure is logged here, as nothing awaits it.</summary>
    private static async Task Guard(string what, Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) { Log.Error($"[Backtrack] Co-op: {what} failed: {e}"); }
    }

    /// <summary>The two handlers, kept as one delegate each so they can be taken off the same service again.</summary>
    private sealed class HandlerPair
    {
        private readonly MessageHandler<zzBacktrackMessage> _message = (m, s) => Safely("a Backtrack message", () => Received(m, s));
        private readonly MessageHandler<zzBacktrackTurnMessage> _turn = (m, s) => Safely("a Backtrack turn", () => ReceivedTurn(m, s));

        public void Register(INetGameService net)
        {
            net.RegisterMessageHandler(_message);
            net.RegisterMessageHandler(_turn);
        }

        public void Unregister(INetGameService net)
        {
            net.UnregisterMessageHandler(_message);
            net.UnregisterMessageHandler(_turn);
        }
    }

#endregion
}
