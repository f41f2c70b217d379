// Stand-in for BackTrack.exe, the program that the setup installs (not in this repository):
// it shows its icon in the tray, next to the clock, and runs until it is ended.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BackTrack;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // The setup puts backtrack_icon.ico beside this program.
        string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backtrack_icon.ico");
        using var tray = new NotifyIcon
        {
            Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Application,
            Text = "BackTrack",
            Visible = true,
        };
        Application.Run();
    }
}
