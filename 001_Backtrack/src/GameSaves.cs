using System;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Managers;

namespace Backtrack;

// Reading the game's own save files: the slots it keeps the run in, and the
// paths of its local run history.
internal static class GameSaves
{
    // The game's save store, read from SaveManager's private field.
    public static ISaveStore Store =>
        Traverse.Create(SaveManager.Instance).Field<ISaveStore>("_saveStore").Value
        ?? throw new InvalidOperationException("SaveManager._saveStore not found; this game version is not supported");

    // The game's own run slot in the profile directory: current_run.save, or
    // current_run_mp.save for multiplayer.
    public static string SlotPath(bool multiplayer) =>
        GameCompat.RunSavePath(SaveManager.Instance.CurrentProfileId,
            multiplayer ? "current_run_mp.save" : "current_run.save");

    // The slot's content: the current file, or failing that its backup,
    // non-empty only.
    public static string? ReadSlot(bool multiplayer)
    {
        var store = Store;
        string path = SlotPath(multiplayer);
        // The backup is read only when the main file is missing or empty.
        foreach (var candidate in new[] { path, path + ".backup" })
        {
            if (!store.FileExists(candidate)) continue;
            string? content = store.ReadFile(candidate);
            if (content != null && content.Length > 0) return content;
        }
        return null;
    }

    // A run's start time: the key of its game history entry.
    public static long? SlotStartTime(bool multiplayer)
    {
        // Any failure, whether the store, the path lookup or malformed JSON, yields null.
        try
        {
            if (ReadSlot(multiplayer) is not { } json) return null;
            return StartTimeOf(json);
        }
        catch (Exception) { return null; }
    }

    // The top-level "start_time" of the game's save JSON.
    public static long? StartTimeOf(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // Null when "start_time" is missing or is not a whole number that fits in a long.
        return doc.RootElement.TryGetProperty("start_time", out var v) && v.TryGetInt64(out var t)
            ? t : null;
    }

    // A run's history files under the game's own directory, named by the run's
    // start time; suffix ".run" for the summaries.
    public static string HistoryPath(long startTime, string suffix = ".run") =>
        Path.Combine(GameCompat.HistoryPath(SaveManager.Instance.CurrentProfileId), startTime + suffix);

    // Whether the game itself has the run's history.
    public static bool HistoryExists(long startTime)
    {
        // A failed lookup counts as no history.
        try { return Store.FileExists(HistoryPath(startTime)); }
        catch (Exception) { return false; }
    }
}
