using System.Buffers.Binary;
using System.Text;
using OpenMcdf;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Word 97-2003 (.doc) parser: reads the compound file with OpenMcdf, takes the FIB from the
/// WordDocument stream and follows the piece table in the table stream to the body text and
/// footnotes, which become one section. A file the FIB marks as encrypted is "encrypted".
/// </summary>
public sealed class DocParser : IFileParser
{
    public bool SupportsMimeType(string mimeType) => mimeType == MimeTypes.Doc;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        using var buffered = new MemoryStream();
        await input.CopyToAsync(buffered, ct).ConfigureAwait(false);
        buffered.Position = 0;
        try
        {
            return ExtractSections(buffered, ct);
        }
        catch (Exception ex) when (ParseFailures.IsDamage(ex))
        {
            return ParseFailures.UnreadableDocument(MimeTypes.Doc);
        }
    }

    private static ParsedDocument ExtractSections(MemoryStream buffered, CancellationToken ct)
    {
        using var root = RootStorage.Open(buffered, StorageModeFlags.LeaveOpen);
        var word = ReadStream(root, "WordDocument");
        // FibBase: wIdent 0xA5EC at 0; nFib at 2 (0xC1 from Word 97 on, lower for Word 6/95, whose
        // FIB differs); flags at 0x0A with fEncrypted 0x0100 and fWhichTblStm 0x0200.
        if (BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC || BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(2)) < 0xC1)
            throw new InvalidDataException("Not a Word 97-2003 document");
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0x0A));
        if ((flags & 0x0100) != 0)
            return ParseFailures.UnreadableDocument(MimeTypes.Doc, DocReadFailure.Encrypted);
        var table = ReadStream(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");

        // FibRgLw97: ccpText at 0x4C, ccpFtn at 0x50. FibRgFcLcb97: fcClx at 0x1A2, lcbClx at 0x1A6.
        var textEnd = Int32(word, 0x4C) + Int32(word, 0x50);
        var clx = table.AsSpan(Int32(word, 0x1A2), Int32(word, 0x1A6));
        // The Clx holds Prc entries (0x01, 2-byte size, grpprl), then the Pcdt (0x02, 4-byte size, PlcPcd).
        var pos = 0;
        while (clx[pos] == 0x01)
            pos += 3 + BinaryPrimitives.ReadInt16LittleEndian(clx[(pos + 1)..]);
        if (clx[pos] != 0x02)
            throw new InvalidDataException("No piece table");
        var plc = clx.Slice(pos + 5, BinaryPrimitives.ReadInt32LittleEndian(clx[(pos + 1)..]));

        // PlcPcd: n+1 character positions, then n 8-byte piece descriptors whose fc sits at byte 2.
        var pieces = (plc.Length - 4) / 12;
        var sb = new StringBuilder();
        for (var i = 0; i < pieces; i++)
        {
            ct.ThrowIfCancellationRequested();
            var cpStart = BinaryPrimitives.ReadInt32LittleEndian(plc[(i * 4)..]);
            var cpEnd = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(plc[((i + 1) * 4)..]), textEnd);
            if (cpStart >= cpEnd)
                break;
            var fc = BinaryPrimitives.ReadUInt32LittleEndian(plc[((pieces + 1) * 4 + i * 8 + 2)..]);
            // fCompressed (bit 30): one Windows-1252 byte per character at fc/2, else UTF-16 at fc.
            sb.Append((fc & 0x40000000) != 0
                ? PlainTextParser.Windows1252.GetString(word, (int)(fc & 0x3FFFFFFF) / 2, cpEnd - cpStart)
                : Encoding.Unicode.GetString(word, (int)fc, (cpEnd - cpStart) * 2));
        }

        return new ParsedDocument
        {
            MimeType = MimeTypes.Doc,
            Sections = [new ParsedSection { SectionIndex = 0, Text = Clean(sb.ToString()), SentencesAreComplete = true }],
        };
    }

    private static byte[] ReadStream(RootStorage root, string name)
    {
        if (!root.TryOpenStream(name, out var stream))
            throw new InvalidDataException("No " + name + " stream");
        using (stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    private static int Int32(byte[] bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));

    /// <summary>
    /// Word's marks become plain text: paragraph, line and page marks end lines, cell marks become
    /// tabs, field codes (between 0x13 and 0x14) are dropped while field results stay, and other
    /// control characters (pictures, note references) go.
    /// </summary>
    private static string Clean(string text)
    {
        var sb = new StringBuilder(text.Length);
        var fields = new Stack<bool>(); // true while inside a field's code
        foreach (var c in text)
        {
            switch (c)
            {
                case '\x13': fields.Push(true); continue;
                case '\x14': if (fields.Count > 0) { fields.Pop(); fields.Push(false); } continue;
                case '\x15': if (fields.Count > 0) fields.Pop(); continue;
            }
            if (fields.Contains(true))
                continue;
            switch (c)
            {
                case '\r' or '\v' or '\f': sb.Append('\n'); break;
                case '\x07': sb.Append('\t'); break;
                case '\x1E': sb.Append('-'); break;
                case '\t' or '\n': sb.Append(c); break;
                case < ' ': break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString().Trim();
    }
}
