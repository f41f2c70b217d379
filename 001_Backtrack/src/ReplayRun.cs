using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Backtrack;

/// <summary>
/// One run, with the fights that were recorded during it.
///
/// A run's recordings are stored in their own directory, next to its <c>fights.json</c> index.
/// </summary>
internal sealed class ReplayRun
{
    /// <summary>The run's id, and the name of its directory.</summary>
    [JsonPropertyName("start_time")]
    public long StartTime { get; set; }

    /// <summary>
    /// Used as the title whenever Players has fewer than two seats.
    /// </summary>
    [JsonPropertyName("character")]
    public string Character { get; set; } = "";

    [JsonPropertyName("ascension")]
    public int Ascension { get; set; }

    [JsonPropertyName("multiplayer")]
    public bool Multiplayer { get; set; }

    /// <summary>The seats of a co-op run - null for a run written without them, meaning a single-player one.</summary>
    [JsonPropertyName("players")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<RunPlayer>? Players { get; set; }

    /// <summary>
    /// An index without a "fights" property reads back as an empty list.
    /// </summary>
    [JsonPropertyName("fights")]
    public List<FightReplayInfo> Fights { get; set; } = new();

    /// <summary>The order the next recording gets - the file name on disk is derived from it.</summary>
    [JsonPropertyName("next_seq")]
    public int NextSeq { get; set; }

    /// <summary>
    /// 0 for a run with no fights; AllRuns leaves those out before ordering by this.
    /// </summary>
    [JsonIgnore]
    public long LastRecordedAt => Fights.Count == 0 ? 0 : Fights.Max(f => f.RecordedAt);

    /// <summary>The most recently recorded fight.</summary>
    [JsonIgnore] public FightReplayInfo Latest => Fights.MaxBy(f => f.Seq)!;

    /// <summary>The characters playing - just the host for a single-player run.</summary>
    [JsonIgnore]
    public string Title => Players is { Count: > 1 } players
        ? string.Join(" + ", players.Select(p => p.Character.Length > 0 ? p.Character : "?"))
        : Character;

    /// <summary>The guests of a co-op run, by name - empty for a single-player run.</summary>
    [JsonIgnore]
    public string Companions => Players is { Count: > 1 } players
        ? string.Join(", ", players.Skip(1).Select(p => p.Name.Length > 0 ? p.Name : p.Character))
        : "";

    /// <summary>The seat with the given net id, by name or else by character - empty when there is none.</summary>
    public string PlayerLabel(ulong netId) => Players?.FirstOrDefault(p => p.NetId == netId) is { } seat
        ? (seat.Name.Length > 0 ? seat.Name : seat.Character)
        : "";

    /// <summary>The directory the recordings live in.</summary>
    [JsonIgnore] public string Dir { get; set; } = "";
}
