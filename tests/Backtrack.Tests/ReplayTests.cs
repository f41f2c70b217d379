using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Backtrack.Tests;

/// <summary>Recording every fight, watching it again from the Replays tab, and playing on from a turn of it.</summary>
public sealed class ReplayTests
{
    // A seed whose floor past the Ancient offers a fight (Slimes): a Strike and the end of turn 1,
    // a Strike on turn 2, then the fight is won.
    static readonly string[] WinATwoTurnFight =
        ["new 63F6DA0D6344E53", "next", "choose 1", "enter fight", "play 1 1", "end", "wait 30", "play 1 1", "win", "wait 30"];

    static string RunDir(Game game) => Directory.GetDirectories(Path.Combine(game.DataDir, "replays", "profile1")).Single();

    static JsonElement Fights(Game game) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(RunDir(game), "fights.json"))).RootElement.GetProperty("fights");

    /// <summary>Wins the fight, quits to the menu and watches it from the Backtrack window's Replays tab.</summary>
    static Game Watching()
    {
        var game = new Game();
        try
        {
            game.Do(WinATwoTurnFight);
            var screen = game.Do("savequit", "wait 10", "press BacktrackButton", "wait 10", "press ReplaysTab", "wait 10", "tree");
            Assert.Contains("RewindButton (Button) \"Watch Floor 2\"", screen);
            Assert.Contains("[Backtrack] Watching the fight on floor 2", game.Do("press RewindButton"));
            return game;
        }
        catch { game.Dispose(); throw; }
    }

    static string Bar(Game game) => game.Do("tree /root/BacktrackReplayControls");

    [Fact]
    public void A_won_fight_is_recorded_with_its_floor_encounter_and_result()
    {
        using var game = new Game();
        var said = game.Do(WinATwoTurnFight);
        Assert.Contains("[Backtrack] Recorded the fight on floor 2 (Slimes, Won in 2 turns, 5 events) as ", said);

        var startTime = said.Split("[INFO] Run ")[1].Split(' ')[0];
        Assert.Equal(startTime, Path.GetFileName(RunDir(game)));
        var fight = Fights(game).EnumerateArray().Single();
        Assert.Equal(2, fight.GetProperty("floor").GetInt32());
        Assert.Equal("ENCOUNTER.SLIMES", fight.GetProperty("encounter_id").GetString());
        Assert.True(fight.GetProperty("won").GetBoolean());
        Assert.Equal(2, fight.GetProperty("turns").GetInt32());
        var file = File.ReadAllBytes(Path.Combine(RunDir(game), "000.mcr.gz"));
        Assert.Equal("000.mcr.gz", fight.GetProperty("file").GetString());
        Assert.True(file.Length > 20 && file[0] == 0x1f && file[1] == 0x8b); // gzip
    }

    [Fact]
    public void Watching_plays_the_fight_to_its_end_leaves_the_saves_alone_and_Esc_returns_to_the_replays()
    {
        using var game = Watching();
        var progress = Path.Combine(game.User, "profile1", "saves", "progress.save");
        var before = File.ReadAllBytes(progress);
        Assert.Contains("Floor 2 · Slimes", game.Until("Turn 1 of 2", 10, () => Bar(game)));

        game.Until("[Backtrack] Replay ended: Victory. Slimes fell in 2 turns.");
        Assert.Contains("\"Victory\"", Bar(game));
        // The replayed win counted in a throwaway progress, never in the file; nor was it recorded again.
        Assert.Equal(before, File.ReadAllBytes(progress));
        Assert.Equal(1, Fights(game).GetArrayLength());

        Assert.Contains("[Backtrack] Leaving the replay", game.Do("key Escape"));
        game.Until("Modal opened: BacktrackScreen", 10);
        var screen = game.Screen();
        Assert.DoesNotContain("BacktrackReplayControls", screen);
        Assert.Contains("ReplaysTab (Button) \"Replays\" [on]", screen);
        Assert.Contains("\"Watch Floor 2\"", screen);
    }

    [Fact]
    public void Restart_and_previous_turn_can_be_pressed_while_playing_and_after_the_end()
    {
        using var game = Watching();
        var bar = game.Until("Turn 1 of 2", 10, () => Bar(game));
        Assert.Contains("ReplayRestart (Button) \"Restart\"\n", bar.ReplaceLineEndings("\n"));
        Assert.Contains("ReplayPrevious (Button) \"« Turn\"\n", bar.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("can't be pressed", game.Do("press ReplayRestart"));

        game.Until("[Backtrack] Replay ended: Victory");
        // « Turn after the end plays the last turn again, to the same end.
        Assert.DoesNotContain("can't be pressed", game.Do("press ReplayPrevious"));
        Assert.Contains("Turn 2 of 2", game.Until("[Backtrack] Replay ended: Victory") + Bar(game));
    }

    [Fact]
    public void A_fight_of_other_game_content_cant_be_watched_and_without_its_checkpoints_there_is_no_playing_on()
    {
        using var game = new Game();
        game.Do(WinATwoTurnFight);
        game.Do("savequit", "wait 10");
        var index = Path.Combine(RunDir(game), "fights.json");
        var recorded = File.ReadAllText(index);
        File.WriteAllText(index, Regex.Replace(recorded, "\"model_id_hash\": \\d+", "\"model_id_hash\": 1").Replace("v0.1.0-standin", "v0.0.1"));
        var screen = game.Do("press BacktrackButton", "wait 10", "press ReplaysTab", "wait 10", "tree");
        Assert.Contains("This fight was recorded on game version v0.0.1, so it can't be played on v0.1.0-standin.", screen);
        Assert.Contains("RewindButton (Button) \"Watch Floor 2\" [disabled]", screen);

        // Playable again, but the run's checkpoints are gone: the fight is watched, with no way back into it.
        File.WriteAllText(index, recorded);
        Directory.Delete(Path.Combine(game.DataDir, "checkpoints", "profile1"), true);
        game.Do("press CancelButton", "wait 10", "press BacktrackButton", "wait 10", "press ReplaysTab", "wait 10", "press RewindButton");
        game.Until("[Backtrack] Replay ended: Victory");
        var bar = Bar(game);
        Assert.Contains("ReplayPlayOn (Button) \"Play from here\" [disabled]", bar);
        Assert.DoesNotContain("ReplayEndPlayOn", bar);
    }

    [Fact]
    public void Play_from_a_turn_takes_the_real_run_back_into_the_fight_at_that_turn()
    {
        using var game = Watching();
        game.Until("[Backtrack] Replay ended: Victory");
        game.Do("press ReplayEndPlayOn");
        Assert.Contains("ReplayConfirmPlayOn (Button) \"Play from Turn 2\"", Bar(game));

        Assert.Contains("[Backtrack] Playing on from Turn 2 of the fight on floor 2", game.Do("press ReplayConfirmPlayOn"));
        var said = game.Until("[Backtrack] Back at Turn 2");
        Assert.Contains("1 player(s), Singleplayer)", said);
        // At the fight's start checkpoint (99 gold, before the win), on turn 2 as it was recorded.
        Assert.Contains("floor 2, fight ENCOUNTER.SLIMES. Player: HP 60/70, gold 99", game.Do("state"));
        Assert.Contains("fight: turn 2 Player player 1 hp 60/70", game.Do("fight"));
        Assert.DoesNotContain("BacktrackReplayControls", game.Screen());
    }
}
