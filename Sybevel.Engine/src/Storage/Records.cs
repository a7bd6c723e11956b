/*
 * Immutable positional records for indexed files, their text chunks, indexed folders and excluded
 * patterns; equality compares every field by value.
 */
namespace Sybevel.Engine.Storage;
public sealed record FileRecord(
    long Id, string Path, string ParentDir, string Name, string Extension,
    long SizeBytes, long Mtime, string ContentHash, long IndexedAt,
    int ParserVersion, int ChunkerVersion, int ChunkCount, string? Error);
/// <summary>
/// PageNum and SectionHeading are nullable, so a chunk may carry neither of them.
/// </summary>
public sealed record Chunk(
    long Id, long FileId, int ChunkIdx,
    string Text, string RawText,
    int CharStart, int CharEnd, int TokenCount,
    int? PageNum, string? SectionHeading);
public sealed record IndexedFolder(
    long Id, string Path, bool Enabled, long AddedAt,
    long? LastScannedAt, string ScanStatus);
public sealed record ExcludedPattern(long Id, string Pattern, string Type);
