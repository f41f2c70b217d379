using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace Backtrack;

/// <summary>
/// Stores a run's saves as a chain of checkpoints in the mod's data directory.
/// Each captured save is hashed with its volatile fields removed; an unchanged
/// hash records nothing. Checkpoints are gzip files with a JSON index per run.
/// </summary>
internal static class CheckpointStore
{
    private const string IndexFileName = "index.json";

    /// <summary>The directory holding Backtrack's checkpoint data, per profile.</summary>
    private static string ProfileRoot()
    {
        string userRelative = UserDataPathProvider.GetProfileScopedBasePath(
            SaveManager.Instance.CurrentProfileId);
        string relative = userRelative.StartsWith("user://", System.StringComparison.Ordinal)
            ? userRelative["user://".Length..]
            : userRelative;
        return Path.Combine(BacktrackConfig.DataDir, "checkpoints", relative);
    }

    /// <summary>
    /// One directory per run, named by its start time. AllRuns and PruneRuns parse the name back as
    /// a long, so it must stay the bare number.
    /// </summary>
    public static string RunDir(long startTime) => Path.Combine(ProfileRoot(), startTime.ToString());

    /// <summary>
    /// Same profile-relative layout as ProfileRoot, but under another top-level area of the data
    /// directory.
    /// </summary>
    public static string ProfileScopedDir(string area)
    {
        string userRelative = UserDataPathProvider.GetProfileScopedBasePath(
            SaveManager.Instance.CurrentProfileId);
        string relative = userRelative.StartsWith("user://", System.StringComparison.Ordinal)
            ? userRelative["user://".Length..]
            : userRelative;
        return Path.Combine(BacktrackConfig.DataDir, area, relative);
    }

    /// <summary>
    /// Fired with the run index, the committed checkpoint, and its JSON.
    /// </summary>
    public static event System.Action<RunIndex, CheckpointInfo, string> Captured;

    /// <summary>StartTime of the last run save seen, finished or not.</summary>
    public static long LastSeenStartTime { get; private set; }

    /// <summary>Daily runs, Custom Ascension runs and saves without players are out of scope.</summary>
    public static bool IsEligible(SerializableRun save) =>
        save.DailyTime == null && save.GameMode != GameMode.CustomAscension
        && save.Players.Count > 0;

    /// <summary>Capture the slots after the game saved a run.</summary>
    public static void OnRunSaved()
    {
        // Failures are logged, not rethrown, so a failed capture never interrupts the game's own
        // save.
        try
        {
            if (SaveManager.Instance.IsProfileInitialized)
                CaptureSlots();
        }
        catch (System.Exception e)
        {
            Log.Error($"[Backtrack] Checkpoint capture failed: {e}");
        }
    }

    /// <summary>Capture both slots' current runs if they changed since last seen.</summary>
    public static void CaptureSlots()
    {
        // Single-player and multiplayer slots are checked in turn; either may be empty.
        foreach (bool multiplayer in new[] { false, true })
        {
            string json = GameSaves.ReadSlot(multiplayer);
            if (json == null) continue;
            // Keyed by profile as well as slot, so switching profiles never reuses another
            // profile's last hash.
            string slotKey = $"{SaveManager.Instance.CurrentProfileId}:{multiplayer}";
            var raw = RawHash(json);
            // Byte-identical slot contents skip deserialization entirely.
            if (LastSeenSlot.TryGetValue(slotKey, out var seen) && seen == raw) continue;
            Capture(json);
            // Recorded only after Capture returns. An exception leaves the old hash, so the next
            // save retries; an ineligible save is still recorded and not reparsed.
            LastSeenSlot[slotKey] = raw;
        }
    }

    private static readonly string[] VolatileKeys = { "save_time", "run_time", "num_reloads" };
    private static readonly JsonSerializerOptions IndexJson = new() { WriteIndented = true };
    // raw hash to normalized hash: an unchanged save is deserialized and
    // normalized once
    private static readonly Dictionary<string, string> NormalizedByRaw = new();
    // the last raw hash seen, keyed by profile and slot
    private static readonly Dictionary<string, string> LastSeenSlot = new();

    /// <summary>
    /// Make sure this slot state is in the chain. Returns true when the chain's
    /// head holds this state; false when the run is ineligible or can't be read,
    /// or the head holds another state.
    /// </summary>
    public static bool EnsureCaptured(string json)
    {
        // Capture returns the run but not the hash, so the save is parsed again here to compare it
        // with the head.
        RunIndex run = Capture(json);
        if (run == null || !(JsonSerializationUtility.FromJson<SerializableRun>(json) is
            { Success: true, SaveData: { } loaded }))
            return false;
        return run.Find(run.Head)?.Hash == NormalizedHash(loaded);
    }

