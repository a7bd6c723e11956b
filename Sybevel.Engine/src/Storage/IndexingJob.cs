/*
 * Positional record holding a job's timestamps, status, folder JSON, file and chunk counts, and
 * optional error.
 */
namespace Sybevel.Engine.Storage;

public sealed record IndexingJob(
    long Id,
    long StartedAt,
    long? CompletedAt,
    string Status,
    string FoldersJson,
    int? TotalFiles,
    int IndexedFiles,
    int FailedFiles,
    int TotalChunks,
    string? Error);
