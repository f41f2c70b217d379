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
        var user = Directory.CreateTempSubdirectory("backtrack-user-").FullName;
        var file = Path.Combine(user, "mods", "Backtrack", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");
        using var game = new Game(user);
        Assert.Contains("[Backtrack] Could not read", game.Do("state"));
        Assert.Equal("{ not json", File.ReadAllText(file));
    }
}