    /// <summary>
    /// Record a run's state as its next checkpoint. Returns the run (null when
    /// ineligible); an unchanged hash records nothing.
    /// </summary>
    private static RunIndex Capture(string json)
    {
        if (!(JsonSerializationUtility.FromJson<SerializableRun>(json) is
            { Success: true, SaveData: { } save }))
            return null;
        // Set before the eligibility check, so daily and custom runs update it too.
        LastSeenStartTime = save.StartTime;
        if (!IsEligible(save))
            return null;
        string hash = NormalizedHash(save);
        // Lets SlotHash answer for this exact text without deserializing it.
        Remember(json, hash);

        RunIndex run = LoadRun(save.StartTime) ?? CreateRun(save);
        // player names may be unresolved at first; refresh them until they are
        bool learnedNames = false;
        // Players is null for single-player runs, so only multiplayer runs refresh names. The
        // refresh repeats until at least one name resolves.
        if (run.Players != null && run.Players.Any(p => p.Name.Length == 0))
        {
            run.Players = DescribePlayers(save);
            learnedNames = run.Players.Any(p => p.Name.Length > 0);
        }
        // Head already holds this state. The index is rewritten only if names were just learned.
        if (run.Find(run.Head)?.Hash == hash)
        {
            if (learnedNames) SaveIndex(run);
            return run;
        }

        var checkpoint = CheckpointInfo.Describe(save);
        // NextSeq only grows, so sequence numbers and file names are never reused after pruning.
        checkpoint.Seq = run.NextSeq++;
        // The parent is the head before this capture. After a rewind, the new checkpoint starts a
        // branch.
        checkpoint.Parent = run.Head;
        checkpoint.Hash = hash;
        // Seq 7 gives "0007.json.gz"; past 9999 the name simply gets wider.
        checkpoint.File = $"{checkpoint.Seq:D4}.json.gz";

        string path = Path.Combine(run.Dir, checkpoint.File);
        // The checkpoint file is written before the index that references it.
        WriteGzip(path, json);
        run.Checkpoints.Add(checkpoint);
        run.Head = checkpoint.Seq;
        // Pruning runs before the single index write, so the saved index already reflects
        // removals.
        PruneCheckpoints(run);
        SaveIndex(run);
        // Subscribers see the checkpoint only after the index is on disk.
        Captured?.Invoke(run, checkpoint, json);
        return run;
    }

    /// <summary>
    /// Move the run to the given parent and record the save as the next
    /// checkpoint.
    /// </summary>
    public static int? Append(long startTime, string json, int parent)
    {
        // The head is moved on disk first because Capture reloads the index from there. The result
        // is the head afterwards: the parent itself when the hash matches it, or null when
        // ineligible.
        SetHead(startTime, parent);
        return Capture(json)?.Head;
    }

    /// <summary>
    /// The normalized hash of the slot's current save, or null when there is
    /// none or it can't be read.
    /// </summary>
    public static string SlotHash(bool multiplayer)
    {
        string json = GameSaves.ReadSlot(multiplayer);
        if (json == null)
            return null;
        // Cache hit: same bytes as an earlier capture, no deserialization.
        if (NormalizedByRaw.TryGetValue(RawHash(json), out string remembered))
            return remembered;
        if (!(JsonSerializationUtility.FromJson<SerializableRun>(json) is
            { Success: true, SaveData: { } loaded }))
            return null;
        string hash = NormalizedHash(loaded);
        Remember(json, hash);
        return hash;
    }

