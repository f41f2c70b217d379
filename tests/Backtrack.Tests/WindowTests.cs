/*
 * Starts a real game per test through Game.Do and checks the Backtrack window, the map's timeline
 * pins, another pick at an Ancient, the game-over button, the profile chosen when other mods are
 * loaded, and a pinned merchant's stock. Most tests play the Start commands, open the window from
 * the main or pause menu, pick a row with PressRow, press RewindButton, and then compare the
 * "state" output and the head in the run's index.json. Two tests first damage the third checkpoint
 * with RewriteThirdCheckpoint and then check that the save slot's text and the index head did not
 * change.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Backtrack.Tests;

/// <summary>
/// The Backtrack window (from the main menu and the pause menu), taking another Ancient option,
/// the map's timelines, and which save profile is used when another gameplay mod is loaded.
/// </summary>
public sealed class WindowTests
{
    // A seed whose first room is an Ancient and whose column 0 next is an event (no fight), so the
    // window offers the Ancient rows.
    static readonly string[] Start = ["new 69F6870FEDB7E37A", "next", "choose 1", "next 0"];

    /// <summary>Presses the window row (a nameless panel) that shows the text, found in the screen's tree.</summary>
    static string PressRow(Game game, string text)
    {
        // The tree is read again on each call, so the row is looked up on the screen as it is now.
        var lines = game.Screen().Split('\n');
        // The text is matched with its quotes, so it must equal a node's whole printed text and
        // not just part of a longer label.
        int at = Array.FindIndex(lines, l => l.Contains($"\"{text}\""));
        Assert.True(at >= 0, $"No row showing {text}");
        // Indent is the count of leading spaces. The row is the nearest PanelContainer line above
        // the label that is indented less; with the label at 8 spaces, a panel line at 8 is
        // skipped and one at 6 is taken.
        int indent = lines[at].Length - lines[at].TrimStart().Length;
        var row = lines.Take(at).Last(l => l.Contains("(PanelContainer)") && l.Length - l.TrimStart().Length < indent);
        // The first token of a tree line is what "press" takes to find the node; the text the game
        // printed for the press is returned.
        return game.Do("press " + row.Trim().Split(' ')[0]);
    }

    /// <summary>
    /// Single throws unless the profile holds exactly one run folder. The file is parsed again on
    /// each call, so it shows the latest writes.
    /// </summary>
    static JsonElement Index(Game game, string profile = "profile1") => JsonDocument.Parse(File.ReadAllText(
        Path.Combine(Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", profile)).Single(), "index.json"))).RootElement;

    /// <summary>Rewrites the save JSON in the run's third checkpoint file (the row "Ancient · done").</summary>
    static void RewriteThirdCheckpoint(Game game, Func<string, string> change)
    {
        // The third entry in the index's checkpoints array names the file; checkpoint files are
        // gzip-compressed save JSON.
        var runDir = Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", "profile1")).Single();
        var file = Path.Combine(runDir, Index(game).GetProperty("checkpoints")[2].GetProperty("file").GetString()!);
        string json;
        // The reader is disposed at the end of this statement, before File.Create truncates the
        // same file for writing.
        using (var read = new StreamReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress))) json = read.ReadToEnd();
        // The using var disposes the writer when the method returns, which flushes the gzip stream
        // to the file.
        using var write = new StreamWriter(new GZipStream(File.Create(file), CompressionLevel.Fastest));
        write.Write(change(json));
    }

    [Fact]
    public void From_the_main_menu_rewinds_a_saved_run_to_an_earlier_checkpoint()
    {
        using var game = new Game();
        // The spread adds savequit to Start, so the run is saved and the game is back at the main
        // menu before the window opens.
        game.Do([.. Start, "savequit"]);
        Assert.Contains("BacktrackButton (NMainMenuTextButton)", game.Screen());
        game.Do("press BacktrackButton", "wait 20");
        var window = game.Screen();
        Assert.Contains("\"BACKTRACK\"", window);
        Assert.Contains("\"In progress\"", window);
        Assert.Contains("\"Unknown (?) · arrival\"", window);

        PressRow(game, "Ancient · done");
        Assert.Contains("RewindButton (Button) \"Rewind to Floor 1\"", game.Screen());
        // The 150 frames give the rewind time to finish before "state" reports the run.
        var said = game.Do("press RewindButton", "wait 150", "state");
        Assert.Contains("[Backtrack] Rewinding to Floor 1 (Ancient · done): done", said);
        Assert.Contains("act 1, floor 1, event EVENT.ELDER (done)", said);

        // The head is now the floor-1 checkpoint, not the latest one: the next save branches from it.
        var index = Index(game);
        int head = index.GetProperty("head").GetInt32();
        var checkpoints = index.GetProperty("checkpoints").EnumerateArray().ToList();
        // Single finds the checkpoint whose seq is the head; that checkpoint must be on floor 1.
        Assert.Equal(1, checkpoints.Single(c => c.GetProperty("seq").GetInt32() == head).GetProperty("floor").GetInt32());
        // A head below the largest seq shows that the later checkpoints were kept and not dropped.
        Assert.True(head < checkpoints.Max(c => c.GetProperty("seq").GetInt32()));
    }

    [Fact]
    public void A_checkpoint_file_of_another_run_is_refused_and_nothing_changes()
    {
        using var game = new Game();
        game.Do([.. Start, "savequit", "press BacktrackButton", "wait 20"]);
        var index = Index(game);
        // The index's start_time goes in as its raw JSON number. The match expects a space after
        // the colon, as in the checkpoint JSON, and 12345 makes the file name a different run.
        RewriteThirdCheckpoint(game, json => json.Replace($"\"start_time\": {index.GetProperty("start_time")}", "\"start_time\": 12345"));
        var slot = Path.Combine(game.User, "profile1", "saves", "current_run.save");
        // The slot's text is kept so the refused rewind can be shown to leave it exactly as it
        // was.
        var saved = File.ReadAllText(slot);

        PressRow(game, "Ancient · done");
        var said = game.Do("press RewindButton", "wait 30", "tree", "state");
        Assert.Contains("ErrorPopup (NErrorPopup)", said);
        // The tree prints a newline in the text as backslash-n, hence the escaped \n in the
        // expected text.
        Assert.Contains("couldn't be used, so nothing was changed.\\n\\nThe checkpoint file belongs to a different run.", said);
        Assert.Contains("No run. Saved run: yes.", said);
        Assert.Equal(saved, File.ReadAllText(slot));
        Assert.Equal(index.GetProperty("head").GetInt32(), Index(game).GetProperty("head").GetInt32());
    }

    [Fact]
    public void Set_aside_frees_the_slot_and_delete_asks_once_more_then_removes_the_run()
    {
        using var game = new Game();
        game.Do([.. Start, "savequit", "press BacktrackButton", "wait 20"]);
        var runDir = Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", "profile1")).Single();

        // Setting the run aside empties the continue slot, so the menu loses its Continue button
        // and "state" reports no saved run.
        Assert.Contains("[Backtrack] Set aside the single-player run", game.Do("press SetAsideButton", "wait 5"));
        var screen = game.Screen();
        Assert.DoesNotContain("ContinueButton", screen);
        Assert.Contains("\"Set aside\"", screen);
        Assert.Contains("Saved run: no", game.Do("state"));

        // The first press only changes the button to ask again; the run folder stays until the
        // second press.
        game.Do("press DeleteRunButton");
        Assert.Contains("DeleteRunButton (Button) \"Really delete?\"", game.Screen());
        Assert.True(Directory.Exists(runDir));
        Assert.Contains("[Backtrack] Deleted the checkpoints of run", game.Do("press DeleteRunButton", "wait 5"));
        Assert.False(Directory.Exists(runDir));
        // No run left: the window closes and the menu's button goes away.
        screen = game.Screen();
        Assert.DoesNotContain("BacktrackScreen", screen);
        Assert.DoesNotContain("BacktrackButton", screen);
    }

    [Fact]
    public void Rewinds_from_the_pause_menu_and_a_pin_of_the_abandoned_timeline_on_the_map_rewinds_back()
    {
        using var game = new Game();
        game.Do([.. Start, "pause", "press BacktrackButton", "wait 20"]);
        PressRow(game, "Ancient · done");
        var said = game.Do("press RewindButton", "wait 150", "state");
        Assert.Contains("act 1, floor 1, event EVENT.ELDER (done)", said);

        // Another way from floor 1 leaves the event at (0,1) on an abandoned timeline.
        game.Do("next 1", "map", "wait 5");
        var map = game.Screen();
        Assert.Contains("BacktrackTimelineLines", map);
        Assert.Contains("BacktrackTimelines (Button) \"Timelines: on\"", map);
        // The regex takes the whole space-free token that holds the pin for map point (0,1), so
        // "press" gets the name exactly as the tree printed it.
        var pin = Regex.Match(map, @"\S*BacktrackPin_0_1\S*").Value;
        Assert.NotEmpty(pin);

        Assert.Contains("Timelines: off", game.Do("press BacktrackTimelines", "wait 2", "tree"));
        Assert.DoesNotContain("BacktrackPin_", game.Screen());
        // After timelines are turned on again the pin is read from the new tree rather than
        // reusing the earlier token.
        pin = Regex.Match(game.Do("press BacktrackTimelines", "wait 2", "tree"), @"\S*BacktrackPin_0_1\S*").Value;

        Assert.Contains("Rewind to", game.Do("press " + pin, "tree"));
        // This pin's rewind goes to the floor-2 arrival checkpoint of the abandoned timeline.
        said = game.Do("press BacktrackPinRewind0", "wait 150", "state");
        Assert.Contains("[Backtrack] Rewinding to Floor 2 (Unknown (?) · arrival): done", said);
        Assert.Contains("act 1, floor 2, event EVENT.SHRINE", said);
    }

    [Fact]
    public void Takes_something_else_at_an_Ancient_and_comes_back_where_it_was()
    {
        using var game = new Game();
        game.Do([.. Start, "pause", "press BacktrackButton", "wait 20"]);
        int before = Index(game).GetProperty("checkpoints").GetArrayLength();
        // Finds a quoted option followed on the next tree line by a Label reading "instead of …".
        // Group 1 is the option not taken, and group 2 is the one taken.
        var pick = Regex.Match(game.Screen(), "\"([^\"]+)\"\\s*\\n\\s*\\S+ \\(Label\\) \"instead of ([^\"]+)\"");
        Assert.True(pick.Success, "No 'Take something else at an Ancient' row");
        string other = pick.Groups[1].Value, taken = pick.Groups[2].Value;

        PressRow(game, other);
        Assert.Contains($"RewindButton (Button) \"Take {other}\"", game.Screen());
        var said = game.Do("press RewindButton", "wait 240", "state", "tree");
        Assert.Contains($"Took {other} at The Elder instead of {taken}.", said);
        Assert.Contains("act 1, floor 2, event EVENT.SHRINE", said);
        // [^"]* keeps the match inside one quoted text, so the relic must appear in the same
        // Relics line.
        Assert.Matches($"Relics [^\"]*{other}", said);
        Assert.DoesNotMatch($"Relics [^\"]*{taken}", said);
        // The carried-over checkpoints are added; the old ones stay on an abandoned timeline.
        Assert.True(Index(game).GetProperty("checkpoints").GetArrayLength() > before);
    }

    [Theory]
    [InlineData(true, "modded/profile1", "[Backtrack] Gameplay mods loaded (Other): saves stay in the modded profile.")]
    [InlineData(false, "profile1", "[Backtrack] Using your main save profile")]
    public void Another_mod_that_changes_gameplay_keeps_saves_in_the_modded_profile(bool affects, string profile, string log)
    {
        // Reads the same GameDir metadata that Game uses, to copy the built mod's files.
        var gameDir = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GameDir").Value!;
        var mods = Directory.CreateTempSubdirectory("backtrack-mods-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(mods, "Backtrack"));
            // The temporary mods folder must hold Backtrack itself as well as the other mod,
            // because "--mods" points the game at this folder.
            foreach (var f in Directory.GetFiles(Path.Combine(gameDir, "mods", "Backtrack")))
                File.Copy(f, Path.Combine(mods, "Backtrack", Path.GetFileName(f)));
            // Another mod: a manifest and an assembly (any will do; it has no initializer).
            Directory.CreateDirectory(Path.Combine(mods, "Other"));
            // Doubled braces print literal braces in the interpolated string; only
            // affects_gameplay differs between the two cases.
            File.WriteAllText(Path.Combine(mods, "Other", "Other.json"), $"{{\"id\":\"Other\",\"version\":\"1.0\",\"affects_gameplay\":{(affects ? "true" : "false")}}}");
            // Harmony's assembly is reused only as some DLL for the other mod to load.
            File.Copy(Path.Combine(mods, "Backtrack", "0Harmony.dll"), Path.Combine(mods, "Other", "Other.dll"));

            // Extra args are added after "--user" on the game's command line.
            using var game = new Game(null, "--mods", mods);
            Assert.Contains(log, game.Do("new", "next"));
            Assert.True(File.Exists(Path.Combine(game.User, profile, "saves", "current_run.save")));
            // The checkpoints are written under the same profile folder name as the saves.
            Assert.True(Index(game, profile).GetProperty("checkpoints").GetArrayLength() >= 2);
        }
        finally { Directory.Delete(mods, true); }
    }

    [Fact]
    public void After_death_the_game_over_screen_rewinds_the_run_back_alive()
    {
        using var game = new Game();
        // Runs only exist after a new game, so the menu shows no button at start.
        Assert.DoesNotContain("BacktrackButton", game.Screen()); // a fresh start has no runs to go back in
        game.Do([.. Start, "die", "wait 5"]);
        var history = Path.Combine(game.User, "profile1", "saves", "history");
        // Dying writes exactly one history file for the finished run.
        Assert.Single(Directory.GetFiles(history));
        // The Backtrack button must sit on the game-over screen with a Label child reading
        // "Backtrack".
        Assert.Matches(@"GameOverScreen[\s\S]*BacktrackButton \(NButton\)\s+Label \(MegaLabel\) ""Backtrack""", game.Screen());

        // The button is pressed by its full node path, because other nodes named BacktrackButton
        // can exist.
        game.Do("press /root/Game/RootSceneContainer/Run/GameOverScreen/Ui/BacktrackButton", "wait 20");
        PressRow(game, "Ancient · done");
        var said = game.Do("press RewindButton", "wait 150", "state", "tree");
        Assert.Contains("act 1, floor 1, event EVENT.ELDER (done). Player: HP 70/70", said);
        Assert.DoesNotContain("GameOverScreen", said);
        // The finished run's history entry leaves the game's history: the run is no longer over.
        Assert.Empty(Directory.GetFiles(history));
    }

    [Fact]
    public void A_checkpoint_the_game_reads_as_its_backup_instead_is_rolled_back_to_the_main_menu()
    {
        using var game = new Game();
        game.Do([.. Start, "pause", "press BacktrackButton", "wait 20"]);
        var index = Index(game);
        // Still this run's JSON, but the game can't read it, so it falls back to current_run.save.backup.
        RewriteThirdCheckpoint(game, json => Regex.Replace(json, "\"save_time\": \\d+", "\"save_time\": 1").Replace("\"current_act_index\": 0", "\"current_act_index\": \"x\""));
        var slot = Path.Combine(game.User, "profile1", "saves", "current_run.save");
        var saved = File.ReadAllText(slot);

        PressRow(game, "Ancient · done");
        var said = game.Do("press RewindButton", "wait 90", "tree", "state");
        // The game reports the rollback; then the popup, the slot text and the head all show that
        // nothing changed.
        Assert.Contains("[Backtrack] Rolled back the failed rewind", said);
        Assert.Contains("ErrorPopup (NErrorPopup)", said);
        Assert.Contains("\"Backtrack\"", said[said.IndexOf("ErrorPopup (NErrorPopup)")..]);
        Assert.Contains("didn't work, so your saves were left as they were.\\n\\nThe game couldn't read the checkpoint and fell back to its backup save.", said);
        Assert.Contains("No run. Saved run: yes.", said);
        Assert.Equal(saved, File.ReadAllText(slot));
        Assert.Equal(index.GetProperty("head").GetInt32(), Index(game).GetProperty("head").GetInt32());
    }

    [Fact]
    public void A_pinned_merchant_shows_its_recorded_stock()
    {
        using var game = new Game();
        game.Do("new 69F6870FEDB7E37A", "next", "choose 1");
        var path = Path.Combine(Directory.GetDirectories(Path.Combine(game.DataDir, "checkpoints", "profile1")).Single(), "index.json");
        // JsonNode is used instead of JsonDocument because the index is edited and written back.
        var index = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
        // A pin for another map point comes first; only the one at the shop's (2,1) applies.
        index["pinned_shops"] = System.Text.Json.Nodes.JsonNode.Parse("""
            [{"act_index":0,"col":1,"row":1,"cards":[{"id":"CARD.QUICK_JAB","cost":1}],"colorless":[],"relics":[],"potions":[]},
             {"act_index":0,"col":2,"row":1,"cards":[{"id":"CARD.CLEAVE","cost":7,"on_sale":true},{"id":"CARD.BULWARK","cost":45}],
              "colorless":[{"id":"CARD.FLASH","cost":9}],"relics":[{"id":"RELIC.OLD_COIN","cost":11}],"potions":[{"id":"POTION.HEALTH_POTION","cost":3}]}]
            """);
        // The index is written before "next 2", so the pin is read when the shop is entered.
        File.WriteAllText(path, index.ToJsonString());

        var said = game.Do("next 2", "tree");
        Assert.Contains("[Backtrack] Restored the recorded stock of the merchant at act 1 (2,1)", said);
        // Pinned entries fill the first slots of each group in order. Strike, Whetstone and Block
        // Potion are the shop's own rolled items in the slots the pin does not cover.
        foreach (var item in new[] { "1. Cleave (sale) - 7g", "2. Bulwark - 45g", "3. Strike (sale) - 25g", "4. Flash - 9g",
                                     "5. Old Coin - 11g", "6. Whetstone - 150g", "7. Health Potion - 3g", "8. Block Potion - 50g" })
            Assert.Contains($"\"{item}\"", said);
        // Quick Jab is only in the pin for (1,1), so its absence shows that pin was not used.
        Assert.DoesNotContain("Quick Jab", said);
    }
}
