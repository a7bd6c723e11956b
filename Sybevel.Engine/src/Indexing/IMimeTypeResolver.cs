namespace Sybevel.Engine.Indexing;

/// <summary>
/// Resolves a file path to one of the supported MIME types (or null). This is the seam the indexer
/// and the parser registry consume; the parsers themselves never resolve MIME types.
/// </summary>
public interface IMimeTypeResolver
{
    /// <summary>The MIME type for filePath, or null if the file is not a supported type.</summary>
    string? ResolveFromPath(string filePath);
}
