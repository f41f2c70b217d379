using System.Text.Json.Nodes;
using Xunit;

namespace Backtrack.Tests;

/// <summary>Undo and redo in a fight, the fight kept across a quit, and a restart with new draws.</summary>
public sealed class FightTests
{
    // A fixed seed: its first hand (Defend, Defend, Strike, Bash, Defend) gives two cheap moves.
    static readonly string[] IntoFight = { "new 10", "next", "choose 1", "enter fight" };

    [Fact]
    public void Undo_turn_puts_the_fight_back_at_the_start_of_the_turn()
    {
        using var game = new Game();
        var start = Player(game.Do(IntoFight));
        game.Do("play 1", "end", "wait 20");
        Assert.Contains("\"Undo Turn 1\"", game.Screen());

        var said = game.Do("press BacktrackUndoTurn") + Until(game, "[Backtrack] Back at Turn 1 in");
        Assert.Contains("[Backtrack] Going back to Turn 1", said);
        Assert.Equal(start, Player(game.Do("fight")));
        // No rendering device here: the screen isn't recorded, and the undo runs behind a plain curtain.
        Assert.Contains("[Backtrack] No rewind on undo with this renderer", game.Output);
    }

    [Fact]
    public void Ctrl_Z_takes_back_a_move_and_Ctrl_Y_or_Ctrl_Shift_Z_plays_it_again()
    {
        using var game = new Game();
        game.Do(IntoFight);
        // Nothing played yet: nothing to take back, and no undo button.
        Assert.DoesNotContain("[Backtrack]", game.Do("wait 20", "key Z ctrl", "wait 20"));
        Assert.DoesNotContain("BacktrackUndo", game.Screen());

        // One card only: back at the fight's start there is no turn to undo, but the move can be redone.
        var one = Player(game.Do("fight"));
        var two = Player(game.Do("play 1", "wait 20"));
        Assert.NotEqual(one, two);
        foreach (var redo in new[] { "key Y ctrl", "key Z ctrl shift" })
        {
            game.Do("key Z ctrl");
            Until(game, "[Backtrack] Back at Turn 1 in");
            Assert.Equal(one, Player(game.Do("fight")));

            Assert.Contains("[Backtrack] Redoing Defend", game.Do(redo) + Until(game, "[Backtrack] Back at Turn 1 in"));
            Assert.Equal(two, Player(game.Do("fight")));
        }
    }

    [Fact]
    public void A_fight_left_by_save_and_quit_is_picked_up_at_its_turn_and_its_save_goes_when_won()
    {
        using var game = new Game();
        game.Do(IntoFight);
        game.Do("wait 20");
        // Nothing played yet, so no turn's start is fixed: nothing worth keeping.
        Assert.Null(FightFile(game));

        var turn2 = Player(game.Do("play 1", "end", "wait 20"));
        var saved = JsonNode.Parse(File.ReadAllText(FightFile(game)!))!;
        Assert.Equal(2, (int)saved["point"]!["turn_number"]!);
        Assert.Equal(2, (int)saved["floor"]!);

        var said = game.Do("savequit", "continue") + Until(game, "[Backtrack] Back at Turn 2 in");
        Assert.Contains("[Backtrack] Picking up the fight on floor 2", said);
        Assert.Equal(turn2, Player(game.Do("fight")));

        game.Do("win", "wait 20");
        Assert.Null(FightFile(game));
    }

    [Fact]
    public void A_fight_saved_on_another_game_version_starts_over_with_a_notice()
    {
        using var game = new Game();
        var start = Player(game.Do(IntoFight));
        game.Do("play 1", "end", "wait 20", "savequit");
        var file = FightFile(game)!;
        var saved = JsonNode.Parse(File.ReadAllText(file))!;
        saved["model_id_hash"] = (long)saved["model_id_hash"]! + 1;
        File.WriteAllText(file, saved.ToJsonString());

        Assert.Contains("[Backtrack] Can't pick up the saved fight", game.Do("continue", "wait 30"));
        Assert.Contains("This fight starts over: it was saved on game version v0.1.0-standin.", game.Screen());
        Assert.Equal(start, Player(game.Do("fight")));
        Assert.Null(FightFile(game));
    }

    [Fact]
    public void New_draws_in_the_window_starts_the_fight_over_with_another_shuffle()
    {
        using var game = new Game();
        // The whole deck's order: the first hand, then the rest as the second turn's hand.
        var order = Player(game.Do(IntoFight)) + Player(game.Do("end"));
        game.Do("pause", "press BacktrackButton", "wait 20");

        // The window's rows have no names of their own: the row is found by its text.
        var screen = game.Screen().Split('\n');
        int at = Array.FindIndex(screen, l => l.Contains("\"New draws\""));
        var row = screen.Take(at).Last(l => l.Contains("(PanelContainer)")).Trim().Split(' ')[0];
        game.Do("press " + row);
        Assert.Contains("RewindButton (Button) \"Restart with new draws\"", game.Screen());

        var said = game.Do("press RewindButton") + Until(game, "[Backtrack] Starting the fight over: done");
        Assert.Contains("[Backtrack] Starting the fight on floor 2 (", said);
        Assert.Contains(") over with a new shuffle", said);
        var first = Player(game.Do("fight"));
        Assert.Contains("turn 1 Player player 1 hp 70/70", first);
        Assert.NotEqual(order, first + Player(game.Do("end")));
    }

    /// <summary>The last line the program printed about the player's side of the fight.</summary>
    static string Player(string said) =>
        said.Split('\n').Last(l => l.StartsWith("fight: turn")).Trim();

    /// <summary>Runs frames until the game has printed <paramref name="text"/>, then lets the fade and the curtain finish.</summary>
    static string Until(Game game, string text) => game.Until(text, 20) + game.Do("wait 90");

    static string? FightFile(Game game)
    {
        var file = Path.Combine(Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", "profile1")).Single(), "fight.json");
        return File.Exists(file) ? file : null;
    }
}
