using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace Backtrack.Tests;

/// <summary>Two games joined over loopback play one co-op run, and Backtrack takes the friend along.</summary>
public sealed class CoopTests
{
    [Fact]
    public void Two_games_play_one_run_and_the_hosts_undo_and_turn_down_reach_the_friend()
    {
        int port = FreePort();
        using var host = new Game(null, "--name", "Hosty", "--id", "1");
        using var friend = new Game(null, "--name", "Clio", "--id", "2");
        host.Do($"host {port}");
        friend.Do($"join {port}");
        Until(friend, "[Lobby] The co-op run started at");
        // Each Backtrack has greeted the other, so the host's undo can be carried out in place.
        Until(host, "[Backtrack] Co-op: Clio runs Backtrack 0.6.0 (protocol 6)");
        Until(friend, "[Backtrack] Co-op: Hosty runs Backtrack 0.6.0 (protocol 6)");

        // The host's travel and both players' choices reach the other side.
        host.Do("next");
        Until(friend, "Entering Ancient");
        host.Do("choose 1");
        friend.Do("choose 1");
        Until(host, "Clio (2) took");
        host.Do("enter fight");
        Until(friend, "Entering Monster");
        host.Do("play 1 1");

        // A friend's ask that the host turns down comes back to the friend as a notice. (Asked
        // before the friend's own move, so the friend's button names the host's latest move.)
        Until(friend, "Undo", () => friend.Screen());
        friend.Do("press BacktrackUndoMove");
        Until(host, "Clio asks to undo");
        host.Do("press RequestTurnDown");
        Until(friend, "The host said no.", () => friend.Screen());

        friend.Do("play 1 1");
        Same(host, friend);
        foreach (var game in new[] { host, friend })
            Assert.True(File.Exists(Path.Combine(game.User, "profile1", "saves", "current_run_mp.save")));

        // The host's undo puts both games back at the start of the turn.
        host.Do("press BacktrackUndoTurn");
        Until(host, "[Backtrack] Clio followed #");
        Until(friend, "[Backtrack] Back at Turn 1");
        Assert.Contains("energy 3 draw 5 discard 0", Same(host, friend));
    }

