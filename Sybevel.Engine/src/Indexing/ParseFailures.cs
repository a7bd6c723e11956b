using System.IO.Compression;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// The parsers' shared answer for a file that can't be read: damage becomes a document with no
/// sections and an "error" extra, while I/O trouble and cancellation still reach the caller (the
/// indexer retries I/O errors).
/// </summary>
public static class ParseFailures
{
    /// <summary>True for a damaged or foreign file; false for I/O, access and cancellation.</summary>
    public static bool IsDamage(Exception ex) => ex switch
    {
        OperationCanceledException or UnauthorizedAccessException => false,
        FileFormatException or InvalidDataException or OpenXmlPackageException or XmlException
            or OpenMcdf.FileFormatException or UglyToad.PdfPig.Core.PdfDocumentFormatException => true,
        IOException => false,
        FormatException or InvalidOperationException or NotSupportedException
            or ArgumentException or KeyNotFoundException or IndexOutOfRangeException
            or NullReferenceException or OverflowException or EndOfStreamException => true,
        _ => false,
    };

    /// <summary>A document with no sections whose "error" is "unreadable" or "encrypted".</summary>
    public static ParsedDocument UnreadableDocument(string mime, DocReadFailure failure = DocReadFailure.Unreadable) => new()
    {
        MimeType = mime,
        Sections = Array.Empty<ParsedSection>(),
        Extras = new Dictionary<string, string>
        {
            ["error"] = failure == DocReadFailure.Encrypted ? "encrypted" : "unreadable",
        },
    };

    /// <summary>
    /// Encrypted when an Office Open XML file is a compound file instead (magic D0 CF 11 E0): the
    /// wrapper Office puts around a password-protected .docx, .xlsx or .pptx.
    /// </summary>
    public static DocReadFailure FailureOf(MemoryStream content) =>
        content.Length >= 4 && content.GetBuffer().AsSpan(0, 4).SequenceEqual((byte[])[0xD0, 0xCF, 0x11, 0xE0])
            ? DocReadFailure.Encrypted
            : DocReadFailure.Unreadable;
}
