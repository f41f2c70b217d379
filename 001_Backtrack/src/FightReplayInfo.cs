using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Backtrack;

/// <summary>
/// One recorded fight of a run.
/// </summary>
internal sealed class FightReplayInfo
{
    /// <summary>The order the fight was recorded in.</summary>
    [JsonPropertyName("seq")]
    public int Seq { get; set; }

    /// <summary>When the fight was recorded, so <see cref="ReplayRun.LastRecordedAt"/> can say when the run was last played.</summary>
    [JsonPropertyName("recorded_at")]
    public long RecordedAt { get; set; }

    [JsonPropertyName("floor")]
    public int Floor { get; set; }

    [JsonPropertyName("act_index")]
    public int ActIndex { get; set; }

    [JsonPropertyName("act_title")]
    public string ActTitle { get; set; } = "";

    [JsonPropertyName("encounter")]
    public string Encounter { get; set; } = "";

    [JsonPropertyName("encounter_id")]
    public string EncounterId { get; set; } = "";

    [JsonPropertyName("room_type")]
    public string RoomType { get; set; } = "";

    [JsonPropertyName("won")]
    public bool Won { get; set; }

    [JsonPropertyName("turns")]
    public int Turns { get; set; }

    /// <summary>
    /// OutcomeLabel reads this rather than Turns.
    /// </summary>
    [JsonPropertyName("last_turn_number")]
    public int LastTurnNumber { get; set; }

    [JsonPropertyName("hp_before")]
    public int HpBefore { get; set; }

    [JsonPropertyName("hp_after")]
    public int HpAfter { get; set; }

    [JsonPropertyName("max_hp")]
    public int MaxHp { get; set; }

    /// <summary>Who was at the controls when the fight was recorded.</summary>
    [JsonPropertyName("local_net_id")]
    public ulong LocalNetId { get; set; }

    /// <summary>The game version the recording was made under.</summary>
    [JsonPropertyName("game_version")]
    public string GameVersion { get; set; } = "";

    /// <summary>
    /// The content hash the recording was made under: the ids it names - cards, powers, the encounter
    /// itself - are laid out as the recording's own game has them, so a replay whose hash differs
    /// doesn't know the fight.
    /// </summary>
    [JsonPropertyName("model_id_hash")]
    public uint ModelIdHash { get; set; }

    /// <summary>
    /// The number of recorded events, reported in the log when the fight is stored.
    /// </summary>
    [JsonPropertyName("events")]
    public int Events { get; set; }

    /// <summary>The choices kept with the fight - missing when there are none.</summary>
    [JsonPropertyName("event_choices")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? EventChoices { get; set; }

    /// <summary>The room's hash - missing when none was kept.</summary>
    [JsonPropertyName("room_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RoomHash { get; set; }

    /// <summary>The file name of the recording, inside the run's directory.</summary>
    [JsonPropertyName("file")]
    public string File { get; set; } = "";

    /// <summary>
    /// Computed for display only and never written to the index.
    /// </summary>
    [JsonIgnore] public string FloorLabel => $"Floor {Floor}";

    /// <summary>
    /// Examples: a win with LastTurnNumber 1 reads "Won on turn 1", a win with 4 reads "Won in 4
    /// turns", and a loss with 3 reads "Lost on turn 3".
    /// </summary>
    [JsonIgnore]
    public string OutcomeLabel => Won
        ? (LastTurnNumber == 1 ? "Won on turn 1" : $"Won in {LastTurnNumber} turns")
        : $"Lost on turn {LastTurnNumber}";
}
