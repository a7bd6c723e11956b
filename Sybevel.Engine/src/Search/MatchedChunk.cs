/*
 * Describes one matched chunk: its ids, optional page and heading, score and snippet; Body is the
 * snippet passed through ChunkText.StripHeader.
 */
using Microsoft.Data.Sqlite;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Search;

public sealed record MatchedChunk
{
    public required long ChunkId { get; init; }
    public required int ChunkIdx { get; init; }
    public int? PageNumber { get; init; }
    public string? SectionHeading { get; init; }
    public required string Snippet { get; init; }
    public string Body => ChunkText.StripHeader(Snippet);
    public required double Score { get; init; }
}
