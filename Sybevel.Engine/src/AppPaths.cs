namespace Sybevel.Engine;

/// <summary>
/// Where the app keeps its files. <c>SYBEVEL_SANDBOX</c> names a folder that holds everything
/// per-user instead, so a test or a second copy runs on its own data.
/// </summary>
public static class AppPaths
{
    public const string SandboxVariable = "SYBEVEL_SANDBOX";

    /// <summary>Non-null for a sandboxed run.</summary>
    public static string? SandboxRoot =>
        Environment.GetEnvironmentVariable(SandboxVariable) is { Length: > 0 } s ? Path.GetFullPath(s) : null;

    /// <summary>%LOCALAPPDATA%\Sybevel (~/.local/share/Sybevel on Linux), or the sandbox.</summary>
    public static string Root => SandboxRoot ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Sybevel");

    public static string DataDirectory => Path.Combine(Root, "data");

    public static string LogsDirectory => Path.Combine(Root, "logs");

    /// <summary>
    /// Machine-wide and shared by every user (it holds the trial marker); the sandbox does not
    /// move it.
    /// </summary>
    public static string MachineMarkerDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create),
        "Sybevel");
}
