namespace Backtrack;

/// <summary>
/// Whether undo buttons are shown and what they would do, mirrored to every client so that clients can
/// decide whether to treat exiting a combat as an undo before the host has decided anything.
/// </summary>
internal sealed class ClientUndoState
{
    public string Turn { get; init; } = "";
    public string Move { get; init; } = "";
    public string Redo { get; init; } = "";
    public bool Ask { get; init; } = true;
    public bool Allowed { get; init; } = true;

    /// <summary>
    /// One key=value pair per line; Parse reads the same values back only while Turn, Move and Redo
    /// hold no newline.
    /// </summary>
    public string Format() =>
        $"turn={Turn}\nmove={Move}\nredo={Redo}\nask={(Ask ? 1 : 0)}\nallowed={(Allowed ? 1 : 0)}";

    public static ClientUndoState Parse(string text)
    {
        // Splits at the first '=' only, so a value may itself contain '='; lines with no '=' are
        // skipped, and a repeated key makes ToDictionary throw.
        var fields = text.Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1]);
        // A missing field falls back to empty text or true; ask and allowed are false only for
        // exactly "0".
        return new ClientUndoState
        {
            Turn = fields.GetValueOrDefault("turn", ""),
            Move = fields.GetValueOrDefault("move", ""),
            Redo = fields.GetValueOrDefault("redo", ""),
            Ask = fields.GetValueOrDefault("ask", "1") != "0",
            Allowed = fields.GetValueOrDefault("allowed", "1") != "0"
        };
    }
}
