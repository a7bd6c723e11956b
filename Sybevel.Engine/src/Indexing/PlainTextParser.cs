using System.Text;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Plain text and CSV files as one section, decoded by their byte-order mark, else as UTF-8 when
/// the bytes are valid UTF-8, else as Windows-1252. A CSV section is marked as a table, so the
/// chunker splits it only between lines.
/// </summary>
public sealed class PlainTextParser : IFileParser
{
    /// <summary>Throws on invalid bytes, which is how text that is not UTF-8 is told apart.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    public bool SupportsMimeType(string mimeType) => mimeType is MimeTypes.PlainText or MimeTypes.Csv;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var csv = Path.GetExtension(sourcePath).Equals(".csv", StringComparison.OrdinalIgnoreCase);
        var text = await ReadTextAsync(input, ct).ConfigureAwait(false);
        return new ParsedDocument
        {
            MimeType = csv ? MimeTypes.Csv : MimeTypes.PlainText,
            Sections =
            [
                new ParsedSection
                {
                    SectionIndex = 0,
                    Text = text,
                    SentencesAreComplete = !csv,
                    Extras = csv ? new() { ["kind"] = "table" } : null,
                },
            ],
        };
    }

    /// <summary>The whole stream as text, in the encoding it was detected to have.</summary>
    internal static async Task<string> ReadTextAsync(Stream input, CancellationToken ct)
    {
        using var buffered = new MemoryStream();
        await input.CopyToAsync(buffered, ct).ConfigureAwait(false);
        buffered.Position = 0;
        // A byte-order mark switches the reader to its own encoding; without one it reads strict UTF-8.
        using var reader = new StreamReader(buffered, StrictUtf8, detectEncodingFromByteOrderMarks: true);
        try
        {
            return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        }
        catch (DecoderFallbackException)
        {
            return Windows1252.GetString(buffered.GetBuffer(), 0, (int)buffered.Length);
        }
    }
}
