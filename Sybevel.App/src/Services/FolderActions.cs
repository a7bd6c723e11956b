using Sybevel.Engine.Indexing;

namespace Sybevel.App.Services;

/// <summary>What can be done to one indexed folder, the same from the status bar and from the folder settings.</summary>
public sealed class FolderActions
{
    private readonly AppStateService _state;
    private readonly IIndexQueueService _queue;
    private readonly FileLauncher _launcher;

    public FolderActions(AppStateService state, IIndexQueueService queue, FileLauncher launcher)
    {
        _state = state;
        _queue = queue;
        _launcher = launcher;
    }

    public bool Open(string path) => _launcher.TryOpen(path);

    /// <summary>Saved first, then queued for its first read.</summary>
    public async Task AddAsync(string path)
    {
        await _state.AddFolderAsync(path).ConfigureAwait(false);
        await _queue.EnqueueAsync(path, EnqueueMode.IndexNew).ConfigureAwait(false);
    }

    /// <summary>Reads every file in the folder again from scratch.</summary>
    public Task ReadAgainAsync(string path) => _queue.EnqueueAsync(path, EnqueueMode.Rebuild);

    /// <summary>Out of the queue first, so no scan writes into a folder being removed.</summary>
    public async Task RemoveAsync(string path)
    {
        await _queue.RemoveFolderAsync(path).ConfigureAwait(false);
        await _state.RemoveFolderAsync(path).ConfigureAwait(false);
    }
}
