// Stands in for the game's save system: profiles under user://, the file store, run/progress/history saves and their JSON.
using System.Text.Json;
using System.Text.Json.Serialization;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves.Managers;
using MegaCrit.Sts2.Core.Settings;

namespace MegaCrit.Sts2.Core.Saves
{
    /// <summary>Reads and writes save files by their user:// path.</summary>
    public interface ISaveStore
    {
        bool FileExists(string path);
        string? ReadFile(string path);
        void WriteFile(string path, string content);
        void DeleteFile(string path);
    }

    /// <summary>The store over real files: user:// paths go to the Godot user folder.</summary>
    public sealed class FileSaveStore : ISaveStore
    {
        static string Real(string path) => Godot.ProjectSettings.GlobalizePath(path);
        public bool FileExists(string path) => File.Exists(Real(path));
        public string? ReadFile(string path) => File.Exists(Real(path)) ? File.ReadAllText(Real(path)) : null;
        public void WriteFile(string path, string content)
        {
            var real = Real(path);
            Directory.CreateDirectory(Path.GetDirectoryName(real)!);
            File.WriteAllText(real + ".tmp", content);
            File.Move(real + ".tmp", real, overwrite: true);
        }
        public void DeleteFile(string path) { if (File.Exists(Real(path))) File.Delete(Real(path)); }
    }

    public enum ReadSaveStatus { Success, FileNotFound, FileEmpty, JsonError, Invalid }

    public sealed class ReadSaveResult<T>
    {
        public bool Success { get; init; }
        public T? SaveData { get; init; }
        public ReadSaveStatus Status { get; init; }
        public string? ErrorMessage { get; init; }
    }

    public static class UserDataPathProvider
    {
        /// <summary>True while mods are loaded: saves then go to the modded profiles.</summary>
        public static bool IsRunningModded { get; set; }
        public static string GetProfileScopedBasePath(int profileId) =>
            IsRunningModded ? $"user://modded/profile{profileId}" : $"user://profile{profileId}";
    }

    public enum GameMode { Standard, Daily, Custom, CustomAscension }

