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
        FileFormatException or InvalidDataException or OpenXmlPackageException or XmlException => true,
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
}
