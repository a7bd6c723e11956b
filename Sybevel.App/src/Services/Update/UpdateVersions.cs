namespace Sybevel.App.Services.Update;

/// <summary>Version numbers as the update flow compares them: always four parts, unset ones zero.</summary>
public static class UpdateVersions
{
    /// <summary>The running build.</summary>
    public static Version Current { get; } = Normalize(typeof(UpdateVersions).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>"2.4" and "2.4.0.0" read as the same version.</summary>
    public static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    public static bool TryParse(string? text, out Version version)
    {
        if (Version.TryParse(text?.Trim(), out var parsed))
        {
            version = Normalize(parsed);
            return true;
        }
        version = new Version(0, 0, 0, 0);
        return false;
    }

    /// <summary>
    /// True when this run is newer than the last one recorded. Nothing recorded is a fresh
    /// install, not an upgrade.
    /// </summary>
    public static bool IsUpgradeFrom(string lastRunVersion, Version current) =>
        TryParse(lastRunVersion, out var last) && last < Normalize(current);
}
