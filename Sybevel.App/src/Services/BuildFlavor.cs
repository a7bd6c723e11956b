namespace Sybevel.App.Services;

/// <summary>Whether this is one of our own developer builds or a shipped one, fixed at build time.</summary>
public static class BuildFlavor
{
    /// <summary>True for a Debug build: no path redaction, no licence page, perf timings on.</summary>
    public static bool IsDeveloperBuild =>
#if DEBUG
        true;
#else
        false;
#endif
}
