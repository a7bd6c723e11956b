using System.Runtime.InteropServices;

namespace Sybevel.App.Services;

/// <summary>
/// Stops Windows from putting up its own "There is no disk in the drive" and similar boxes while
/// a scan touches an empty card reader or a vanished network drive; the read fails quietly instead.
/// </summary>
public static class HardErrorPopups
{
    private const uint SEM_FAILCRITICALERRORS = 0x0001;
    private const uint SEM_NOOPENFILEERRORBOX = 0x8000;

    /// <summary>Nothing to turn off on other systems.</summary>
    public static void Disable()
    {
        if (OperatingSystem.IsWindows())
            SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX);
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint SetErrorMode(uint mode);
}
