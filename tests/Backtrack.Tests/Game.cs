using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

namespace Backtrack.Tests;

/// <summary>
/// The game's stand-in program with the mod loaded, run as a player runs it: typed commands on
/// standard input, the log and the screen (the `tree` command) on standard output. Each game has
/// its own user:// folder, so runs, saves and checkpoints of one test never meet another's.
/// </summary>
public sealed class Game : IDisposable
{
    static readonly string Dir = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "GameDir").Value!;

    public string User { get; }
    readonly Process _process;
    readonly StringBuilder _output = new();
    int _read, _marks;

    public Game(string? user = null, params string[] args)
    {
        User = user ?? Directory.CreateTempSubdirectory("backtrack-user-").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(Dir, "sts2.dll"), "--user", User }.Concat(args)) start.ArgumentList.Add(a);
        start.Environment["HOME"] = User;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// Types the commands, then waits until the game has carried them all out (the program takes
    /// one line at a time, so a trailing one-frame wait that has been echoed marks the end), and
    /// returns what it printed meanwhile.
    /// </summary>
    public string Do(params string[] commands)
    {
        string mark = $"wait 1 #{++_marks}";
        foreach (var c in commands.Append(mark)) _process.StandardInput.WriteLine(c);
        _process.StandardInput.Flush();
        var until = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            lock (_output)
            {
                var text = _output.ToString();
                int at = text.IndexOf("> " + mark, _read, StringComparison.Ordinal);
                if (at >= 0)
                {
                    var said = text[_read..at];
                    _read = at;
                    return said;
                }
            }
            if (_process.HasExited || DateTime.UtcNow > until)
                Assert.Fail($"The game {(_process.HasExited ? "ended" : "hung")} before carrying out: {string.Join("; ", commands)}\n{Output}");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Lets frames run until the game has printed <paramref name="text"/> (or <paramref name="look"/>
    /// shows it), and returns what it printed meanwhile.
    /// </summary>
    public string Until(string text, int seconds = 30, Func<string>? look = null)
    {
        var said = "";
        for (int i = 0; i < seconds * 2 && !said.Contains(text); i++) said += Do("wait 30") + (look?.Invoke() ?? "");
        Assert.Contains(text, said);
        return said;
    }

    /// <summary>A new user:// folder whose Backtrack settings file holds this text; returns the folder.</summary>
    public static string UserWithSettings(string text)
    {
        var user = Directory.CreateTempSubdirectory("backtrack-user-").FullName;
        Directory.CreateDirectory(Path.Combine(user, "mods", "Backtrack"));
        File.WriteAllText(Path.Combine(user, "mods", "Backtrack", "config.json"), text);
        return user;
    }

    /// <summary>The node tree as the screen shows it: visible nodes with their text.</summary>
    public string Screen() => Do("tree");

    public string Output { get { lock (_output) return _output.ToString(); } }

    public string DataDir => Path.Combine(User, "mods", "Backtrack");

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited) { _process.StandardInput.WriteLine("quit"); _process.StandardInput.Close(); }
            if (!_process.WaitForExit(10_000)) _process.Kill(true);
        }
        catch (InvalidOperationException) { }
        try { Directory.Delete(User, true); } catch (IOException) { }
    }
}
