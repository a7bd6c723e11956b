namespace Sybevel.Engine.Indexing;

/// <summary>
/// Pluggable document parser interface; each parser declares which MIME types it supports.
/// </summary>
public interface IFileParser
{
    /// <summary>
    /// Each parser answers for the exact MIME strings it handles.
    /// </summary>
    bool SupportsMimeType(string mimeType);

    /// <summary>
    /// This overload opens the file itself, with read sharing so files open in other programs can
    /// still be read.
    /// </summary>
    Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Parses content from a caller-owned stream. Callers supply the path for context.
    /// </summary>
    Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default);
}
