/*
 * Holds the on-disk index of one run: run metadata, a flat list of checkpoint entries linked
 * through Parent seq numbers, and a Head that names the current entry. CheckpointInfo.Describe
 * builds an entry from a game save, taking floor, room type, the local player's stats and a
 * per-player summary when several players are present. The label properties turn those stored
 * fields into display text. CurrentTimeline follows Head back through Parent links to list the
 * active branch.
 */
using System.Text.Json.Serialization;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Platform;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Saves.Runs;

namespace Backtrack;

// captured_at on checkpoints is epoch seconds.
internal sealed class RunIndex
{
    [JsonPropertyName("start_time")] public long StartTime { get; set; }
    [JsonPropertyName("character")] public string Character { get; set; } = "";
    [JsonPropertyName("ascension")] public int Ascension { get; set; }
    [JsonPropertyName("game_mode")] public string GameMode { get; set; } = "";
    [JsonPropertyName("multiplayer")] public bool Multiplayer { get; set; }
    [JsonPropertyName("players")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<RunPlayer>? Players { get; set; }
    [JsonPropertyName("head")] public int? Head { get; set; }
    [JsonPropertyName("next_seq")] public int NextSeq { get; set; }
    [JsonPropertyName("pinned_shops")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PinnedShop>? PinnedShops { get; set; }
    [JsonPropertyName("checkpoints")] public List<CheckpointInfo> Checkpoints { get; set; } = new();

    [JsonIgnore] public string Dir { get; set; } = "";

    /// <summary>
    /// Returns 0 for a run with no checkpoints, because Max would throw on an empty list.
    /// </summary>
    [JsonIgnore]
    public long LastCapturedAt => Checkpoints.Count == 0 ? 0 : Checkpoints.Max(c => c.CapturedAt);

    /// <summary>
    /// Falls back to the highest seq when Head is null or names a seq that is no longer listed, and
    /// returns null only when the list is empty.
    /// </summary>
    [JsonIgnore]
    public CheckpointInfo? Latest => Find(Head) ?? Checkpoints.MaxBy(c => c.Seq);

    /// <summary>
    /// With two or more players, joins their characters, for example "A + ?", where "?" marks an
    /// empty character; otherwise it uses the run's own Character.
    /// </summary>
    [JsonIgnore]
    public string Title => Players is { Count: > 1 } p
        ? string.Join(" + ", p.Select(q => q.Character.Length > 0 ? q.Character : "?")) : Character;

    /// <summary>
    /// Leaves out the first player and names the rest, using the character when a name is empty; it
    /// is empty for runs with fewer than two players.
    /// </summary>
    [JsonIgnore]
    public string Companions => Players is { Count: > 1 } p
        ? string.Join(", ", p.Skip(1).Select(q => q.Name.Length > 0 ? q.Name : q.Character)) : "";

    /// <summary>
    /// A null seq gives null, and when seq numbers repeat, the first matching entry wins.
    /// </summary>
    public CheckpointInfo? Find(int? seq) => seq is int s ? Checkpoints.FirstOrDefault(c => c.Seq == s) : null;

    // Newest first, ending at the first seq the pointer reaches twice.
    public List<CheckpointInfo> CurrentTimeline()
    {
        // Worked trace: Head 3 whose parent is 5, and 5 whose parent is 3, yields [3, 5], because
        // seen.Add fails on the second 3. A parent seq that is not in the list also ends the walk.
        var timeline = new List<CheckpointInfo>();
        var seen = new HashSet<int>();
        for (var c = Find(Head); c != null && seen.Add(c.Seq); c = Find(c.Parent))
            timeline.Add(c);
        return timeline;
    }
}

/// <summary>
/// Describes one participant in the run-level list that Title and Companions read.
/// </summary>
internal sealed class RunPlayer
{
    [JsonPropertyName("net_id")] public ulong NetId { get; set; }
    [JsonPropertyName("character")] public string Character { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// <summary>
/// Records the shop stock pinned to one map coordinate (column and row) in one act, kept as four
/// separate item lists.
/// </summary>
internal sealed class PinnedShop
{
    [JsonPropertyName("act_index")] public int ActIndex { get; set; }
    [JsonPropertyName("col")] public int Col { get; set; }
    [JsonPropertyName("row")] public int Row { get; set; }

    [JsonPropertyName("cards")] public List<PinnedItem> Cards { get; set; } = new();
    [JsonPropertyName("colorless")] public List<PinnedItem> Colorless { get; set; } = new();
    [JsonPropertyName("relics")] public List<PinnedItem> Relics { get; set; } = new();
    [JsonPropertyName("potions")] public List<PinnedItem> Potions { get; set; } = new();
}

internal sealed class PinnedItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("cost")] public int Cost { get; set; }
    [JsonPropertyName("on_sale")] public bool OnSale { get; set; }
}

internal sealed class CheckpointPlayer
{
    [JsonPropertyName("net_id")] public ulong NetId { get; set; }
    [JsonPropertyName("character")] public string Character { get; set; } = "";
    [JsonPropertyName("hp")] public int Hp { get; set; }
    [JsonPropertyName("max_hp")] public int MaxHp { get; set; }
    [JsonPropertyName("gold")] public int Gold { get; set; }
}

// point_type is a MapPointType name or ActStart; finished_room_type is set only when the
// room was saved as already finished.
internal sealed class CheckpointInfo
{
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
    [JsonPropertyName("seq")] public int Seq { get; set; }
    /// <summary>
    /// Seq of the checkpoint this one follows; null marks a root and ends CurrentTimeline's walk.
    /// </summary>
    [JsonPropertyName("parent")] public int? Parent { get; set; }
    [JsonPropertyName("captured_at")] public long CapturedAt { get; set; }
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("players")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<CheckpointPlayer>? Players { get; set; }

    [JsonPropertyName("act_index")] public int ActIndex { get; set; }
    [JsonPropertyName("floor")] public int Floor { get; set; }
    [JsonPropertyName("act_title")] public string ActTitle { get; set; } = "";
    [JsonPropertyName("point_type")] public string PointType { get; set; } = "";
    [JsonPropertyName("finished_room_type")] public string? FinishedRoomType { get; set; }
    [JsonPropertyName("hp")] public int Hp { get; set; }
    [JsonPropertyName("max_hp")] public int MaxHp { get; set; }
    [JsonPropertyName("gold")] public int Gold { get; set; }
    [JsonPropertyName("deck_size")] public int DeckSize { get; set; }
    [JsonPropertyName("relic_count")] public int RelicCount { get; set; }
    [JsonPropertyName("potions")] public List<string> Potions { get; set; } = new();

    public static CheckpointInfo Describe(SerializableRun save)
    {
        var severalPlayers = save.Players.Count > 1;
        // CapturedAt is the time Describe runs, not a time taken from the save.
        var info = new CheckpointInfo
        {
            CapturedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            SchemaVersion = save.SchemaVersion,
            ActIndex = save.CurrentActIndex,
            Floor = FloorOf(save),
            PointType = PointTypeOf(save),
            FinishedRoomType = save.PreFinishedRoom is { IsPreFinished: true } fr ? fr.RoomType.ToString() : null,
        };

        // ElementAtOrDefault keeps an out-of-range act index from throwing; if no title resolves,
        // the label is one-based, so index 1 gives "Act 2".
        var act = save.Acts.ElementAtOrDefault(save.CurrentActIndex);
        info.ActTitle = Title<ActModel>(act?.Id, m => m.Title.GetFormattedText()) ?? $"Act {save.CurrentActIndex + 1}";

        var me = LocalPlayer(save);
        // A save with no players leaves hp, gold and counts at zero and Potions empty.
        if (me != null)
        {
            info.Hp = me.CurrentHp;
            info.MaxHp = me.MaxHp;
            info.Gold = me.Gold;
            info.DeckSize = me.Deck.Count;
            info.RelicCount = me.Relics.Count;
            // Potions are sorted by slot, and each name falls back from the model title to the raw
            // id entry, then to "?".
            info.Potions = me.Potions.OrderBy(p => p.SlotIndex)
                .Select(p => Title<PotionModel>(p.Id, m => m.Title.GetFormattedText()) ?? p.Id?.Entry ?? "?")
                .ToList();
        }

        // The local player first, as the window's rows expect (it skips the first entry, shown
        // on the line above); the others keep the save's order.
        if (severalPlayers)
            info.Players = save.Players.OrderBy(p => ReferenceEquals(p, me) ? 0 : 1).Select(p => new CheckpointPlayer
            {
                NetId = p.NetId,
                Character = CharacterTitle(p.CharacterId),
                Hp = p.CurrentHp,
                MaxHp = p.MaxHp,
                Gold = p.Gold,
            }).ToList();
        return info;
    }

    // In multiplayer, picks the player whose NetId matches the local platform id.
    // Falls back to Players[0] when there is no match or the lookup fails.
    public static SerializablePlayer? LocalPlayer(SerializableRun save)
    {
        // Single-player saves skip the platform lookup and take the first player directly.
        if (save.Players.Count > 1)
        {
            try
            {
                var me = PlatformUtil.GetLocalPlayerId(save.PlatformType);
                if (save.Players.FirstOrDefault(p => p.NetId == me) is { } p) return p;
            }
            catch { /* fall back to players[0] */ }
        }
        return save.Players.FirstOrDefault();
    }

    public static string CharacterTitle(ModelId? id) =>
        Title<CharacterModel>(id, m => m.Title.GetFormattedText()) ?? id?.Entry ?? "";

    /// <summary>
    /// Adds the coordinates visited in the current act to the floor counts of each earlier act,
    /// requesting the multiplayer count when there are several players. Example: two earlier acts
    /// of 17 floors each plus 4 visited coordinates give 38. An act with a null or unknown id adds
    /// 0, and the loop never reads past Acts.Count.
    /// </summary>
    private static int FloorOf(SerializableRun save)
    {
        var floor = save.VisitedMapCoords.Count;
        for (var i = 0; i < save.CurrentActIndex && i < save.Acts.Count; i++)
        {
            var act = save.Acts[i].Id != null ? ModelDb.GetByIdOrNull<ActModel>(save.Acts[i].Id!) : null;
            floor += act?.GetNumberOfFloors(save.Players.Count > 1) ?? 0;
        }
        return floor;
    }

    private static string PointTypeOf(SerializableRun save)
    {
        // No visited coordinate yet means the save sits at the start of the act.
        if (save.VisitedMapCoords.Count == 0) return "ActStart";
        var here = save.VisitedMapCoords[^1];
        var map = save.Acts.ElementAtOrDefault(save.CurrentActIndex)?.SavedMap;
        // Returns "Unassigned" when the act or its saved map is missing.
        if (map == null) return "Unassigned";

        // The boss, second boss and starting points are held apart from Points, so they are
        // appended so that the last coordinate can match them too. Any of them may be null, which
        // the filter skips.
        var points = map.Points.Append(map.BossPoint).Append(map.SecondBossPoint).Append(map.StartingPoint);
        var hit = points.FirstOrDefault(p => p != null && p.Coord.col == here.col && p.Coord.row == here.row);
        // A coordinate that matches no point also reads as Unassigned.
        return (hit?.PointType ?? MapPointType.Unassigned).ToString();
    }

    /// <summary>
    /// Returns null for a null id, an unknown id, or any exception from the lookup or the title
    /// delegate, so callers can chain fallbacks with ??.
    /// </summary>
    private static string? Title<T>(ModelId? id, Func<T, string> title) where T : AbstractModel
    {
        try { return id != null && ModelDb.GetByIdOrNull<T>(id) is { } m ? title(m) : null; }
        catch { return null; }
    }

    [JsonIgnore]
    public string FloorLabel => $"Floor {Floor}";

    /// <summary>
    /// A set FinishedRoomType takes priority: Elite gives "Elite · won", and Boss gives "Boss ·
    /// defeated". Any other finished type is labelled by PointType, so a finished room on a Shop
    /// point reads "Merchant · done". Without it, combat points read "before the fight" and all
    /// others read "arrival".
    /// </summary>
    [JsonIgnore]
    public string RoomLabel => FinishedRoomType switch
    {
        "Monster" or "Elite" => $"{RoomName(FinishedRoomType)} · won",
        "Boss" => "Boss · defeated",
        { } done => $"{RoomName(PointType)} · done",
        null => PointType switch
        {
            "ActStart" => "Act start",
            "Monster" or "Elite" or "Boss" => $"{RoomName(PointType)} · before the fight",
            var open => $"{RoomName(open)} · arrival",
        },
    };

    /// <summary>
    /// Maps internal type names to display names, and any other name passes through unchanged.
    /// </summary>
    private static string RoomName(string type) => type switch
    {
        "Unknown" => "Unknown (?)",
        "Shop" => "Merchant",
        "RestSite" => "Rest Site",
        "Unassigned" => "Room",
        var other => other,
    };
}
