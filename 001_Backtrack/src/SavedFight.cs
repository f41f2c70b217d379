/*
 * Describes the JSON shape of one fight kept on disk: each stored property maps to a snake_case
 * key through System.Text.Json attributes, and Label is derived from Point rather than stored.
 */
using System.Text.Json.Serialization;

namespace Backtrack;

/// <summary>
/// A fight kept on disk, with the turn marks that can be gone back to.
/// </summary>
internal sealed class SavedFight
{
    [JsonPropertyName("start_time")]
    public long StartTime { get; set; }

    [JsonPropertyName("multiplayer")]
    public bool Multiplayer { get; set; }

    [JsonPropertyName("floor")]
    public int Floor { get; set; }

    [JsonPropertyName("turn_open")]
    public bool TurnOpen { get; set; }

    [JsonPropertyName("run_time")]
    public long RunTime { get; set; }

    /// <summary>
    /// Left out of the written JSON when null, so a fight with no event choices writes no
    /// event_choices key at all.
    /// </summary>
    [JsonPropertyName("event_choices")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string> EventChoices { get; set; }

    [JsonPropertyName("saved_at")]
    public long SavedAt { get; set; }

    [JsonPropertyName("model_id_hash")]
    public uint ModelIdHash { get; set; }

    [JsonIgnore]
    public string Label => Point.Label;

    [JsonPropertyName("room_hash")]
    public string RoomHash { get; set; } = "";

    [JsonPropertyName("encounter")]
    public string Encounter { get; set; } = "";

    /// <summary>
    /// Starts as a fresh TurnMark, so Label has a Point to read even when the JSON has no point
    /// key.
    /// </summary>
    [JsonPropertyName("point")]
    public TurnMark Point { get; set; } = new TurnMark();

    [JsonPropertyName("turns")]
    public List<TurnMark> Turns { get; set; } = new List<TurnMark>();

    [JsonPropertyName("points")]
    public List<TurnMark> Points { get; set; } = new List<TurnMark>();

    [JsonPropertyName("game_version")]
    public string GameVersion { get; set; } = "";
}
