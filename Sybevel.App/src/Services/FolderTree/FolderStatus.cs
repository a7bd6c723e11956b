namespace Sybevel.App.Services.FolderTree;

/// <summary>What a folder in the list is doing, in one value.</summary>
public enum FolderStatus
{
    /// <summary>Read and up to date.</summary>
    Idle,
    /// <summary>In the queue, or known and never read.</summary>
    Waiting,
    Indexing,
    /// <summary>Indexing was stopped while this folder had work left.</summary>
    Paused,
    Failed,
}
