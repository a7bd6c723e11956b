namespace Sybevel.Engine.Indexing;

/// <summary>
/// Splits a parsed document into chunks. Chunking is synchronous and pure.
/// </summary>
public interface IChunker
{
    /// <summary>
    /// Returns a lazy sequence; since chunking is pure, enumerating it again produces the same
    /// chunks.
    /// </summary>
    IEnumerable<ProducedChunk> ChunkDocument(ParsedDocument document, ChunkingContext context);
}
