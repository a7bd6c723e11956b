using Sybevel.Engine.Indexing;

namespace Sybevel.App.Services;

/// <summary>
/// Whether the app is busy with its own index work — the queue scanning folders, or the embed
/// backlog draining — so background readers and the updater keep out of its way.
/// </summary>
public sealed class IndexingActivity
{
    private readonly IIndexQueueService _queue;
    private int _backlog;

    public IndexingActivity(IIndexQueueService queue) => _queue = queue;

    public bool IsBusy => Volatile.Read(ref _backlog) != 0 || _queue.IsActive;

    /// <summary>False when a backlog drain is already running; only one runs at a time.</summary>
    public bool TryBeginBacklog() => Interlocked.CompareExchange(ref _backlog, 1, 0) == 0;

    public void EndBacklog() => Volatile.Write(ref _backlog, 0);
}
