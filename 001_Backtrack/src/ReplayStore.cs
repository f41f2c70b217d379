using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using MegaCrit.Sts2.Core.Debug;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;

namespace Backtrack;

/// <summary>
/// Records encounters to be played back.
///
/// A recording is one encounter of a run, serialized with the game's own <see cref="CombatReplay"/>
/// format and gzipped, so that it can be played again by <see cref="ReplayFeeder"/>. Each run's
/// recordings sit in their own directory with an index; the recordings of old runs are pruned.
/// </summary>
internal static class ReplayStore
{
    private static string ProfileRoot() => CheckpointStore.ProfileScopedDir("replays");

    /// <summary>One run's recordings, by the run's id.</summary>
    public static ReplayRun? LoadRun(long startTime) => LoadRunFrom(Path.Combine(ProfileRoot(), startTime.ToString()));

    /// <summary>
    /// One run's recordings; <c>null</c> when it has none, or when its index will not read - that
    /// is reported as a warning.
    /// </summary>
    private static ReplayRun? LoadRunFrom(string dir)
    {
        string index = Path.Combine(dir, IndexFileName);
        if (!File.Exists(index))
            return null;

        try
        {
            // Deserialize gives null for a JSON null literal. Dir is not serialized, so it is
            // taken from the directory the index was read from.
            ReplayRun? run = JsonSerializer.Deserialize<ReplayRun>(File.ReadAllText(index));
            if (run != null)
                run.Dir = dir;
            return run;
        }
        catch (Exception ex)
        {
            Log.Warn($"[Backtrack] Unreadable replay index {index}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Every run that has a recording, newest recording first.</summary>
    public static List<ReplayRun> AllRuns()
    {
        try
        {
            string root = ProfileRoot();
            if (!Directory.Exists(root))
                return new List<ReplayRun>();

            // Runs whose index is missing or unreadable, and runs with no fights, are left out of
            // the list.
            return Directory.GetDirectories(root)
                .Select(LoadRunFrom)
                .OfType<ReplayRun>()
                .Where(r => r.Fights.Count > 0)
                .OrderByDescending(r => r.LastRecordedAt)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warn($"[Backtrack] Could not list the recorded fights: {ex.Message}");
            return new List<ReplayRun>();
        }
    }

    /// <summary>Whether any recording exists.</summary>
    public static bool Any() => AllRuns().Count > 0;

    /// <summary>
    /// Stores one fight of a run, next to the run's earlier recordings. When the run's directory is
    /// new, the recordings of old runs are pruned.
    /// </summary>
    public static void Record(CombatReplay replay, ReplayRun run, FightReplayInfo fight)
    {
        string dir = Path.Combine(ProfileRoot(), run.StartTime.ToString());

        // The on-disk index is the real one: it holds the fights recorded earlier.
        ReplayRun existing = LoadRunFrom(dir) ?? run;
        // Read before CreateDirectory, so it says whether the directory existed beforehand.
        bool created = !Directory.Exists(dir);
        Directory.CreateDirectory(dir);
        existing.Dir = dir;

        // Seats stored without names are replaced by the ones the given run carries.
        if (!ReferenceEquals(existing, run) && existing.Players is { } seats
            && seats.Any(p => p.Name.Length == 0) && run.Players is { } hostSeats)
        {
            // The whole seat list is replaced once any stored seat lacks a name.
            existing.Players = hostSeats;
        }

        // Example: NextSeq 7 gives seq 7 and file "007.mcr.gz", and NextSeq becomes 8. D3 only
        // pads, so seq 1000 gives four digits.
        fight.Seq = existing.NextSeq++;
        fight.File = $"{fight.Seq:D3}.mcr.gz";
        string file = Path.Combine(dir, fight.File);

        // The recording is written before the index, so a failed write leaves the index without an
        // entry for it.
        WriteRecording(file, replay, replay.events.Count);

        existing.Fights.Add(fight);
        SaveIndex(existing);

        Log.Info($"[Backtrack] Recorded the fight on floor {fight.Floor} ({fight.Encounter}, {fight.OutcomeLabel}, {fight.Events} events) as {file}");

        // Pruning runs only for a new run, after its first recording is safely stored.
        if (created)
            PruneRuns(dir);
    }

    /// <summary>
    /// Saves one recording, the first <paramref name="events"/> of its events, gzipped, through
    /// <see cref="DurableFile.Write"/>.
    /// </summary>
    internal static void WriteRecording(string path, CombatReplay replay, int events)
    {
        // The copy shares its lists with the original. Events is the same list when whole and a
        // copy when trimmed; GetRange throws unless events is between 0 and the count.
        var trimmed = new CombatReplay
        {
            version = replay.version,
            gitCommit = replay.gitCommit,
            modelIdHash = replay.modelIdHash,
            choiceIds = replay.choiceIds,
            rewardIds = replay.rewardIds,
            nextActionId = replay.nextActionId,
            nextChecksumId = replay.nextChecksumId,
            nextHookId = replay.nextHookId,
            serializableRun = replay.serializableRun,
            events = events == replay.events.Count ? replay.events : replay.events.GetRange(0, events),
        };

        var writer = new PacketWriter();
        // The buffer may be larger than the packet; only the first BytePosition bytes are written.
        writer.Write(trimmed);

        DurableFile.Write(path, file =>
        {
            // leaveOpen leaves the file stream to DurableFile. Disposing the gzip stream at the
            // end of the lambda writes the gzip footer before DurableFile finishes.
            using var gzip = new GZipStream(file, CompressionLevel.Optimal, leaveOpen: true);
            gzip.Write(writer.Buffer.AsSpan(0, writer.BytePosition));
        });
    }

    /// <summary>Reads a recording back.</summary>
    internal static CombatReplay ReadRecording(string path)
    {
        using var file = File.OpenRead(path);
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var memory = new MemoryStream();

        gzip.CopyTo(memory);
        return Read(memory.ToArray());
    }

    /// <summary>Whether a recording can be played on this version of the game - and why not, when it can't.</summary>
    public static bool CanPlay(FightReplayInfo fight, out string why)
    {
        why = "";

        // The content hash alone decides; the game version below only shapes the message.
        if (fight.ModelIdHash == ModelIdSerializationCache.Hash)
            return true;

        // The cards and powers a recording names are numbered as they were when it was made. Playing
        // one of them on other content would name whatever happens to sit at the recorded index.
        string current = ReleaseInfoManager.Instance.ReleaseInfo?.Version ?? "this version";
        // The version is named only when the recording has one and it differs from the current
        // one; otherwise the cause is given as different content.
        why = fight.GameVersion.Length > 0 && fight.GameVersion != current
            ? $"recorded on game version {fight.GameVersion}, so it can't be played on {current}"
            : "recorded with different game content (another game version or content mods), so it can't be played now";
        return false;
    }

    /// <summary>Reads a recording back from its bytes.</summary>
    public static CombatReplay Read(byte[] packet)
    {
        var reader = new PacketReader();
        reader.Reset(packet);

        return reader.Read<CombatReplay>();
    }

    /// <summary>The unpacked bytes of one recording.</summary>
    public static byte[] ReadBytes(ReplayRun run, FightReplayInfo fight)
    {
        using var file = File.OpenRead(Path.Combine(run.Dir, fight.File));
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var memory = new MemoryStream();

        gzip.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>Drops a run's recordings.</summary>
    public static void DeleteRun(long startTime)
    {
        string dir = Path.Combine(ProfileRoot(), startTime.ToString());
        if (!Directory.Exists(dir))
            return;

        Directory.Delete(dir, recursive: true);
        Log.Info($"[Backtrack] Deleted the recorded fights of run {startTime}");
    }

    private static void SaveIndex(ReplayRun run) =>
        DurableFile.WriteText(Path.Combine(run.Dir, IndexFileName), JsonSerializer.Serialize(run, IndexJson));

    private const string IndexFileName = "fights.json";
    private static readonly JsonSerializerOptions IndexJson = new() { WriteIndented = true };

    /// <summary>
    /// Drops the recordings of old runs. Runs still sitting in a save slot are kept, and so are runs
    /// that have a checkpoint but no history file. Of the others, all but
    /// <see cref="BacktrackConfig.RunsToKeep"/> minus one are dropped, oldest-written first;
    /// <paramref name="keep"/> itself is never dropped.
    /// </summary>
    private static void PruneRuns(string keep)
    {
        try
        {
            // Either slot may have no run; those null entries never match a parsed start time.
            long?[] inSlots = { GameSaves.SlotStartTime(multiplayer: false), GameSaves.SlotStartTime(multiplayer: true) };

            // Directories whose names are not numbers are never dropped. Skip counts keep as one
            // of the runs kept: with RunsToKeep 5, the four newest others survive.
            foreach (string dir in Directory.GetDirectories(Path.GetDirectoryName(keep)!)
                         .Where(d => d != keep)
                         .Where(d => long.TryParse(Path.GetFileName(d), out long startTime)
                             && !(inSlots.Contains(startTime)
                                  || (CheckpointStore.LoadRun(startTime) != null && !GameSaves.HistoryExists(startTime))))
                         .OrderByDescending(Directory.GetLastWriteTimeUtc)
                         .Skip(BacktrackConfig.Current.RunsToKeep - 1))
            {
                // A delete that throws ends the whole pass, and the failure is logged as a warning
                // below.
                Directory.Delete(dir, recursive: true);
                Log.Info($"[Backtrack] Dropped the recorded fights of old run {Path.GetFileName(dir)}");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"[Backtrack] Pruning old recorded fights failed: {ex.Message}");
        }
    }
}
