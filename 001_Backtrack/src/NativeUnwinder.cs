using System;
using System.Runtime.InteropServices;
using MegaCrit.Sts2.Core.Logging;

namespace Backtrack;

// On Linux, loads libgcc_s.so.1 with RTLD_GLOBAL so that its symbols are
// visible to the whole process.
internal static class NativeUnwinder
{
    /// <summary>
    /// The glibc values of RTLD_NOW and RTLD_GLOBAL.
    /// </summary>
    private const int RtldNow = 2;
    private const int RtldGlobal = 0x100;
    private const string LibGcc = "libgcc_s.so.1";

    // dlopen from libc.so.6, or from libdl.so.2 where libc does not export it.
    [DllImport("libc.so.6", EntryPoint = "dlopen")]
    private static extern IntPtr DlOpenLibc(string? file, int mode);

    [DllImport("libdl.so.2", EntryPoint = "dlopen")]
    private static extern IntPtr DlOpenLibdl(string? file, int mode);

    public static void MakeGlobal()
    {
        // Does nothing on other systems.
        if (!OperatingSystem.IsLinux())
            return;
        try
        {
            IntPtr handle;
            // EntryPointNotFoundException means libc does not export dlopen, so libdl is tried. A
            // missing library falls through to the outer catch.
            try { handle = DlOpenLibc(LibGcc, RtldNow | RtldGlobal); }
            catch (EntryPointNotFoundException) { handle = DlOpenLibdl(LibGcc, RtldNow | RtldGlobal); }
            // A zero handle is dlopen's failure; it is only logged, and startup goes on.
            if (handle == IntPtr.Zero)
                Log.Warn("[Backtrack] dlopen(libgcc_s.so.1, RTLD_GLOBAL) failed; Harmony patches may not apply.");
        }
        catch (Exception e)
        {
            Log.Warn("[Backtrack] Could not make libgcc_s.so.1 global: " + e.Message);
        }
    }
}
