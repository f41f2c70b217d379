using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Audio.Debug;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Audio;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Screens.MainMenu;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Platform.Steam;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

/// <summary>
/// Puts the run back at one of its checkpoints by putting the save for that point back where
/// the game keeps it, and then letting the game load it as though the run were resuming.
///
/// A co-op run is either rewound in place for every connected client (see <c>Coop</c>), or
/// the host leaves the run and the lobby is opened again from the restored save.
///
/// After putting the file in, the game's own reading of it is checked: if what the game
/// loaded is not what was asked for (it can fall back to its backup save), the run's files
/// are put back and the error is shown.
/// </summary>
internal static class Rewinder
{
    /// <summary>
    /// True while one is being carried out: a second would have two runs' moments being
    /// written into the one file, which is the only copy of the run there is.
    /// </summary>
    public static bool Busy { get; internal set; }

    /// <summary>
    /// Restores the run at the given checkpoint: single-player directly, a co-op run in
    /// progress as its host, and a co-op run from the menu by hosting its lobby.
    /// </summary>
    /// <param name="run">The run the checkpoint is from.</param>
    /// <param name="checkpoint">The checkpoint to go back to.</param>
    /// <param name="resumeFight">
    /// The checkpoint is the fight the run was quit in (picked with Resume Fight), so the
    /// fight record is kept rather than discarded.
    /// </param>
    public static void Begin(RunIndex run, CheckpointInfo checkpoint, bool resumeFight = false) {
        if (Busy) return;

        var where = checkpoint.FloorLabel + " (" + checkpoint.RoomLabel + ")";
        var target = new Target {
            Run = run,
            Json = () => CheckpointStore.ReadCheckpointJson(run, checkpoint),
            Where = where,
            Doing = resumeFight ? "Picking the run up mid-fight" : "Rewinding to " + where,
            Unusable = "The checkpoint for " + where + " couldn't be used",
            Head = checkpoint.Seq,
            KeepFight = resumeFight,
        };

        // Set only once the target is built. ClearBusyAfter clears it in a finally, so every path,
        // including early returns and exceptions, frees it again.
        Busy = true;
        // No multiplayer means the single-player path. A co-op run already in progress is rewound
        // as its host. A co-op run from the menu has its lobby opened.
        TaskHelper.RunSafely(ClearBusyAfter(!run.Multiplayer ? RewindSingleplayer(target)
            : RunManager.Instance.IsInProgress ? RewindCoopRun(target)
            : HostCoopFromMenu(target, checkpoint)));
    }

    /// <summary>
    /// Starts a room that was already fought over again, with the drawing and shuffling done anew.
    /// </summary>
    /// <remarks>
    /// Restoring the room's starting copy as it is would put the same seed back and the same
    /// thing would happen all over again. What draws new outcomes is how far the run's generator
    /// had gone into the shuffle stream when the fight began, so that is pushed on.
    /// </remarks>
    public static void RestartFight(FightRecord fight) {
        if (Busy) return;

        var run = CheckpointStore.LoadRun(fight.StartTime);
        if (run == null) {
            ShowError("This run has no checkpoints, so its fight can't be started over.");
            return;
        }

        // With no room hash, or no checkpoint on the current timeline with that hash, Head stays
        // null and the head is left unchanged.
        var entry = fight.RoomHash != null
            ? run.CurrentTimeline().FirstOrDefault(c => c.Hash == fight.RoomHash)
            : null;

        var kind = fight.EventChoices != null ? "event" : "fight";
        var target = new Target {
            Run = run,
            Json = () => ReshuffledStart(fight),
            Where = "the start of the " + kind + ", with new draws",
            Doing = "Starting the " + kind + " over",
            Unusable = "The " + kind + " couldn't be started over",
            Head = entry?.Parent ?? entry?.Seq,
        };
        Log.Info($"[Backtrack] Starting the {kind} on floor {fight.Floor} ({fight.Encounter}) over with a new shuffle");

        Busy = true;
        TaskHelper.RunSafely(ClearBusyAfter(run.Multiplayer
            ? RewindCoopRun(target)
            : RewindSingleplayer(target)));
    }

