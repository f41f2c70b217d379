using System.Text.Json;
using Xunit;

namespace Backtrack.Tests;

/// <summary>Start-up, the settings file, the main profile, and a checkpoint on every save.</summary>
public sealed class StartTests
{
    [Fact]
    public void Loads_writes_its_settings_and_keeps_a_checkpoint_of_each_save()
    {
        using var game = new Game();
        var said = game.Do("new", "next", "choose 1", "next");
        Assert.Contains("[Backtrack] Initialized version 0.6.0. Checkpoints live in " + game.DataDir, said);
        Assert.Contains("[Backtrack] Using your main save profile", said);

        var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(game.DataDir, "config.json"))).RootElement;
        Assert.Equal("ask", config.GetProperty("friends_can_undo").GetString());

        var runDir = Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", "profile1")).Single();
        var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(runDir, "index.json"))).RootElement;
        var checkpoints = index.GetProperty("checkpoints").EnumerateArray().ToList();
        // A checkpoint for each save: the run's start, the room entered, the choice, the next room;
        // each hangs on the one before.
        Assert.True(checkpoints.Count >= 3);
        Assert.Equal(checkpoints[^1].GetProperty("seq").GetInt32(), index.GetProperty("head").GetInt32());
        Assert.Equal(checkpoints[^2].GetProperty("seq").GetInt32(), checkpoints[^1].GetProperty("parent").GetInt32());
        Assert.True(File.Exists(Path.Combine(runDir, checkpoints[^1].GetProperty("file").GetString()!)));
    }

    [Fact]
    public void A_settings_file_it_cannot_read_is_left_alone_and_the_defaults_are_used()
    {
        using var game = new Game(Game.UserWithSettings("{ not json"));
        var file = Path.Combine(game.DataDir, "config.json");
        Assert.Contains("[Backtrack] Could not read", game.Do("state"));
        Assert.Equal("{ not json", File.ReadAllText(file));
    }

    [Fact]
    public void The_settings_are_mended_at_start_and_rule_the_profile_and_the_checkpoints()
    {
        var user = Game.UserWithSettings("""{ "use_main_profile": false, "runs_to_keep": 0, "max_checkpoints_per_run": 3, "rewind_vhs_look": 2.5, "friends_can_undo": "sometimes" }""");
        using var game = new Game(user);
        var file = Path.Combine(game.DataDir, "config.json");
        Assert.Contains("[Backtrack] use_main_profile is off: saves stay in the modded profile.", game.Do("new", "next"));
        Assert.True(File.Exists(Path.Combine(user, "modded", "profile1", "saves", "current_run.save")));
        var config = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal((1, 20, 1.0, "ask"), (config.GetProperty("runs_to_keep").GetInt32(), config.GetProperty("max_checkpoints_per_run").GetInt32(),
            config.GetProperty("rewind_vhs_look").GetDouble(), config.GetProperty("friends_can_undo").GetString()));

        var run = Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", "modded", "profile1")).Single();
        JsonElement Index() => JsonDocument.Parse(File.ReadAllText(Path.Combine(run, "index.json"))).RootElement;
        static int Seq(JsonElement c) => c.GetProperty("seq").GetInt32();
        // Save and Quit saves the run again, changed only in its times and reload count: no new checkpoint.
        Assert.Contains("Saved the run", game.Do("savequit", "continue", "savequit", "continue"));
        Assert.Equal(2, Index().GetProperty("checkpoints").GetArrayLength());

        // Many saves: at most 20 checkpoints (the 3 asked for is too few); the oldest go, never the
        // head, and the rest still make one chain, each hanging on the one before.
        game.Do(Enumerable.Repeat(new[] { "next", "win", "rest", "choose 1" }, 12).SelectMany(c => c).ToArray());
        var index = Index();
        var cps = index.GetProperty("checkpoints").EnumerateArray().ToList();
        Assert.Equal(20, cps.Count);
        Assert.True(Seq(cps[0]) > 0);
        Assert.Equal(Seq(cps[^1]), index.GetProperty("head").GetInt32());
        Assert.True(File.Exists(Path.Combine(run, cps[^1].GetProperty("file").GetString()!)));
        Assert.All(cps.Skip(1).Zip(cps), p => Assert.Equal(Seq(p.Second), p.First.GetProperty("parent").GetInt32()));

        // With one run kept, a new run drops the checkpoints of the one just lost.
        Assert.Contains("[Backtrack] Dropped checkpoints of old finished run " + Path.GetFileName(run), game.Do("die", "menu", "wait 70", "new"));
        Assert.False(Directory.Exists(run));
    }
}
