using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Sybevel.App.Services;

/// <summary>
/// Follows the operating system's "show animations" setting. Windows get the
/// <c>reduce-motion</c> class, which the <c>Window:not(.reduce-motion)</c> styles key on, and
/// code-driven motion reads <see cref="ReduceMotion"/>. Off Windows there is no such setting, so
/// motion stays on.
/// </summary>
public static class MotionService
{
    private const string ReduceMotionClass = "reduce-motion";
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    public static bool ReduceMotion { get; private set; } = ReadReduceMotion();

    /// <summary>The setting flipped; raised on the UI thread.</summary>
    public static event EventHandler? Changed;

    /// <summary>Marks the window now and keeps it marked; the setting is read again each time a window is activated.</summary>
    public static void Apply(Window window)
    {
        window.Classes.Set(ReduceMotionClass, ReduceMotion);
        Changed += (_, _) => window.Classes.Set(ReduceMotionClass, ReduceMotion);
        window.Activated += (_, _) => Refresh();
    }

    private static void Refresh()
    {
        var now = ReadReduceMotion();
        if (now == ReduceMotion) return;
        ReduceMotion = now;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static bool ReadReduceMotion()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // "Show animations in Windows" off means motion is reduced.
            return SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out var animate, 0) && !animate;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [DllImport("user32.dll", ExactSpelling = true, EntryPoint = "SystemParametersInfoW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}