    /// <summary>
    /// The room's opening state, with the shuffle's place in its stream pushed on, as JSON ready
    /// to put back (see <see cref="RestartFight"/> for why that is what draws new outcomes).
    /// </summary>
    private static string ReshuffledStart(FightRecord fight) {
        var save = fight.RoomHash != null
            ? CheckpointStore.ReadSave(fight.StartTime, fight.RoomHash)
            : null;
        // A round trip through the game's serializer gives a separate copy, so the RunTime and
        // SaveTime changes below don't touch the replay's own state.
        save ??= JsonSerializationUtility.FromJson<SerializableRun>(
            JsonSerializationUtility.ToJson(fight.Replay.serializableRun)) is { Success: true, SaveData: { } copy }
            ? copy
            : throw new InvalidOperationException("the fight's starting state couldn't be copied");

        // A restart is a later moment of the run than its old start.
        save.RunTime = Math.Max(save.RunTime, RunManager.Instance.RunTime);
        // Validate later reads this value back from the JSON as the stamp that the game's loaded
        // copy must match.
        save.SaveTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Random.Next excludes its upper bound, so the shift is 1 to 4095. It is never zero, so
        // the shuffle stream always moves on from where the old start had it.
        var shift = Random.Shared.Next(1, 4096);

        // The document is edited as it is written (System.Text.Json, the game's own
        // serializer), so the game's numbers stay numbers and the escaping of the rest
        // is untouched.
        if (JsonNode.Parse(JsonSerializationUtility.ToJson(save)) is JsonObject obj
            && obj["rng"]?["counters"] is JsonObject counters
            && counters["shuffle"] is {} shuffle) {
            // The counter is raised by the shift, e.g. 37 with a shift of 200 becomes 237. Every
            // other field of the document is written out as the game serialized it.
            counters["shuffle"] = shuffle.GetValue<int>() + shift;
            return obj.ToJsonString();
        }

        // Too unexpected to edit in place: do it to the save itself and let the game write it.
        MoveShuffleOn(save, shift);
        return JsonSerializationUtility.ToJson(save);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void MoveShuffleOn(SerializableRun save, int steps) {
        var rng = RunRngSet.FromSave(save.SerializableRng);
        // Draws and discards one value per step, at most 4095, so the generator ends up as far
        // along as the counter edit would put it.
        for (var i = 0; i < steps; i++) rng.Shuffle.NextInt();
        save.SerializableRng = rng.ToSerializable();
    }

    private static async Task ClearBusyAfter(Task rewind) {
        try {
            await rewind;
        } finally {
            Busy = false;
        }
    }

    /// <summary>
    /// Stores the run in progress (if any) as a checkpoint and deletes its save, so the menu
    /// no longer offers to continue it. Returns whether there is nothing (left) in the way.
    /// </summary>
    public static bool SetAside(bool multiplayer, out string error) {
        error = "";
        try {
            var previous = GameSaves.ReadSlot(multiplayer);
            // With no save in the slot, nothing is in the way.
            if (previous == null) return true;

            if (!CheckpointStore.EnsureCaptured(previous)) {
                error = "Its latest save couldn't be stored as a checkpoint, so it was left where it is.";
                return false;
            }

            // Deleted only after the capture succeeded, so the run always survives as a
            // checkpoint.
            if (multiplayer) SaveManager.Instance.DeleteCurrentMultiplayerRun();
            else SaveManager.Instance.DeleteCurrentRun();

            Log.Info($"[Backtrack] Set aside the {(multiplayer ? "co-op" : "single-player")} run {GameSaves.StartTimeOf(previous)}");
            RefreshMenus();
            return true;
        } catch (Exception e) {
            Log.Error($"[Backtrack] Setting the run aside failed: {e}");
            error = Sentence(e.Message);
            return false;
        }
    }

#region Single-player

    internal static async Task<bool> RewindSingleplayer(Target target) {
        var game = NGame.Instance;
        var run = target.Run;
        string json;
        Stamp stamp;
        ISaveStore store;
        try {
            json = target.Json();
            stamp = Validate(json, run);
            store = GameSaves.Store;
            // Inside this try, so a run that can't be set aside stops everything before any file
            // is written, and is reported as an unusable checkpoint.
            SetAsideOtherRun(multiplayer: false, run);
        } catch (Exception e) {
            Log.Error($"[Backtrack] {target.Doing} (run {run.StartTime}): unusable save: {e}");
            ShowError($"{target.Unusable}, so nothing was changed.\n\n{Sentence(e.Message)}");
            return false;
        }

        // The profile whose finished-run history is moved is the one in effect before anything
        // is moved.
        var profileId = SaveManager.Instance.CurrentProfileId;
        var savePath = GameSaves.SlotPath(multiplayer: false);
        // Holds the head from before this rewind; Apply restores it when the rewind fails.
        var undo = new Undo(store, savePath, run.StartTime, run.Head);
        try {
            Log.Info($"[Backtrack] {target.Doing} (run {run.StartTime})");

            await FadeOutAndStopAudio(game);
            // The run is closed and the old room's scene is replaced by an empty one.
            if (RunManager.Instance.IsInProgress) {
                RunManager.Instance.CleanUp();
                game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackRewinding" });
            }

            // Any save being written to disk must finish before the file is replaced: a write
            // that was mid-way would finish afterwards and put the old text back over it.
            await PendingSave();

            undo.PreviousSave = store.FileExists(savePath) ? store.ReadFile(savePath) : null;
            // Set before the write, so a write that throws part-way is still rolled back by the
            // undo record.
            undo.SaveReplaced = true;
            store.WriteFile(savePath, json);

            var load = SaveManager.Instance.LoadRunSave();
            // Only the save time is compared: the game's backup save would load successfully too,
            // so a matching save time is what proves the loaded copy is the checkpoint written
            // just above, and not the fallback.
            if (!load.Success || load.SaveData is not { } save || save.SaveTime != stamp.SaveTime) {
                throw new InvalidOperationException(load is { Success: true, SaveData: not null }
                    ? "the game couldn't read the checkpoint and fell back to its backup save"
                    : $"the game couldn't load the checkpoint ({load.Status}: {load.ErrorMessage})");
            }

            // History, head and fight record change only after the game has accepted the
            // checkpoint. Each change is noted in the undo record in case the set-up or loading
            // after it fails.
            undo.History = ReviveRunHistory(store, profileId, run);
            if (target.Head is { } head) CheckpointStore.SetHead(run.StartTime, head);
            // The undo record keeps the discarded fight record's bytes, so a failure after this
            // point puts them back.
            if (!target.KeepFight) undo.Fight = FightKeeper.Discard(run.StartTime);

            var runState = RunState.FromSerializable(save);
            await RunManager.Instance.SetUpSavedSingleplayer(runState, save);
            game.ReactionContainer.InitializeNetworking(new NetSingleplayerGameService());
            await game.LoadRun(runState, save.PreFinishedRoom);
            await game.Transition.FadeIn();

            Log.Info($"[Backtrack] {target.Doing}: done");
            return true;
        } catch (Exception e) {
            Log.Error($"[Backtrack] {target.Doing} failed: {e}");
            undo.Apply();
            await RecoverToMainMenu($"{target.Doing} didn't work, so your saves were left as they were.\n\n{Sentence(e.Message)}");
            return false;
        }
    }

#endregion

#region Co-op run

    /// <summary>
    /// Puts the co-op run in progress back at the checkpoint, as its host: in place for every
    /// connected client when that is possible (see <c>Coop</c>), otherwise by leaving the run,
    /// loading the checkpoint and opening the lobby again from the main menu.
    /// </summary>
    private static async Task RewindCoopRun(Target target) {
        // Only the host can rewind. A client returns without changing anything, and Busy is still
        // cleared by ClearBusyAfter.
        if (RunManager.Instance.NetService is not NetHostGameService host) return;

        var game = NGame.Instance;
        var run = target.Run;
        string json;
        Stamp stamp;
        ISaveStore store;
        try {
            json = target.Json();
            stamp = Validate(json, run);
            store = GameSaves.Store;
        } catch (Exception e) {
            Log.Error($"[Backtrack] {target.Doing} (co-op run {run.StartTime}): unusable save: {e}");
            ShowError($"{target.Unusable}, so nothing was changed.\n\n{Sentence(e.Message)}");
            return;
        }

        var where = target.Where;
        var hostId = host.NetId;
        var savePath = GameSaves.SlotPath(multiplayer: true);
        var undo = new Undo(store, savePath, run.StartTime, run.Head);

        // Reason is logged only when the rewind falls back to going through the lobby.
        var inPlace = Coop.CanRewindInPlace(out var reason);
        Log.Info($"[Backtrack] {target.Doing} (co-op run {run.StartTime}) {(inPlace ? "in place" : "through the lobby: " + reason)}");
        try {
            if (inPlace) {
                // Runs the wait and the load only at the point Coop chooses, so the file is
                // replaced after any pending save has finished.
                await Coop.HostRewindInPlace(where, async () => {
                    await PendingSave();
                    return LoadCoopCheckpoint(target, json, stamp, undo, hostId);
                });
                Log.Info($"[Backtrack] {target.Doing}: done for everyone");
                return;
            }

            // Clients are told where the run is going before the host leaves it.
            Coop.SendLobbyNotice(host, where);

            await FadeOutAndStopAudio(game);
            RunManager.Instance.CleanUp();
            game.RootSceneContainer.SetCurrentScene(new Control { Name = "BacktrackRewinding" });

            await PendingSave();

            var save = LoadCoopCheckpoint(target, json, stamp, undo, hostId);

            await game.ReturnToMainMenu();
            OpenCoopLobby(save);
        } catch (Exception e) {
            Log.Error($"[Backtrack] {target.Doing} failed: {e}");
            undo.Apply();
            // A failed co-op rewind ends the session, because the clients can no longer follow the
            // host's run.
            if (host.IsConnected) host.Disconnect(GameCompat.Error("Quit"), false);
            await RecoverToMainMenu($"{target.Doing} didn't work, so the co-op save was left as it was. Load it from Multiplayer to keep playing.\n\n{Sentence(e.Message)}");
        }
    }

    /// <summary>
    /// Loads a co-op checkpoint from the menu (see <see cref="LoadCoopCheckpoint"/>) and hosts
    /// its lobby.
    /// </summary>
    private static async Task HostCoopFromMenu(Target target, CheckpointInfo cp) {
        var run = target.Run;
        string json;
        Stamp stamp;
        ISaveStore store;
        try {
            json = target.Json();
            stamp = Validate(json, run);
            store = GameSaves.Store;
            SetAsideOtherRun(multiplayer: true, run);
        } catch (Exception e) {
            Log.Error($"[Backtrack] Checkpoint #{cp.Seq} of co-op run {run.StartTime} is unusable: {e}");
            ShowError($"{target.Unusable}, so nothing was changed.\n\n{Sentence(e.Message)}");
            return;
        }

        var undo = new Undo(store, GameSaves.SlotPath(multiplayer: true), run.StartTime, run.Head);

        try {
            await PendingSave();

            // The local id must match the platform the lobby will go up on, since the save is
            // canonicalized for that player.
            OpenCoopLobby(LoadCoopCheckpoint(target, json, stamp, undo, PlatformUtil.GetLocalPlayerId(LobbyPlatform())));
        } catch (Exception e) {
            Log.Error($"[Backtrack] Opening the co-op lobby at checkpoint #{cp.Seq} failed: {e}");
            undo.Apply();
            RefreshMenus();
            ShowError($"Hosting {target.Where} didn't work, so your saves were left as they were.\n\n{Sentence(e.Message)}");
        }
    }

    /// <summary>
    /// Puts a co-op checkpoint into the save slot, has the game load it for the local player,
    /// checks that what was loaded is the checkpoint, and records it as the head (see
    /// <see cref="CheckpointStore.SetHead"/>). Everything replaced is noted in the undo record.
    /// </summary>
    private static SerializableRun LoadCoopCheckpoint(Target target, string json, Stamp stamp, Undo undo, ulong localId) {
        var run = target.Run;
        var store = GameSaves.Store;
        var savePath = GameSaves.SlotPath(multiplayer: true);
        undo.PreviousSave = store.FileExists(savePath) ? store.ReadFile(savePath) : null;
        // Set before the write for the same reason as in the single-player path: a failed write is
        // still put back.
        undo.SaveReplaced = true;
        store.WriteFile(savePath, json);

        var load = SaveManager.Instance.LoadAndCanonicalizeMultiplayerRunSave(localId);
        if (!load.Success || load.SaveData is not { } save)
            throw new InvalidOperationException($"the game couldn't load the checkpoint ({load.Status}: {load.ErrorMessage})");
        // The loaded copy is matched on start time, run time and reload count, all read from the
        // written JSON by Validate. Any difference means the game fell back to another save.
        if (save.StartTime != run.StartTime || save.RunTime != stamp.RunTime || save.NumReloads != stamp.NumReloads)
            throw new InvalidOperationException("the game couldn't read the checkpoint and fell back to its backup save");

        undo.History = ReviveRunHistory(store, SaveManager.Instance.CurrentProfileId, run);
        if (target.Head is { } head) CheckpointStore.SetHead(run.StartTime, head);
        if (!target.KeepFight) undo.Fight = FightKeeper.Discard(run.StartTime);
        return save;
    }

    /// <summary>
    /// Carries the co-op run on from the checkpoint, as a host, through the multiplayer
    /// submenu, whose buttons are brought up to date first.
    /// </summary>
    private static void OpenCoopLobby(SerializableRun save) {
        var menu = NGame.Instance?.MainMenu
            ?? throw new InvalidOperationException("the main menu isn't open");

        var submenu = menu.OpenMultiplayerSubmenu();
        // The buttons are brought up to date first so the submenu reflects the save just written
        // before hosting starts.
        submenu.Call(NMultiplayerSubmenu.MethodName.UpdateButtons);
        submenu.StartHost(save);
    }

    /// <summary>
    /// The platform the lobby goes up on: Steam when it is running and the game wasn't started
    /// with the "fastmp" argument.
    /// </summary>
    private static PlatformType LobbyPlatform()
        => SteamInitializer.Initialized && !CommandLineHelper.HasArg("fastmp")
            ? PlatformType.Steam : PlatformType.None;

#endregion

#region Shared

    /// <summary>
    /// Makes sure a different run that is in the slot now (if there is one) is stored as a
    /// checkpoint before its save is replaced, refusing to go on when it can't be.
    /// </summary>
    private static void SetAsideOtherRun(bool multiplayer, RunIndex run) {
        var previous = GameSaves.ReadSlot(multiplayer);
        // A save from the same run is not set aside. It is overwritten, and the undo record keeps
        // its text.
        if (previous == null || GameSaves.StartTimeOf(previous) == run.StartTime)
            return;
        if (!CheckpointStore.EnsureCaptured(previous))
            throw new InvalidOperationException("the run you have in progress couldn't be set aside (its save couldn't be stored as a checkpoint)");
    }

    internal static async Task FadeOutAndStopAudio(NGame game) {
        await game.Transition.FadeOut();

        NRunMusicController.Instance?.StopMusic();
        NDebugAudioManager.Instance?.StopAll();
        NAudioManager.Instance?.StopMusic();
    }

    /// <summary>
    /// Waits for any save the run has in flight to be done writing; a failed one is ignored.
    /// </summary>
    internal static async Task PendingSave() {
        // With no save in flight there is nothing to wait for.
        if (SaveManager.Instance.CurrentRunSaveTask is not { } pending) return;
        try {
            await pending;
        } catch (Exception) {
            // The save it follows said why.
        }
    }

    /// <summary>
    /// Moves the run's finished-run history entries (if any) out of the profile's history
    /// folder into the run's own folder, and returns what was moved so that a failed rewind
    /// can put it back.
    /// </summary>
    internal static List<(string path, string json)> ReviveRunHistory(ISaveStore store, int profileId, RunIndex run) {
        var moved = new List<(string path, string json)>();
        var root = GameCompat.HistoryPath(profileId);
        // Both the entry and its backup are moved, so neither is left in the profile's history.
        foreach (var suffix in new[] { ".run", ".run.backup" }) {
            var file = Path.Combine(root, run.StartTime + suffix);
            if (!store.FileExists(file)) continue;

            var json = store.ReadFile(file);
            // An entry that reads as null is still deleted, but it has no copy and nothing is put
            // back for it.
            if (json != null) {
                File.WriteAllText(Path.Combine(run.Dir, $"history-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}{suffix}"), json);
                moved.Add((file, json));
            }
            store.DeleteFile(file);
            Log.Info("[Backtrack] Moved finished-run history entry " + file + " into " + run.Dir);
        }
        return moved;
    }

    /// <summary>
    /// After a failed rewind: closes whatever run is left, brings the main menu back (fading in
    /// on it if it is already there) and shows the message.
    /// </summary>
    internal static async Task RecoverToMainMenu(string message) {
        var game = NGame.Instance;
        try {
            if (RunManager.Instance.IsInProgress) RunManager.Instance.CleanUp();

            // A menu still on screen only needs its buttons updated and the fade-in undone.
            // Otherwise the game returns to it.
            if (game.MainMenu is { } menu) {
                menu.RefreshButtons();
                await game.Transition.FadeIn();
            } else {
                await game.ReturnToMainMenu();
            }
            ShowError(message);
        } catch (Exception e) {
            Log.Error($"[Backtrack] Could not recover to the main menu: {e}");
        }
    }

    /// <summary>
    /// Tells the menu's buttons and the multiplayer submenu's buttons about a changed save file.
    /// </summary>
    public static void RefreshMenus() {
        if (NGame.Instance?.MainMenu is not {} menu) return;

        menu.RefreshButtons();
        menu.SubmenuStack.GetSubmenuType<NMultiplayerSubmenu>().Call(NMultiplayerSubmenu.MethodName.UpdateButtons);
    }

    /// <summary>
    /// Checks that the save belongs to the run and reads the fields the game's loaded copy
    /// is compared against.
    /// </summary>
    private static Stamp Validate(string json, RunIndex run) {
        using var parsed = JsonDocument.Parse(json);
        var root = parsed.RootElement;

        // A missing or non-integer field reads as 0, so it can only match a loaded copy whose
        // value is also 0.
        long Long(string key) => root.TryGetProperty(key, out var value) && value.TryGetInt64(out var n) ? n : 0;

        // GetInt64 throws on a start_time that isn't an integer. The callers catch that and treat
        // the checkpoint as unusable.
        if (!root.TryGetProperty("start_time", out var startTime) || startTime.GetInt64() != run.StartTime)
            throw new InvalidDataException("the checkpoint file belongs to a different run");

        return new Stamp(Long("save_time"), Long("run_time"), (int)Long("num_reloads"));
    }

    /// <summary>
    /// Puts a report into sentence form: capitalised, with a full stop.
    /// </summary>
    public static string Sentence(string text) => text.Length == 0 ? text
        : char.ToUpperInvariant(text[0]) + text[1..] + (text.EndsWith('.') ? "" : ".");

    /// <summary>
    /// Puts the game's own error popup up, unless another modal is already open.
    /// </summary>
    public static void ShowError(string body) {
        var modals = NModalContainer.Instance;
        // When there is no modal container, or a modal is already open, the message is not shown.
        // Only the log keeps it.
        if (modals is not { OpenModal: null }) return;

        var popup = NErrorPopup.Create("Backtrack", body, false);
        if (popup != null) modals.Add(popup);
    }

    private readonly record struct Stamp(long SaveTime, long RunTime, int NumReloads);

    /// <summary>
    /// What a rewind puts back, and how it is described to the player.
    /// </summary>
    internal sealed class Target
    {
        public required RunIndex Run { get; init; }

        public required Func<string> Json { get; init; }

        /// <summary>Where the run is put back, as told to the lobby.</summary>
        public required string Where { get; init; }

        /// <summary>What is being done, at the start of log lines and failure messages.</summary>
        public required string Doing { get; init; }

        /// <summary>The start of the message shown when the save can't be used.</summary>
        public required string Unusable { get; init; }

        /// <summary>The seq the run's now-current timeline is built on (see <see cref="CheckpointStore.SetHead"/>).</summary>
        public int? Head { get; init; }

        /// <summary>See <see cref="Begin"/>: the fight record is only discarded otherwise.</summary>
        public bool KeepFight { get; init; }
    }

    /// <summary>
    /// Puts the run's saves back exactly as they were before a failed rewind, for as much as
    /// is still there to put back into.
    /// </summary>
    private sealed class Undo(ISaveStore store, string savePath, long startTime, int? head)
    {
        public bool SaveReplaced {get;set;}
        public string? PreviousSave {get;set;}
        public List<(string, string)> History {get;set;} = [];
        public List<(string, byte[])> Fight {get;set;} = [];

        public void Apply() {
            try {
                // One try covers every step, so the first failure skips all the steps after it and
                // is only logged.
                FightKeeper.PutBack(Fight);
                if (SaveReplaced) {
                    if (PreviousSave != null) store.WriteFile(savePath, PreviousSave);
                    else {
                        // No save was there before, so the slot is emptied, its backup included,
                        // rather than left holding the checkpoint.
                        store.DeleteFile(savePath);
                        store.DeleteFile(savePath + ".backup");
                    }
                }
                // History entries go back to their original paths. The copies made in the run's
                // folder are left where they are.
                foreach (var (file, json) in History) store.WriteFile(file, json);
                // Only runs that had a head before the rewind get it reset.
                if (head is {} prev) CheckpointStore.SetHead(startTime, prev);
                Log.Info("[Backtrack] Rolled back the failed rewind; the run is as it was.");
            } catch (Exception e) {
                Log.Error($"[Backtrack] Rolling back the failed rewind also failed: {e}");
            }
        }
    }

#endregion
}
