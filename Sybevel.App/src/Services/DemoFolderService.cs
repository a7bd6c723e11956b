using Microsoft.Extensions.Logging;
using Sybevel.Engine;

namespace Sybevel.App.Services;

public interface IDemoFolderService
{
    /// <summary>Where the example files live once installed.</summary>
    string FolderPath { get; }

    /// <summary>False when the files could not be put there.</summary>
    Task<bool> InstallAsync();
}

/// <summary>
/// Copies the example documents that ship beside the app into the data folder, so a first run
/// has something to search before any folder of the person's own is read.
/// </summary>
public sealed class DemoFolderService : IDemoFolderService
{
    private readonly string _source;
    private readonly ILogger<DemoFolderService> _logger;

    public DemoFolderService(ILogger<DemoFolderService> logger)
        : this(Path.Combine(AppContext.BaseDirectory, "Examples"), Path.Combine(AppPaths.Root, "Examples"), logger)
    {
    }

    internal DemoFolderService(string source, string folderPath, ILogger<DemoFolderService> logger)
    {
        _source = source;
        FolderPath = folderPath;
        _logger = logger;
    }

    public string FolderPath { get; }

    /// <summary>Files already there are left as they are, so a second install changes nothing.</summary>
    public Task<bool> InstallAsync() => Task.Run(() =>
    {
        try
        {
            var files = Directory.Exists(_source) ? Directory.GetFiles(_source) : [];
            if (files.Length == 0)
            {
                _logger.LogWarning("No example files ship with this build");
                return false;
            }

            Directory.CreateDirectory(FolderPath);
            foreach (var file in files)
            {
                var target = Path.Combine(FolderPath, Path.GetFileName(file));
                if (!File.Exists(target)) File.Copy(file, target);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not copy the example files");
            return false;
        }
    });
}
