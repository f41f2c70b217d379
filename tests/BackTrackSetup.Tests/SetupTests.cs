/*
 * Drives the real setup program under Mono and answers its message boxes on a private Xvfb
 * display, then checks the installed files, Mono's XML registry and running processes. XDisplay is
 * a class fixture, so all tests here share one display. Each test gets its own temporary HOME
 * through the instance field initialiser. Each step goes Start to launch, Box to wait for a window
 * with an exact title, and Press to answer it. Dispose kills every recorded process and any
 * installed BackTrack.exe still running, then deletes the home.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace BackTrackSetup.Tests;

/// <summary>A private X display (Xvfb) for the setup's message boxes.</summary>
public sealed class XDisplay : IDisposable
{
    public string Name { get; }
    readonly Process xvfb;

    public XDisplay()
    {
        // Tries display numbers 90 to 189 and skips any whose lock file exists, so with :90 taken
        // it tries :91 next.
        for (int n = 90; n < 190; n++)
        {
            if (File.Exists($"/tmp/.X{n}-lock")) continue;
            var p = Process.Start(new ProcessStartInfo("Xvfb", $":{n} -nolisten tcp -screen 0 1024x768x24")
                { RedirectStandardError = true, RedirectStandardOutput = true })!;
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            // One 15-second deadline covers both the socket wait and the client wait below.
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!p.HasExited && !File.Exists($"/tmp/.X11-unix/X{n}") && DateTime.UtcNow < until) Thread.Sleep(50);
            // The socket comes before the server answers: wait until a client can open the display.
            while (!p.HasExited && Xdotool($":{n}", "getdisplaygeometry").Exit != 0 && DateTime.UtcNow < until) Thread.Sleep(100);
            // If Xvfb exited, for example because another server took the number in the meantime,
            // or its socket never appeared, the loop moves on to the next number.
            if (!p.HasExited && File.Exists($"/tmp/.X11-unix/X{n}")) { xvfb = p; Name = $":{n}"; return; }
            if (!p.HasExited) p.Kill();
        }
        // Reached only after all 100 numbers have failed.
        throw new InvalidOperationException("Xvfb could not start");
    }

    /// <summary>Runs xdotool on a display; returns its exit code and what it printed.</summary>
    public static (int Exit, string Output) Xdotool(string display, params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DISPLAY"] = display;
        using var p = Process.Start(psi)!;
        // Reads standard output to the end before WaitForExit, so a full pipe cannot hold the
        // child back.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// Waits up to 5 s for the killed server to end.
    /// </summary>
    public void Dispose() { xvfb.Kill(); xvfb.WaitForExit(5000); }
}

/// <summary>The setup's jobs, through the real BackTrackSetup.exe under Mono, with HOME in a temporary folder.</summary>
public sealed class SetupTests : IClassFixture<XDisplay>, IDisposable
{
    /// <summary>
    /// Box compares window names with ==, so these titles must match the setup's titles character
    /// for character.
    /// </summary>
    const string AskInstall = "BackTrack — התקנה", Installed = "BackTrack — ההתקנה הושלמה";
    const string AskUninstall = "BackTrack — הסרה", Uninstalled = "BackTrack — הוסר";
    static readonly string SetupExe = Metadata("SetupExe"), WindowsTools = Metadata("WindowsTools");

    readonly XDisplay display;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own fresh home folder.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("backtrack-home-").FullName;
    readonly List<Process> started = new();
    /// <summary>
    /// Concurrent because the output handlers run on other threads; Box prints this log when a
    /// window never shows.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<string> output = new();
    string InstallDir => Path.Combine(home, ".local/share/BackTrack");
    /// <summary>
    /// Mono keeps each registry key as a folder with a values.xml file; this is the CurrentVersion
    /// folder, in lower case.
    /// </summary>
    string Keys => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion");

    public SetupTests(XDisplay display) => this.display = display;

    [Fact]
    public void Install_puts_files_registry_entries_and_starts_the_program()
    {
        Install();
        string exe = Path.Combine(InstallDir, "BackTrack.exe"), ico = Path.Combine(InstallDir, "backtrack_icon.ico");
        Assert.Equal(Resource("BackTrack.exe"), File.ReadAllBytes(exe));
        Assert.Equal(Resource("backtrack_icon.ico"), File.ReadAllBytes(ico));

        var uk = Values("uninstall/backtrack");
        Assert.Equal(("string", "BackTrack"), uk["DisplayName"]);
        Assert.Equal(("string", "2.0"), uk["DisplayVersion"]);
        Assert.Equal(("string", "BackTrack"), uk["Publisher"]);
        Assert.Equal(("string", ico), uk["DisplayIcon"]);
        Assert.Equal(("string", InstallDir), uk["InstallLocation"]);
        // The uninstall command is the quoted uninstall.exe path followed by /uninstall, the same
        // argument Start passes in the uninstall test.
        Assert.Equal(("string", $"\"{Path.Combine(InstallDir, "uninstall.exe")}\" /uninstall"), uk["UninstallString"]);
        Assert.Equal(("int", "1"), uk["NoModify"]);
        Assert.Equal(("int", "1"), uk["NoRepair"]);
        Assert.Equal(("string", $"\"{exe}\""), Values("run")["BackTrack"]);
        Assert.True(Running(exe).Any(), "the installed BackTrack.exe is not running");
    }

    [Fact]
    public void Cancel_at_the_first_box_writes_nothing()
    {
        var setup = Start();
        Press(Box(AskInstall), "Escape");
        Assert.True(setup.WaitForExit(30000), "the setup did not end");
        // Install is not called here, so not even the Run key folder exists, and any file or
        // folder the setup wrote would show.
        Assert.Empty(Directory.GetFileSystemEntries(home));
    }

    [Fact]
    public void Uninstall_removes_files_and_registry_entries()
    {
        Install();
        var setup = Start("/uninstall");
        Press(Box(AskUninstall), "Return");
        string done = Box(Uninstalled);
        Assert.False(File.Exists(Path.Combine(InstallDir, "BackTrack.exe")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "backtrack_icon.ico")));
        Assert.False(Directory.Exists(Path.Combine(Keys, "uninstall/backtrack")));
        Assert.False(Values("run").ContainsKey("BackTrack"));
        Thread.Sleep(3000); // longer than the cleanup command waits for the uninstaller to end
        Press(done, "Return");
        Assert.True(setup.WaitForExit(30000), "the uninstaller did not end");
        // The cleanup command (windows/cmd.exe here) takes uninstall.exe and the folder away.
        for (int i = 0; i < 100 && Directory.Exists(InstallDir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(InstallDir), "the install folder stayed");
    }

    void Install()
    {
        // A fresh Windows profile has the Run key; Mono's fresh registry does not.
        Directory.CreateDirectory(Path.Combine(Keys, "run"));
        var setup = Start();
        Press(Box(AskInstall), "Return");
        string done = Box(Installed);
        // Records the program the setup started so Dispose can kill it; GetProcessById throws
        // ArgumentException if the process has already ended.
        foreach (var pid in Running(Path.Combine(InstallDir, "BackTrack.exe")))
            try { started.Add(Process.GetProcessById(pid)); } catch (ArgumentException) { }
        Press(done, "Return");
        Assert.True(setup.WaitForExit(30000), "the setup did not end");
    }

    Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = home, RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(SetupExe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["DISPLAY"] = display.Name;
        // Putting WindowsTools first on PATH makes the setup's commands resolve to the tools
        // there.
        psi.Environment["PATH"] = WindowsTools + ":" + Environment.GetEnvironmentVariable("PATH");
        // Removed so that every data, config and registry path comes from the temporary HOME
        // alone.
        foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR", "MONO_REGISTRY_PATH" }) psi.Environment.Remove(v);
        var p = Process.Start(psi)!;
        // The handlers are attached before the asynchronous reads begin, so no line is missed.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        started.Add(p);
        return p;
    }

    /// <summary>Waits for a visible window with this exact title and returns its id.</summary>
    string Box(string title)
    {
        var until = DateTime.UtcNow.AddSeconds(120);
        var seen = new List<string>();
        while (DateTime.UtcNow < until)
        {
            seen.Clear();
            // Searches visible windows whose name contains "BackTrack", then keeps only an exact
            // title match; the names from the last pass go into the timeout message.
            foreach (var id in Xdotool("search", "--onlyvisible", "--name", "BackTrack").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string name = Xdotool("getwindowname", id).Trim();
                if (name == title) return id;
                seen.Add(name);
            }
            Thread.Sleep(200);
        }
        throw new Xunit.Sdk.XunitException($"no box '{title}'; windows: {string.Join(", ", seen)}; setup printed:\n{string.Join("\n", output)}");
    }

    /// <summary>
    /// --sync waits until the window has focus before the key is sent.
    /// </summary>
    void Press(string window, string key) => Xdotool("windowfocus", "--sync", window, "key", key);

    string Xdotool(params string[] args) => XDisplay.Xdotool(display.Name, args).Output;

    /// <summary>The values Mono's registry keeps for a key under CurrentVersion: name → (type, text).</summary>
    Dictionary<string, (string, string)> Values(string key)
    {
        string file = Path.Combine(Keys, key, "values.xml");
        // A key with no values.xml gives an empty dictionary, so lookups on a removed key simply
        // fail.
        if (!File.Exists(file)) return new();
        // Each value element becomes name → (type attribute such as "string" or "int", element
        // text).
        return XDocument.Load(file).Root!.Elements("value")
            .ToDictionary(v => (string)v.Attribute("name")!, v => ((string)v.Attribute("type")!, v.Value));
    }

    /// <summary>
    /// Single throws when the test assembly has no metadata entry with this key, or more than one.
    /// </summary>
    static string Metadata(string key) =>
        typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    static byte[] Resource(string name)
    {
        // The expected bytes come from the setup's own embedded payload, so the install test
        // compares against exactly what it ships.
        using var s = Assembly.LoadFile(SetupExe).GetManifestResourceStream("BackTrackSetup.payload." + name)!;
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>Processes whose command line holds this path (Mono runs a program as "mono path").</summary>
    static IEnumerable<int> Running(string path) =>
        Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit)).Where(d =>
        {
            // cmdline holds NUL-separated arguments, so "mono /home/x/BackTrack.exe" matches on
            // its second element; a process that ends mid-scan or cannot be read is skipped.
            try { return File.ReadAllText($"/proc/{d}/cmdline").Split('\0').Contains(path); } catch (IOException) { return false; }
              catch (UnauthorizedAccessException) { return false; }
        }).Select(int.Parse).ToList();

    public void Dispose()
    {
        // Scans again for the installed program, in case it was started after Install recorded its
        // processes.
        foreach (var pid in Running(Path.Combine(InstallDir, "BackTrack.exe")))
            try { started.Add(Process.GetProcessById(pid)); } catch (ArgumentException) { }
        foreach (var p in started)
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch (InvalidOperationException) { }
        Directory.Delete(home, true);
    }
}
