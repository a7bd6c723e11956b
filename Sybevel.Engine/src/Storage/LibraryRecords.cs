namespace Sybevel.Engine.Storage;

/// <summary>One indexed root folder, with its direct subfolders.</summary>
public sealed record RootFolderSummary(
    string Path,
    int FileCount,
    long? LastScannedAt,
    IReadOnlyList<SubFolderSummary> SubFolders);

/// <summary>A direct child of a root; <see cref="FileCount"/> counts its whole tree.</summary>
public sealed record SubFolderSummary(string Path, string Name, int FileCount);

/// <summary>The files the scanner recognised but could not make searchable, by reason.</summary>
public sealed record SkippedFilesReport(IReadOnlyList<SkipGroup> Groups, int UnsupportedCount);

public sealed record SkipGroup(SkipReason Reason, IReadOnlyList<string> Paths);

/// <summary>Totals of the index.</summary>
public sealed record IndexStats(
    IReadOnlyList<ExtensionCount> FileTypes,
    int Passages,
    int PassagesWithAi,
    int ScannedPagesRead,
    IndexRun? BiggestRead,
    IndexRun? LastRead);

/// <summary>Files of one extension; the extension keeps its leading dot.</summary>
public sealed record ExtensionCount(string Extension, int Files);

/// <summary>One indexing run, from indexing_jobs.</summary>
public sealed record IndexRun(long StartedAt, long? CompletedAt, int FilesRead, int Failed, string Status);
