namespace Sybevel.App.Services.FolderTree;

/// <summary>
/// One folder in the list: a top folder, or one of the subfolders under it.
/// </summary>
public sealed record FolderNode
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required int FileCount { get; init; }
    public required bool IsRoot { get; init; }
    public required bool IsCloud { get; init; }
    public required FolderStatus Status { get; init; }
    public bool IsQueued { get; init; }
    public DateTimeOffset? LastUpdated { get; init; }
    public string? ErrorText { get; init; }
    /// <summary>
    /// Both stay 0 unless the folder is indexing. Indexed counts skipped files too, so it can reach
    /// Discovered.
    /// </summary>
    public int Indexed { get; init; }
    public int Discovered { get; init; }
    public IReadOnlyList<FolderNode> Children { get; init; } = Array.Empty<FolderNode>();
}
