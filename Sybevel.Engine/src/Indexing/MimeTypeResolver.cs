/*
 * Maps a path's extension to a MIME type through a case-insensitive table; an unlisted extension
 * yields null, which ImageParser replaces with JPEG.
 */
using Sybevel.Engine.Indexing;

namespace Sybevel.Engine.Mime;

/// <summary>Maps a file's extension, in any case, to one of the <see cref="MimeTypes"/>.</summary>
public sealed class MimeTypeResolver : IMimeTypeResolver
{
    /// <summary>
    /// Keys keep the leading dot that Path.GetExtension returns, so "Scan.TIF" gives ".TIF", which
    /// matches Tiff.
    /// </summary>
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = MimeTypes.Pdf,
        [".docx"] = MimeTypes.Docx,
        [".doc"] = MimeTypes.Doc,
        [".xlsx"] = MimeTypes.Xlsx,
        [".pptx"] = MimeTypes.Pptx,
        [".md"] = MimeTypes.Markdown,
        [".markdown"] = MimeTypes.Markdown,
        [".txt"] = MimeTypes.PlainText,
        [".csv"] = MimeTypes.Csv,
        [".jpg"] = MimeTypes.Jpeg,
        [".jpeg"] = MimeTypes.Jpeg,
        [".png"] = MimeTypes.Png,
        [".tif"] = MimeTypes.Tiff,
        [".tiff"] = MimeTypes.Tiff,
    };

    /// <summary>
    /// A path with no extension gives an empty string, which is not a key, so the result is null.
    /// </summary>
    public string? ResolveFromPath(string filePath) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(filePath));
}
