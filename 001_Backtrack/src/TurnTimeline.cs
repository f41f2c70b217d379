using System.Text.Json.Serialization;
using MegaCrit.Sts2.Core.Multiplayer.Replay;
using MegaCrit.Sts2.Core.Saves;

namespace Backtrack;

/// <summary>
/// A position in a fight: the end of a turn or a save point, with the state shown for it.
/// </summary>
internal sealed class TurnMark
{
    [JsonPropertyName("ordinal")]
    public int Ordinal { get; init; }

    [JsonPropertyName("turn_number")]
    public int TurnNumber { get; init; }

    [JsonPropertyName("fingerprint")]
    public string? Fingerprint { get; set; }

    [JsonPropertyName("hp")]
    public int Hp { get; set; }

    [JsonPropertyName("max_hp")]
    public int MaxHp { get; set; }

    [JsonPropertyName("block")]
    public int Block { get; set; }

    [JsonPropertyName("energy")]
    public int Energy { get; set; }

    [JsonPropertyName("hand_size")]
    public int HandSize { get; set; }

    /// <summary>
    /// Move, FeedTo and Skip are left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("move")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Move { get; set; }

    [JsonPropertyName("feed_to")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FeedTo { get; set; }

    [JsonPropertyName("skip")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? Skip { get; set; }

    /// <summary>A mark is closed once its boundary is known.</summary>
    [JsonIgnore]
    public bool IsClosed => Boundary >= 0;

    [JsonIgnore]
    public string Label => $"Turn {TurnNumber}";

    [JsonIgnore]
    public string Summary
        => $"{Hp}/{MaxHp} HP{(Block > 0 ? $", {Block} block" : "")}, {Energy} energy, {HandSize} cards in hand";

    /// <summary>
    /// -1 marks an open turn. Any value from 0 up closes it, so 0 is a valid boundary.
    /// </summary>
    [JsonPropertyName("boundary")]
    public int Boundary { get; set; } = -1;
}

/// <summary>
/// A live fight's rewind timeline: its replay, the marks at turn ends and save points,
/// and what identifies the fight.
/// </summary>
internal sealed class FightRecord
{
    public required CombatReplay Replay { get; set; }

    /// <summary>
    /// Start time of the run the fight took place in. Part of the identity, with the
    /// floor and the enemy.
    /// </summary>
    public long StartTime { get; init; }

    public int Floor { get; init; }
    public string Encounter { get; init; } = "";

    /// <summary>
    /// The position stream this fight's points resolve to while it is live. Null until set.
    /// </summary>
    public RedoTimeline? Redo { get; set; }

    /// <summary>
    /// Turns are kept in the order they began. OpenTurn looks only at the last one, and Undoable's
    /// newest-first order relies on this order.
    /// </summary>
    public List<TurnMark> Turns { get; } = new();
    /// <summary>
    /// Save points are merged with the closed turns by TurnHistory.Spots.
    /// </summary>
    public List<TurnMark> Points { get; } = new();

    /// <summary>
    /// Hash of the room's contents. A fight in one room is not a fight in another, so this
    /// is identity on its own; it may be left blank.
    /// </summary>
    public string? RoomHash { get; set; }

    /// <summary>
    /// The room's event choices in the order they were made. Empty for a fight the floor
    /// decided on its own.
    /// </summary>
    public IReadOnlyList<string>? EventChoices { get; init; }

    public int PlayerTurnsStarted { get; set; }
    public bool Ended { get; set; }

    /// <summary>The turn currently in progress, awaiting its close at the next boundary.</summary>
    public TurnMark? OpenTurn => Turns.Count > 0 && Turns[^1] is { IsClosed: false } m ? m : null;

    /// <summary>The closed turns, newest first.</summary>
    public IEnumerable<TurnMark> Undoable
        => Turns.Where(t => t.IsClosed).Reverse();

    /// <summary>
    /// This is null until a turn closes, and it is never the open turn. MoveUndoTarget may land on
    /// a save point instead and needs a boundary strictly below events. With spots at 4, 9 and 12
    /// and events 9, it gives 4.
    /// </summary>
    public TurnMark? UndoTarget => Undoable.FirstOrDefault();

    /// <summary>
    /// Every position a move can be played from: the ends of the closed turns and the save
    /// points between them.
    /// </summary>
    public IEnumerable<TurnMark> Spots => TurnHistory.Spots(Turns, Points);

    /// <summary>
    /// The position a move back from here should land on: the last spot before
    /// <paramref name="events"/>. Unlike <see cref="UndoTarget"/> this can be a save point.
    /// </summary>
    public TurnMark? MoveUndoTarget(int events)
        => Spots.LastOrDefault(p => p.Boundary < events);
}

/// <summary>
/// How a fight is played back: the replay itself and the positions inside it.
/// </summary>
internal sealed class RedoTimeline
{
    public required CombatReplay Replay { get; init; }
    public required List<TurnMark> Turns { get; init; }
    public required List<TurnMark> Points { get; init; }

    /// <summary>
    /// The nearest spot past <paramref name="boundary"/>.
    /// </summary>
    public TurnMark? After(int boundary)
        => TurnHistory.Spots(Turns, Points).FirstOrDefault(p => p.Boundary > boundary);

    /// <summary>
    /// This needs an exact boundary match, unlike After, which takes the first spot strictly past.
    /// With spots at 4, 9 and 12, After(9) is 12. MoveAt returns null when no spot sits there or
    /// none has a move.
    /// </summary>
    public string? MoveAt(int boundary)
        => TurnHistory.Spots(Turns, Points).FirstOrDefault(p => p.Boundary == boundary)?.Move;
}
