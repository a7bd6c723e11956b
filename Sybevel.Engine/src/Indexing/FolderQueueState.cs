namespace Sybevel.Engine.Indexing;

/// <summary>
/// Projection of the pending + in-progress IndexJobs for
/// one Content folder, returned by <see cref="IIndexQueueService.GetState"/>.
/// All fields are plain data — no infrastructure types cross the seam, so
/// a hypothetical Renderer can JSON-serialise this directly.
/// </summary>
public sealed record FolderQueueState
{
    /// <summary>Folder absolute path. Same shape as <c>indexed_folders.path</c>
    /// (backslashes on Windows).</summary>
    public required string Path { get; init; }

    /// <summary>Aggregate Status of all pending + Scanning jobs for this folder.
    /// Precedence when both pending and Scanning rows exist:
    /// <see cref="FolderQueueStatus.Scanning"/> &gt;
    /// <see cref="FolderQueueStatus.Pending"/> &gt;
    /// <see cref="FolderQueueStatus.UpToDate"/>.</summary>
    public required FolderQueueStatus Status { get; init; }

    /// <summary>Drives the row's 0..100 bar in the Renderer's queue table.
    /// Source: latest <c>status_update</c> event for the InProgress job in this
    /// folder, or 0 when no job is Running.</summary>
    public int ProgressPct { get; init; }

    /// <summary>MAX(<c>finished_utc</c>) across non-deleted completed jobs for
    /// this content_dir path. Underpins the cool-off contract on the Renderer
    /// side: rows whose LastScannedAt falls inside
    /// <c>CompletedRowDisplayDurationMs</c> stay visible after drainage.
    /// Null when this folder has no completed jobs yet (freshly enrolled).</summary>
    public long? LastScannedAt { get; init; }

    /// <summary>Populated only when the latest job in this folder failed.
    /// Caps at 200 chars before crossing the seam.</summary>
    public string? LastErrorMsg { get; init; }

    // Per-row progress fields. Unset / 0 when the folder is UpToDate.
    /// <summary>File currently being processed by the in-flight job (relative path
    /// from <see cref="Path"/>). Unset when no job is Scanning for this folder
    /// or when the in-flight job is still pre-file-walk.</summary>
    public string? CurrentFile { get; init; }

    /// <summary>Total number of files the in-flight job has counted in <c>atomicCount</c>
    /// (every file the job has examined, including unchanged + skipped-by-binary-sniff
    /// so the row gives meaningful progress while ProcessFile walks a huge mostly-unchanged
    /// folder).</summary>
    public int FilesDiscovered { get; init; }

    /// <summary>Subset of <see cref="FilesDiscovered"/> the indexer actually parsed +
    /// inserted as new/changed rows.</summary>
    public int FilesIndexed { get; init; }

    /// <summary>Subset of <see cref="FilesDiscovered"/> skipped as unchanged (mtime + size
    /// + ContentHash match against the existing store row, so no parse / no insert).</summary>
    public int FilesSkipped { get; init; }

    /// <summary>Per-file failures during the run (FormatException / parse error / IO error
    /// the indexer caught and counted as a job error).</summary>
    public int FilesFailed { get; init; }

    /// <summary>Sum of <c>chunks.Count</c> across every file the run actually parsed +
    /// inserted (skip-branch doesn't contribute, mirroring the JobManager counter).</summary>
    public int ChunksIndexed { get; init; }

    /// <summary>Count of distinct file extensions the binary-content
    /// sniffer rejected during the in-flight job's ProcessFile walk.
    /// Stays 0 for files that pass the sniffer, <c>.norm</c> sidecars, native binaries,
    /// media, installers, and packaged archives.
    ///
    /// <para><b>Approximation note:</b> this snapshot reflects the SHARED
    /// <c>LocalFileSystemService</c> singleton's tracking set at row-projection time. The
    /// service isn't scoped per-job, so a row showing FilesUnsupported=N for folder X
    /// actually surfaces the count of rejected extensions THIS POLLED ROW OBSERVED, which
    /// in the typical single-active-job case is the count of types seen so far in folder X's
    /// walk.</para></summary>
    public int FilesUnsupported { get; init; }
}
