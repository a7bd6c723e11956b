using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Sybevel.App.Services;

/// <summary>Hands files, folders, web pages and mail links to whatever the system opens them with.</summary>
public sealed class FileLauncher
{
    private readonly ILogger<FileLauncher> _logger;

    public FileLauncher(ILogger<FileLauncher> logger) => _logger = logger;

    /// <summary>False when nothing could be started; the caller says so in its own words.</summary>
    public bool TryOpen(string pathOrUrl)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Target}", pathOrUrl);
            return false;
        }
    }

    /// <summary>Opens the folder holding the file with the file selected; elsewhere than Windows, just the folder.</summary>
    public void RevealInShell(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not reveal {Path} in Explorer", path);
            }
        }

        if (Path.GetDirectoryName(path) is { Length: > 0 } folder) TryOpen(folder);
    }
}