    [Fact]
    public void The_hosts_rewind_to_a_checkpoint_takes_the_friend_along_without_leaving_the_session()
    {
        using var host = new Game(null, "--name", "Hosty", "--id", "1");
        using var friend = new Game(null, "--name", "Clio", "--id", "2");
        Join(host, friend);
        host.Do("next");
        Until(friend, ", floor 2");

        // In place, not "via lobby".
        Assert.Contains("RewindButton (Button) \"Rewind to Floor 1\"\n", PickFloor1(host));
        host.Do("press RewindButton");
        Until(host, "[Backtrack] Rewinding to Floor 1 (Ancient · done): done for everyone");
        Assert.Contains("[Backtrack] Clio followed #", host.Output);
        Until(friend, "[Backtrack] Followed the host back to Floor 1 (Ancient · done)");

        var state = State(host);
        Assert.Matches(@"act 1, floor 1, event \S+ \(done\)", state);
        Assert.Equal(state, State(friend));
        Assert.Contains("peer 2 Clio", host.Do("peers"));
        Assert.Contains("connected=True", friend.Do("peers"));

        // Each game lists itself first among a checkpoint's players: the window's rows show the
        // first on a line of its own and the others after it.
        foreach (var (game, me) in new[] { (host, 1), (friend, 2) })
        {
            var index = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(game.DataDir, "checkpoints"), "index.json", SearchOption.AllDirectories).Single()))!;
            var parties = index["checkpoints"]!.AsArray().Select(c => c!["players"]).OfType<JsonArray>().ToList();
            Assert.NotEmpty(parties);
            Assert.All(parties, party => Assert.Equal(me, (int)party[0]!["net_id"]!));
        }
    }

    [Fact]
    public void A_friends_ask_the_host_allows_is_undone_on_both_and_leaving_closes_the_hosts_prompt()
    {
        using var host = new Game(null, "--name", "Hosty", "--id", "1");
        using var friend = new Game(null, "--name", "Clio", "--id", "2");
        Join(host, friend);
        Assert.Matches("player 2 .* discard 1 ", FriendPlays(host, friend));
        FriendAsksToUndo(host, friend);
        host.Do("press RequestAllow");
        Until(host, "[Backtrack] Clio followed #");
        Until(friend, "[Backtrack] Back at Turn 1");
        Assert.Matches("player 2 .* block 0 energy 3 draw 5 discard 0 ", Same(host, friend));

        // A friend who leaves while the host's prompt waits takes the ask along.
        Until(friend, "BacktrackRedoMove", () => friend.Screen());
        friend.Do("press BacktrackRedoMove");
        Until(host, "Clio wants to redo ", () => host.Screen());
        friend.Dispose();
        Until(host, "[Backtrack] Co-op: Clio left");
        Assert.DoesNotContain("BacktrackRequestPrompt", host.Do("wait 2", "tree"));
    }

    [Fact]
    public void A_friend_without_Backtrack_never_greets_so_the_hosts_rewind_goes_through_the_lobby()
    {
        using var host = new Game(null, "--name", "Hosty", "--id", "1");
        var noMods = Directory.CreateDirectory(Path.Combine(host.User, "no-mods")).FullName;
        using var friend = new Game(null, "--name", "Clio", "--id", "2", "--mods", noMods);
        int port = Join(host, friend, greet: false);
        var greeted = DateTime.UtcNow;
        host.Do("next");
        Until(friend, ", floor 2");
        // Past the hello's 10 s, the silent friend counts as having no Backtrack.
        var left = TimeSpan.FromSeconds(11) - (DateTime.UtcNow - greeted);
        if (left > TimeSpan.Zero) Thread.Sleep(left);
        var screen = PickFloor1(host);
        Assert.DoesNotContain("Clio runs Backtrack", host.Output);
        Assert.Contains("RewindButton (Button) \"Rewind to Floor 1 via lobby\"\n", screen);
        host.Do("press RewindButton");
        Until(host, "[Lobby] Hosting the co-op run started at");
        Assert.Contains("through the lobby: Clio doesn't have Backtrack 0.3 or later", host.Output);

        // The friend's game is just left by its host, and joins the reopened lobby again.
        Until(friend, "The host left");
        friend.Do($"join {port}");
        Until(host, "is loaded (Host 1)");
        Until(friend, "act 1, floor 1, event", () => State(friend));
        Assert.Matches(@"act 1, floor 1, event \S+ \(done\)", State(host));
        Assert.Equal(State(host), State(friend));
    }

    [Fact]
    public void Friends_who_may_never_undo_get_nothing_to_ask_with()
    {
        using var host = new Game(Game.UserWithSettings("{\"friends_can_undo\": \" Never \"}"), "--name", "Hosty", "--id", "1");
        using var friend = new Game(null, "--name", "Clio", "--id", "2");
        Join(host, friend);
        Assert.Contains("\"friends_can_undo\": \"never\"", File.ReadAllText(Path.Combine(host.DataDir, "config.json")));
        FriendPlays(host, friend);
        // The host could undo the friend's move, but its mirrored state tells the friend it may not ask.
        Until(host, "BacktrackUndoMove (", () => host.Screen());
        friend.Do("wait 60", "key Z ctrl", "wait 30");
        Assert.DoesNotContain("BacktrackUndoMove (", friend.Screen());
        Assert.DoesNotContain("Clio asks to undo", host.Output);
    }

    [Fact]
    public void Always_allow_carries_the_ask_out_and_the_friends_next_ask_needs_no_prompt()
    {
        using var host = new Game(null, "--name", "Hosty", "--id", "1");
        using var friend = new Game(null, "--name", "Clio", "--id", "2");
        Join(host, friend);
        FriendPlays(host, friend);
        FriendAsksToUndo(host, friend);
        host.Do("press RequestAlwaysAllow");
        Until(host, "[Backtrack] Clio followed #1");
        Assert.Contains("\"friends_can_undo\": \"always\"", File.ReadAllText(Path.Combine(host.DataDir, "config.json")));

        // The next ask is carried out at once; the host is only told.
        Until(friend, "BacktrackRedoMove (", () => friend.Screen());
        friend.Do("press BacktrackRedoMove");
        Until(friend, "The host will redo ", () => friend.Screen());
        Until(host, "Clio asked to redo ", () => host.Screen());
        Until(host, "[Backtrack] Clio followed #2");
        Assert.Matches("player 2 .* discard 1 ", Same(host, friend));
    }

    /// <summary>Hosts a co-op run, joins it, waits for both Backtracks' greetings and takes both past the Ancient.</summary>
    static int Join(Game host, Game friend, bool greet = true)
    {
        int port = FreePort();
        host.Do($"host {port}");
        friend.Do($"join {port}");
        Until(friend, "[Lobby] The co-op run started at");
        if (greet) Until(host, "[Backtrack] Co-op: Clio runs Backtrack");
        if (greet) Until(friend, "[Backtrack] Co-op: Hosty runs Backtrack");
        host.Do("next");
        Until(friend, "Entering Ancient");
        host.Do("choose 1");
        friend.Do("choose 1");
        Until(host, "Clio (2) took");
        return port;
    }

    /// <summary>
    /// The host enters a fight and only the friend plays a card; returns the fight once both show it.
    /// </summary>
    static string FriendPlays(Game host, Game friend)
    {
        host.Do("enter fight");
        Until(friend, "Entering Monster");
        friend.Do("play 1 1");
        return Same(host, friend);
    }

    /// <summary>
    /// The friend asks to undo its move: its undo button shows once the host's mirrored state has
    /// that move; waits until the host's prompt asks.
    /// </summary>
    static void FriendAsksToUndo(Game host, Game friend)
    {
        Until(friend, "BacktrackUndoMove (", () => friend.Screen());
        friend.Do("press BacktrackUndoMove");
        Until(host, "Clio wants to undo ", () => host.Screen());
    }

    /// <summary>Opens the host's window on the checkpoint after the Ancient, and returns the screen.</summary>
    static string PickFloor1(Game host)
    {
        host.Do("pause", "press BacktrackButton", "wait 20");
        var lines = host.Screen().Split('\n');
        int at = Array.FindIndex(lines, l => l.Contains("\"Ancient · done\""));
        host.Do("press " + lines.Take(at).Last(l => l.Contains("(PanelContainer)")).Trim().Split(' ')[0]);
        return host.Screen();
    }

    static string State(Game game) => game.Do("state").Split('\n').Single(l => l.StartsWith("Run "));

    /// <summary>The fight as both games show it, once the other side's moves have arrived.</summary>
    static string Same(Game a, Game b)
    {
        string Fight(Game game) => string.Join("\n", game.Do("fight").Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("fight:")).TakeLast(3));
        var until = DateTime.UtcNow.AddSeconds(20);
        string left, right;
        while ((left = Fight(a)) != (right = Fight(b)) && DateTime.UtcNow < until) Thread.Sleep(200);
        Assert.Equal(left, right);
        return left;
    }

    /// <summary>Waits until the game has said <paramref name="text"/> (or shows it, when a look is given).</summary>
    static void Until(Game game, string text, Func<string>? look = null)
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!(look?.Invoke() ?? game.Output).Contains(text))
        {
            if (DateTime.UtcNow > until) Assert.Fail($"Never saw \"{text}\":\n{game.Output}");
            Thread.Sleep(100);
        }
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