    public static class JsonSerializationUtility
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(), new ModelIdJsonConverter(), new LocStringJsonConverter() },
        };

        public static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Options);

        public static ReadSaveResult<T> FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new() { Status = ReadSaveStatus.FileEmpty, ErrorMessage = "empty" };
            try
            {
                var data = JsonSerializer.Deserialize<T>(json, Options);
                return data == null
                    ? new() { Status = ReadSaveStatus.Invalid, ErrorMessage = "null document" }
                    : new() { Success = true, SaveData = data, Status = ReadSaveStatus.Success };
            }
            catch (Exception e) { return new() { Status = ReadSaveStatus.JsonError, ErrorMessage = e.Message }; }
        }
    }

    sealed class ModelIdJsonConverter : JsonConverter<ModelId>
    {
        public override ModelId? Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) =>
            reader.TokenType == JsonTokenType.Null ? null : ModelId.Deserialize(reader.GetString()!);
        public override void Write(Utf8JsonWriter writer, ModelId value, JsonSerializerOptions o) => writer.WriteStringValue(value.ToString());
    }

    sealed class LocStringJsonConverter : JsonConverter<Localization.LocString>
    {
        public override Localization.LocString? Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            using var doc = JsonDocument.ParseValue(ref reader);
            var r = doc.RootElement;
            return new(r.GetProperty("table").GetString()!, r.GetProperty("key").GetString()!);
        }
        public override void Write(Utf8JsonWriter writer, Localization.LocString value, JsonSerializerOptions o)
        {
            writer.WriteStartObject();
            writer.WriteString("key", value.LocEntryKey);
            writer.WriteString("table", value.LocTable);
            writer.WriteEndObject();
        }
    }

    public sealed class DeserializationContext { }

    /// <summary>The profile's progress file: what the player has seen and how runs went.</summary>
    public sealed class SerializableProgress
    {
        public int SchemaVersion { get; set; } = 1;
        public List<string> SeenRelics { get; set; } = new();
        public List<string> SeenPotions { get; set; } = new();
        public int RunsStarted { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int Abandons { get; set; }
        public int FightsWon { get; set; }
    }

    public sealed class ProgressState
    {
        public HashSet<string> SeenRelics { get; } = new();
        public HashSet<string> SeenPotions { get; } = new();
        public int RunsStarted, Wins, Losses, Abandons, FightsWon;
        public SerializableProgress ToSerializable() => new()
        {
            SeenRelics = SeenRelics.Order(StringComparer.Ordinal).ToList(),
            SeenPotions = SeenPotions.Order(StringComparer.Ordinal).ToList(),
            RunsStarted = RunsStarted, Wins = Wins, Losses = Losses, Abandons = Abandons, FightsWon = FightsWon,
        };
        public static ProgressState FromSerializable(SerializableProgress s, DeserializationContext context)
        {
            var p = new ProgressState { RunsStarted = s.RunsStarted, Wins = s.Wins, Losses = s.Losses, Abandons = s.Abandons, FightsWon = s.FightsWon };
            p.SeenRelics.UnionWith(s.SeenRelics);
            p.SeenPotions.UnionWith(s.SeenPotions);
            return p;
        }
    }

    /// <summary>A finished run's summary, written to the profile's history folder as &lt;start_time&gt;.run.</summary>
    public sealed class RunHistory
    {
        public long StartTime { get; set; }
        public long RunTime { get; set; }
        public bool Win { get; set; }
        public bool WasAbandoned { get; set; }
        public ModelId? KilledByEncounter { get; set; }
        public int Ascension { get; set; }
        public int FloorReached { get; set; }
        public List<MegaCrit.Sts2.Core.Saves.Runs.SerializablePlayer> Players { get; set; } = new();
        public List<List<MegaCrit.Sts2.Core.Runs.History.MapPointHistoryEntry>> MapPointHistory { get; set; } = new();
    }

    public sealed class SaveManager
    {
        public static SaveManager Instance { get; private set; } = new();

        private ISaveStore _saveStore;
        private ProgressSaveManager _progressSaveManager;
        private Task? _currentRunSaveTask;

        public SaveManager(ISaveStore? store = null)
        {
            _saveStore = store ?? new FileSaveStore();
            _progressSaveManager = new ProgressSaveManager(_saveStore);
        }

        /// <summary>Raised after each run save, once the slot file is written.</summary>
        public event Action? Saved;

        public int CurrentProfileId { get; private set; } = 1;
        public bool IsProfileInitialized { get; private set; }
        public PrefsSave PrefsSave { get; private set; } = new();
        public SettingsSave SettingsSave { get; private set; } = new();
        public ProgressState Progress { get; set; } = new();
        public Task? CurrentRunSaveTask => _currentRunSaveTask;

        /// <summary>Reads the profile's progress (runs after mods loaded, so the profile is the right one).</summary>
        public void InitializeProfile(int profileId = 1)
        {
            CurrentProfileId = profileId;
            Progress = _progressSaveManager.Load(profileId);
            IsProfileInitialized = true;
            Log.Info($"Profile {profileId} at {UserDataPathProvider.GetProfileScopedBasePath(profileId)}");
        }

        static string SlotName(bool multiplayer) => multiplayer ? "current_run_mp.save" : "current_run.save";
        string SlotPath(bool multiplayer) => RunSaveManager.GetRunSavePath(CurrentProfileId, SlotName(multiplayer));

        public bool HasRunSave(bool multiplayer = false) => _saveStore.FileExists(SlotPath(multiplayer));

        /// <summary>Writes the run to its slot (the old file becomes .backup), then raises Saved.</summary>
        public void SaveRun(SerializableRun save, bool multiplayer)
        {
            var path = SlotPath(multiplayer);
            var json = JsonSerializationUtility.ToJson(save);
            if (_saveStore.FileExists(path) && _saveStore.ReadFile(path) is { Length: > 0 } old) _saveStore.WriteFile(path + ".backup", old);
            _saveStore.WriteFile(path, json);
            _currentRunSaveTask = Task.CompletedTask;
            Log.Info($"Saved the run to {path}");
            Saved?.Invoke();
        }

        /// <summary>Save and Quit: the slot's run is written again, stamped with the quitting time, run time and reload count.</summary>
        public void SaveRunAgain(bool multiplayer, long runTime, int numReloads)
        {
            if (LoadSlot(SlotPath(multiplayer)).SaveData is not { } save) return;
            (save.SaveTime, save.RunTime, save.NumReloads) = (DateTimeOffset.UtcNow.ToUnixTimeSeconds(), runTime, numReloads);
            SaveRun(save, multiplayer);
        }

        public ReadSaveResult<SerializableRun> LoadRunSave() => LoadSlot(SlotPath(false));

        public ReadSaveResult<SerializableRun> LoadAndCanonicalizeMultiplayerRunSave(ulong localPlayerId)
        {
            var result = LoadSlot(SlotPath(true));
            // The local player's entry goes first, as the game lists the local player first.
            if (result.SaveData is { } save && save.Players.FindIndex(p => p.NetId == localPlayerId) is > 0 and var i)
            {
                var me = save.Players[i];
                save.Players.RemoveAt(i);
                save.Players.Insert(0, me);
            }
            return result;
        }

        /// <summary>The slot file, or its backup when the file is missing or unreadable.</summary>
        ReadSaveResult<SerializableRun> LoadSlot(string path)
        {
            ReadSaveResult<SerializableRun>? first = null;
            foreach (var candidate in new[] { path, path + ".backup" })
            {
                if (!_saveStore.FileExists(candidate)) { first ??= new() { Status = ReadSaveStatus.FileNotFound, ErrorMessage = candidate }; continue; }
                var result = JsonSerializationUtility.FromJson<SerializableRun>(_saveStore.ReadFile(candidate) ?? "");
                if (result.Success) return result;
                first ??= result;
            }
            return first!;
        }

        public void DeleteCurrentRun() => DeleteSlot(false);
        public void DeleteCurrentMultiplayerRun() => DeleteSlot(true);
        void DeleteSlot(bool multiplayer)
        {
            var path = SlotPath(multiplayer);
            _saveStore.DeleteFile(path);
            _saveStore.DeleteFile(path + ".backup");
        }

        /// <summary>Writes a finished run to the history folder as &lt;start_time&gt;.run.</summary>
        public void SaveRunHistory(RunHistory history)
        {
            var path = RunHistorySaveManager.GetHistoryPath(CurrentProfileId) + "/" + history.StartTime + ".run";
            _saveStore.WriteFile(path, JsonSerializationUtility.ToJson(history));
            Log.Info($"Run history written to {path}");
        }

        public void MarkRelicAsSeen(RelicModel relic) { if (Progress.SeenRelics.Add(relic.Id.ToString())) SaveProgress(); }
        public void MarkPotionAsSeen(PotionModel potion) { if (Progress.SeenPotions.Add(potion.Id.ToString())) SaveProgress(); }
        public void SaveProgress() => _progressSaveManager.Save(CurrentProfileId, Progress);
    }
}

