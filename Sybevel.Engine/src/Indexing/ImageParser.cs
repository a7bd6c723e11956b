using Sybevel.Engine.Mime;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Pictures carry no text of their own: the document has the picture's MIME type and no sections,
/// and the scanned-page reader fills in its text later. No pixels are read here.
/// </summary>
public sealed class ImageParser : IFileParser
{
    private static readonly MimeTypeResolver Mime = new();

    public bool SupportsMimeType(string mimeType) =>
        mimeType is MimeTypes.Jpeg or MimeTypes.Png or MimeTypes.Tiff;

    public Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        // Opened with the other parsers' sharing, so a missing or locked file fails the same way.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        return ParseAsync(fs, filePath, ct);
    }

    public Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Task.FromResult(new ParsedDocument
        {
            MimeType = Mime.ResolveFromPath(sourcePath) ?? MimeTypes.Jpeg,
            Sections = Array.Empty<ParsedSection>(),
        });
    }
}
