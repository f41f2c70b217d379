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

        host.Do("pause", "press BacktrackButton", "wait 20");
        var lines = host.Screen().Split('\n');
        int at = Array.FindIndex(lines, l => l.Contains("\"Ancient · done\""));
        host.Do("press " + lines.Take(at).Last(l => l.Contains("(PanelContainer)")).Trim().Split(' ')[0]);
        // In place, not "via lobby".
        Assert.Contains("RewindButton (Button) \"Rewind to Floor 1\"\n", host.Screen());
        host.Do("press RewindButton");
        Until(host, "[Backtrack] Rewinding to Floor 1 (Ancient · done): done for everyone");
        Assert.Contains("[Backtrack] Clio followed #", host.Output);
        Until(friend, "[Backtrack] Followed the host back to Floor 1 (Ancient · done)");

        string State(Game game) => game.Do("state").Split('\n').Single(l => l.StartsWith("Run "));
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
        host.Do("enter fight");
        Until(friend, "Entering Monster");
        // Only the friend plays, so its undo button shows once the host's mirrored state has that move.
        friend.Do("play 1 1");
        Assert.Matches("player 2 .* discard 1 ", Same(host, friend));
        Until(friend, "BacktrackUndoMove", () => friend.Screen());
        friend.Do("press BacktrackUndoMove");
        Until(host, "Clio wants to undo ", () => host.Screen());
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

    /// <summary>Hosts a co-op run, joins it, waits for both Backtracks' greetings and takes both past the Ancient.</summary>
    static void Join(Game host, Game friend)
    {
        int port = FreePort();
        host.Do($"host {port}");
        friend.Do($"join {port}");
        Until(host, "[Backtrack] Co-op: Clio runs Backtrack");
        Until(friend, "[Backtrack] Co-op: Hosty runs Backtrack");
        host.Do("next");
        Until(friend, "Entering Ancient");
        host.Do("choose 1");
        friend.Do("choose 1");
        Until(host, "Clio (2) took");
    }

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