namespace MegaCrit.Sts2.Core.Saves.Managers
{
    public static class RunSaveManager
    {
        public static string GetRunSavePath(int profileId, string fileName) =>
            $"{UserDataPathProvider.GetProfileScopedBasePath(profileId)}/saves/{fileName}";
    }

    public static class RunHistorySaveManager
    {
        public static string GetHistoryPath(int profileId) =>
            $"{UserDataPathProvider.GetProfileScopedBasePath(profileId)}/saves/history";
    }

    public sealed class ProgressSaveManager(ISaveStore store)
    {
        private ISaveStore _saveStore = store;
        static string PathOf(int profileId) => $"{UserDataPathProvider.GetProfileScopedBasePath(profileId)}/saves/progress.save";

        public ProgressState Load(int profileId)
        {
            var path = PathOf(profileId);
            if (_saveStore.FileExists(path) && JsonSerializationUtility.FromJson<SerializableProgress>(_saveStore.ReadFile(path) ?? "") is { Success: true, SaveData: { } s })
                return ProgressState.FromSerializable(s, new DeserializationContext());
            return new ProgressState();
        }

        public void Save(int profileId, ProgressState progress) =>
            _saveStore.WriteFile(PathOf(profileId), JsonSerializationUtility.ToJson(progress.ToSerializable()));
    }
}

namespace MegaCrit.Sts2.Core.Saves.Validation
{
    /// <summary>Checks a loaded run save before the game uses it.</summary>
    public static class SaveValidator
    {
        public static string? Problem(SerializableRun save) =>
            save.Players.Count == 0 ? "no players" : save.CurrentActIndex < 0 || save.CurrentActIndex >= Math.Max(1, save.Acts.Count) ? "bad act index" : null;
    }
}
