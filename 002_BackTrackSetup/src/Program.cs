/*
 * Installs or removes a per-user program from one executable that carries the program and its icon
 * as embedded resources. Main picks the mode from the first argument. Both paths ask for
 * confirmation, then stop running copies through StopApp before touching files. Install extracts
 * the payload into the local application data folder, copies this executable there as
 * uninstall.exe, creates shortcuts, registers autostart and an Add/Remove Programs entry, then
 * launches the program. Uninstall undoes those steps one by one, ignoring each failure, and leaves
 * deleting uninstall.exe and the folder to a hidden cmd process started just before it exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BackTrackSetup;

internal static class Program
{
    private const string AppName = "BackTrack";
    private const string Version = "2.0";
    /// <summary>
    /// Recomputed on every access, so install and uninstall resolve the same folder only when run
    /// by the same user.
    /// </summary>
    private static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Only the first argument is checked, ignoring case. "/uninstall" is the flag that the
        // Start menu shortcut and UninstallString pass, so those launches take the removal path.
        // Any other argument, or none, installs.
        bool uninstall = args.Length > 0 && (args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase) ||
                                             args[0].Equals("-u", StringComparison.OrdinalIgnoreCase));
        try
        {
            if (uninstall) Uninstall();
            else Install();
        }
        catch (Exception ex)
        {
            // Any exception from either mode ends here as one error box, for example a missing
            // resource thrown by ExtractResource. Steps already done are not rolled back.
            MessageBox.Show("שגיאה: " + ex.Message, "BackTrack התקנה", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void Install()
    {
        if (MessageBox.Show(
                "התקנת BackTrack למחשב זה?\n\n" +
                "התוכנה תותקן בתיקיית המשתמש, יווצרו קיצורים בשולחן העבודה ובתפריט התחל, " +
                "והיא תעלה אוטומטית עם המחשב.",
                "BackTrack — התקנה", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return;

        // Running copies are killed first so File.Create can overwrite BackTrack.exe, which would
        // otherwise be locked.
        StopApp();

        Directory.CreateDirectory(InstallDir);
        string exePath = Path.Combine(InstallDir, "BackTrack.exe");
        string icoPath = Path.Combine(InstallDir, "backtrack_icon.ico");
        string uninstPath = Path.Combine(InstallDir, "uninstall.exe");

        ExtractResource("BackTrackSetup.payload.BackTrack.exe", exePath);
        ExtractResource("BackTrackSetup.payload.backtrack_icon.ico", icoPath);

        // העתק את המתקין להיות המסיר
        try { File.Copy(Process.GetCurrentProcess().MainModule!.FileName, uninstPath, true); } catch { }

        // קיצור דרך בשולחן העבודה + בתפריט התחל
        var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BackTrack.lnk");
        CreateShortcut(desktopLnk, exePath, icoPath, "");
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
        Directory.CreateDirectory(startMenu);
        CreateShortcut(Path.Combine(startMenu, "BackTrack.lnk"), exePath, icoPath, "");
        // Points at the copied installer with "/uninstall", so Main runs Uninstall when this
        // shortcut is used.
        CreateShortcut(Path.Combine(startMenu, "הסרת BackTrack.lnk"), uninstPath, icoPath, "/uninstall");

        // הפעלה אוטומטית עם העלאת המחשב (Run key של המשתמש)
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            run?.SetValue(AppName, "\"" + exePath + "\"");

        // רישום בישומים שהותקנו (הוספה או הסרה של תוכניות)
        using (var uk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BackTrack"))
        {
            uk.SetValue("DisplayName", AppName);
            uk.SetValue("DisplayVersion", Version);
            uk.SetValue("Publisher", AppName);
            uk.SetValue("DisplayIcon", icoPath);
            uk.SetValue("InstallLocation", InstallDir);
            // The path is quoted and followed by the same flag that Main recognizes.
            uk.SetValue("UninstallString", "\"" + uninstPath + "\" /uninstall");
            // A DWORD value of 1 hides the modify and repair options for this entry.
            uk.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        // הפעלת התוכנה
        try { Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true }); } catch { }

        MessageBox.Show(
            "BackTrack הותקן בהצלחה!\n\n" +
            "התוכנה רצה כעת ברקע (אייקון ליד השעון) ותעלה אוטומטית עם המחשב.\n" +
            "נוצרו קיצורים בשולחן העבודה ובתפריט התחל.\n" +
            "אפשר להסיר בכל עת דרך 'הוספה או הסרה של תוכניות' או מקיצור ההסרה.",
            "BackTrack — ההתקנה הושלמה", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    static void Uninstall()
    {
        if (MessageBox.Show("להסיר את BackTrack מהמחשב?", "BackTrack — הסרה",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        StopApp();

        // הסרה אוטומטית מהפעלה
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue(AppName, false);
        }
        catch { }
        // The false argument makes a missing key a no-op rather than an error.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BackTrack", false); } catch { }

        // קיצורים
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BackTrack.lnk")); } catch { }
        // Recursive delete removes the whole Start menu folder, both shortcuts included.
        try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName), true); } catch { }

        // קבצים עיקריים
        try { File.Delete(Path.Combine(InstallDir, "BackTrack.exe")); } catch { }
        // uninstall.exe is left here because it is the file of the running process.
        try { File.Delete(Path.Combine(InstallDir, "backtrack_icon.ico")); } catch { }

        MessageBox.Show("BackTrack הוסר מהמחשב.", "BackTrack — הוסר", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // מחיקת המסיר עצמו ותיקיית התוכנה אחרי שהתהליך הזה יצא (ברקע, מוסתר)
        try
        {
            string self = Path.Combine(InstallDir, "uninstall.exe");
            // Commands are joined with &, so each runs even if the previous one fails. The command
            // waits 2 seconds for this process to exit, deletes uninstall.exe, then runs rmdir
            // without /s, which removes the folder only if it is empty.
            string cmd = "/c timeout /t 2 /nobreak >nul & del \"" + self + "\" >nul 2>&1 & rmdir \"" + InstallDir + "\" >nul 2>&1";
            Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = cmd, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false });
        }
        catch { }
    }

    static void StopApp()
    {
        // Process names are matched without the .exe extension. The list holds the current name
        // plus three other names.
        foreach (var pname in new[] { AppName, "BackTrack-v10", "BackTrack-v9", "החזר פעולה במחשב" })
        {
            try
            {
                // Each kill has its own try, so one process that cannot be stopped does not block
                // the rest. The wait is capped at 1500 ms per process.
                foreach (var p in Process.GetProcessesByName(pname))
                    try { p.Kill(); p.WaitForExit(1500); } catch { }
            }
            catch { }
        }
    }

    static void ExtractResource(string resName, string destPath)
    {
        // A missing resource throws, which aborts Install before any shortcut or registry entry
        // exists.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName)
                      ?? throw new Exception("משאב חסר: " + resName);
        // File.Create overwrites an existing file, so reinstalling replaces the previous payload.
        using var f = File.Create(destPath);
        s.CopyTo(f);
    }

    /// <summary>יצירת שורטקט (.lnk) באמצעות Windows Script Host.</summary>
    static void CreateShortcut(string lnkPath, string target, string icon, string args)
    {
        try
        {
            // The shell object is created through COM late binding. Any failure is swallowed, so a
            // missing shortcut never stops the install.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = target;
            if (!string.IsNullOrEmpty(args)) sc.Arguments = args;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" selects the first icon in the file.
            sc.IconLocation = icon + ",0";
            sc.Save();
        }
        catch { }
    }
}
