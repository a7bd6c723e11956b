namespace Sybevel.Engine.Indexing;

/// <summary>
/// What a walk found about the files it passed but couldn't index: how many were of unsupported types, and which were
/// cloud-only placeholders that can't be read without downloading them.
/// </summary>
/// <remarks>
/// The walk runs in parallel, so every count and path in it can be written from more than one task at once.
/// </remarks>
public sealed class WalkCounters
{
    /// <summary>
    /// The list is also the lock that guards it.
    /// </summary>
    private readonly List<string> _cloudOnly = [];
    private int _unsupportedFiles;

    /// <summary>In whatever order the workers reached them, so read once the walk's done.</summary>
    public IReadOnlyList<string> CloudOnlyFiles
    {
        // Returns a copy, so the caller can enumerate it while workers keep adding.
        get { lock (_cloudOnly) { return _cloudOnly.ToList(); } }
    }

    /// <summary>
    /// Volatile.Read so a reader on another thread sees the latest count.
    /// </summary>
    public int UnsupportedFiles => Volatile.Read(ref _unsupportedFiles);

    public void CountUnsupported()
    {
        // Interlocked because several walk tasks can count at the same moment.
        Interlocked.Increment(ref _unsupportedFiles);
    }

    public void CountCloudOnly(string path)
    {
        lock (_cloudOnly)
        {
            _cloudOnly.Add(path);
        }
    }
}

/// <summary>
/// Whether the watcher has work in hand, and how much is pending.
/// </summary>
public sealed record WatcherActivity(bool IsActive, int PendingCount);
