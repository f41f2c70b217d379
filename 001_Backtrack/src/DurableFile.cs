namespace Backtrack;

/// <summary>
/// Writes a file so that it either keeps its old contents or has its new contents after a crash or
/// power loss, never a truncated mix of the two.
/// </summary>
internal static class DurableFile
{
    public static void Write(string path, Action<Stream> write)
    {
        // The temp file sits beside the target, so the move replaces it in one step; a leftover
        // temp from a crash is overwritten.
        var temp = path + ".tmp";
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            write(file);
            // Reaching the disk before the move means the renamed file is never missing its
            // contents.
            file.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    public static void WriteText(string path, string text) =>
        Write(path, file => file.Write(System.Text.Encoding.UTF8.GetBytes(text)));
}
