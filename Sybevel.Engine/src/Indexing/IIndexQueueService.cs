namespace Sybevel.Engine.Indexing;

/// <summary>
/// Per-folder status as reported through FolderQueueState.
/// </summary>
public enum FolderQueueStatus
{
    Pending,
    Scanning,
    UpToDate,
    /// <summary>
    /// The folder's last scan did not complete successfully.
    /// </summary>
    Error,
}

/// <summary>
/// Per-folder queue + catch-up scanner: resumes pending work after a restart and exposes
/// per-folder progress/status.
/// </summary>
public interface IIndexQueueService : IIndexQueueSuppression
{
    /// <summary>Current state for one folder, or null if it has never been queued.</summary>
    FolderQueueState? GetState(string path);

    /// <summary>All known folder states (for the shell's per-folder progress / queue depth).</summary>
    IReadOnlyList<FolderQueueState> GetAllStates();

    /// <summary>The folders currently waiting in the queue.</summary>
    IReadOnlyList<string> GetPendingQueue();

    /// <summary>True while a scan loop is actively running (false between scans).</summary>
    bool IsActive { get; }

    /// <summary>
    /// Enqueues one folder. IndexNew leaves existing content untouched; Rebuild wipes the folder's
    /// prior content first.
    /// </summary>
    Task EnqueueAsync(string path, EnqueueMode mode, CancellationToken ct = default);

    /// <summary>Cancels every in-progress scan at its next checkpoint.</summary>
    Task CancelAllAsync();

    /// <summary>Pauses and resumes consumption of the queue.</summary>
    void PauseIndexing();
    /// <summary>
    /// Reverses PauseIndexing; IsPaused from IIndexQueueSuppression reflects the current state.
    /// </summary>
    void ResumeIndexing();

    /// <summary>Marks every folder as unread so its next scan runs unconditionally.</summary>
    void MarkAllUnread();

    /// <summary>
    /// Drops a folder (and any nested queue rows) from the queue.
    /// </summary>
    Task RemoveFolderAsync(string path, CancellationToken ct = default);

    /// <summary>Startup recovery: re-establishes the queue from persisted state. Idempotent.</summary>
    Task RecoverOnStartupAsync(CancellationToken ct = default);

    /// <summary>Resumes persisted pending folders and processes them.</summary>
    Task ResumePendingAsync(CancellationToken ct = default);

    /// <summary>Fires whenever a folder's state changes (for the shell's per-folder progress).</summary>
    event EventHandler<FolderQueueState>? FolderStateChanged;

    /// <summary>Fires once each time the queue drains.</summary>
    event EventHandler<QueueCompletion>? QueueEmptied;
}