    private static string RawHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));

    /// <summary>Remember a capture's normalized hash, keyed by its raw bytes.</summary>
    private static void Remember(string json, string normalized)
    {
        // Crude bound: the cache is emptied wholesale once it holds 17 entries.
        if (NormalizedByRaw.Count > 16)
            NormalizedByRaw.Clear();
        NormalizedByRaw[RawHash(json)] = normalized;
    }

    public static RunIndex LoadRun(long startTime)
    {
        string dir = RunDir(startTime);
        string indexPath = Path.Combine(dir, IndexFileName);
        if (!File.Exists(indexPath))
            return null;
        try
        {
            var run = JsonSerializer.Deserialize<RunIndex>(File.ReadAllText(indexPath));
            if (run != null) run.Dir = dir; // derived from the profile, not stored
            return run;
        }
        catch (System.Exception e)
        {
            Log.Warn($"[Backtrack] Unreadable checkpoint index {indexPath}: {e.Message}");
            return null;
        }
    }

    public static List<RunIndex> AllRuns()
    {
        string root = ProfileRoot();
        if (!Directory.Exists(root))
            return new List<RunIndex>();
        // Directories whose name is not a number are ignored, as are runs without checkpoints.
        return Directory.GetDirectories(root)
            .Select(d => long.TryParse(Path.GetFileName(d), out long t) ? LoadRun(t) : null)
            .OfType<RunIndex>()
            .Where(r => r.Checkpoints.Count > 0)
            .ToList();
    }

    /// <summary>The most recently captured run.</summary>
    public static RunIndex MostRecentRun() =>
        AllRuns().MaxBy(r => r.LastCapturedAt);

    public static void DeleteRun(RunIndex run)
    {
        // Recursive delete of the run's whole directory, index included.
        Directory.Delete(run.Dir, true);
        Log.Info($"[Backtrack] Deleted the checkpoints of run {run.StartTime}");
    }

    /// <summary>Read the run as it stood at a checkpoint, for reloading.</summary>
    public static SerializableRun ReadSave(long startTime, string hash)
    {
        try
        {
            RunIndex run = LoadRun(startTime);
            // A state can recur within a run; the latest checkpoint with that hash is read.
            var checkpoint = run?.Checkpoints.Where(c => c.Hash == hash).MaxBy(c => c.Seq);
            return checkpoint == null
                ? null
                : JsonSerializationUtility.FromJson<SerializableRun>(
                    ReadCheckpointJson(run, checkpoint)) is { Success: true, SaveData: { } save
                    } ? save : null;
        }
        catch (System.Exception e)
        {
            Log.Warn($"[Backtrack] Could not read run {startTime}'s checkpoint " +
                $"{hash[..8]}: {e.Message}");
            return null;
        }
    }

    public static string ReadCheckpointJson(RunIndex run, CheckpointInfo cp)
    {
        using var file = File.OpenRead(Path.Combine(run.Dir, cp.File));
        using var gzip = new System.IO.Compression.GZipStream(
            file, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Move the run's head to the checkpoint on its current timeline that holds
    /// this save, if there is one.
    /// </summary>
    public static void RewindHeadTo(long startTime, SerializableRun save)
    {
        try
        {
            RunIndex run = LoadRun(startTime);
            // The save is round-tripped through JSON so its hash is computed from a deserialized
            // object, the same way captured saves are hashed.
            if (run == null || !(JsonSerializationUtility.FromJson<SerializableRun>(
                JsonSerializationUtility.ToJson(save)) is { Success: true, SaveData: { } loaded }))
                return;
            string hash = NormalizedHash(loaded);
            // Only CurrentTimeline is searched; checkpoints on abandoned branches never become the
            // head here.
            CheckpointInfo checkpoint = run.CurrentTimeline()
                .FirstOrDefault(c => c.Hash == hash);
            // no checkpoint matches this save: keep the head
            if (checkpoint != null && checkpoint.Seq != run.Head)
            {
                run.Head = checkpoint.Seq;
                SaveIndex(run);
            }
        }
        catch (System.Exception e)
        {
            Log.Warn($"[Backtrack] Could not move run {startTime} back to its fight's " +
                $"checkpoint: {e.Message}");
        }
    }

    public static void SetHead(long startTime, int seq)
    {
        // The sequence number is stored as given.
        RunIndex run = LoadRun(startTime);
        if (run != null)
        {
            run.Head = seq;
            SaveIndex(run);
        }
    }

    private static RunIndex CreateRun(SerializableRun save)
    {
        // Players is filled only for multiplayer runs; Capture relies on null meaning
        // single-player.
        var run = new RunIndex
        {
            StartTime = save.StartTime,
            Character = CheckpointInfo.CharacterTitle(CheckpointInfo.LocalPlayer(save)?.CharacterId),
            Ascension = save.Ascension,
            Multiplayer = save.Players.Count > 1,
            GameMode = save.GameMode.ToString(),
            Players = save.Players.Count > 1 ? DescribePlayers(save) : null,
            Dir = RunDir(save.StartTime)
        };
        Directory.CreateDirectory(run.Dir);
        PruneRuns(run.Dir); // a new run just started: good moment to reclaim old ones
        return run;
    }

    private static List<RunPlayer> DescribePlayers(SerializableRun save)
    {
        SerializablePlayer local = CheckpointInfo.LocalPlayer(save);
        // OrderBy is stable, so the other players keep their order from the save.
        return save.Players
            .OrderBy(p => ReferenceEquals(p, local) ? 0 : 1) // whoever is playing first
            .Select(p => new RunPlayer
            {
                NetId = p.NetId,
                Character = CheckpointInfo.CharacterTitle(p.CharacterId),
                Name = PlayerName(save.PlatformType, p.NetId)
            })
            .ToList();
    }

    /// <summary>
    /// A player's platform name, or empty when the lookup fails or finds none
    /// (the raw lookup then returns the net id itself).
    /// </summary>
    public static string PlayerName(PlatformType platform, ulong netId)
    {
        try
        {
            string name = PlatformUtil.GetPlayerNameRaw(platform, netId);
            // An empty name makes Capture look the players up again on a later save.
            return name == netId.ToString() ? "" : name;
        }
        catch { return ""; }
    }

    private static void SaveIndex(RunIndex run) =>
        DurableFile.WriteText(Path.Combine(run.Dir, IndexFileName),
            JsonSerializer.Serialize(run, IndexJson));

    // Gzip the content straight into the durable file write.
    private static void WriteGzip(string path, string content)
    {
        DurableFile.Write(path, file =>
        {
            // leaveOpen keeps the file stream usable for DurableFile. Disposing the gzip stream
            // before the callback returns writes the gzip trailer.
            using (var gzip = new System.IO.Compression.GZipStream(
                file, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                gzip.Write(Encoding.UTF8.GetBytes(content));
        });
    }

    /// <summary>
    /// The run minus the fields the game rewrites without any gameplay change
    /// (timestamps, the reload counter), hashed.
    /// </summary>
    internal static string NormalizedHash(SerializableRun loaded)
    {
        // Hashing a reserialized object makes the hash independent of the raw file's formatting.
        // Only top-level keys are removed.
        var reserialized = JsonSerializationUtility.ToJson(loaded);
        if (JsonNode.Parse(reserialized) is JsonObject obj)
        {
            foreach (string key in VolatileKeys)
                obj.Remove(key);
            reserialized = obj.ToJsonString();
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reserialized)));
    }

    private static void PruneCheckpoints(RunIndex run)
    {
        // Preferred victim: the oldest checkpoint off the current timeline, then the oldest on it,
        // never the head.
        while (run.Checkpoints.Count > BacktrackConfig.Current.MaxCheckpointsPerRun)
        {
            // Losing the current path hurts; losing an abandoned one doesn't.
            var timeline = run.CurrentTimeline().Select(c => c.Seq).ToHashSet();
            var victim = run.Checkpoints.Where(c => !timeline.Contains(c.Seq)).MinBy(c => c.Seq)
                ?? run.Checkpoints.Where(c => c.Seq != run.Head).MinBy(c => c.Seq);

            // Children are reattached to the victim's parent so the chain stays connected. With 3
            // → 5 → 8, removing 5 makes 8's parent 3.
            foreach (var child in run.Checkpoints.Where(c => c.Parent == victim.Seq))
                child.Parent = victim.Parent;
            run.Checkpoints.Remove(victim);
            // A failed delete is only logged; the index drops the entry regardless.
            TryDelete(Path.Combine(run.Dir, victim.File));
        }
    }

    /// <summary>
    /// Delete the checkpoints of finished runs beyond RunsToKeep, keeping the
    /// most recent. Runs still in a save slot keep theirs. Called when a new
    /// run starts.
    /// </summary>
    private static void PruneRuns(string keep)
    {
        try
        {
            // Runs still in either save slot are never pruned, finished or not.
            var inSlots = new[] { GameSaves.SlotStartTime(false), GameSaves.SlotStartTime(true) };
            // keep's parent directory is the profile root. Only numbered runs with a history entry
            // count as finished.
            var finished = Directory.GetDirectories(Path.GetDirectoryName(keep))
                .Where(d => d != keep
                    && long.TryParse(Path.GetFileName(d), out long t)
                    && !inSlots.Contains(t)
                    && GameSaves.HistoryExists(t))
                .OrderByDescending(Directory.GetLastWriteTimeUtc);
            // The new run counts as one of RunsToKeep. With 5, the four newest finished runs
            // survive. With 1 or less, every finished run is deleted.
            foreach (string dir in finished.Skip(BacktrackConfig.Current.RunsToKeep - 1))
            {
                Directory.Delete(dir, true);
                Log.Info($"[Backtrack] Dropped checkpoints of old finished run {Path.GetFileName(dir)}");
            }
        }
        catch (System.Exception e)
        {
            // A pruning failure doesn't stop the new run from being created.
            Log.Warn($"[Backtrack] Pruning old runs failed: {e.Message}");
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (System.Exception e) { Log.Warn($"[Backtrack] Could not delete {path}: {e.Message}"); }
    }
}
