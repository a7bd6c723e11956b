/*
 * Tests that each file parser turns real bytes into sections, and that an indexed folder makes
 * every file findable. Each case writes its file into a temporary folder, and the shared
 * dispatcher picks a parser from the path. Fixtures are built in code. PdfPig writes the PDFs,
 * ClosedXML the workbook and OpenMcdf the compound files. Word97 lays out a small binary Word file
 * by hand and wraps it in a compound file. Damaged or protected inputs are checked through Error,
 * which expects no sections and reads the error kind from the document's extras.
 */
using System.Buffers.Binary;
using System.Text;
using OpenMcdf;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Mime;
using Sybevel.Engine.Search;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Sybevel.Tests.Engine;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder, and
/// Dispose removes it with all written files.
/// </summary>
public sealed class ParserTests : IDisposable
{
    // The parsers in the order Program.cs registers them.
    private static readonly ParserDispatcher Dispatcher = new(
        [new PdfParser(), new DocxParser(), new DocParser(), new XlsxParser(), new PptxParser(),
         new MarkdownParser(), new PlainTextParser(), new ImageParser()],
        new MimeTypeResolver());

    private readonly string _dir = Directory.CreateTempSubdirectory("sybevel-parsers-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes the bytes to disk under the given name, because the dispatcher chooses the parser
    /// from the path. If no parser claims the extension, the NotNull assertion fails.
    /// </summary>
    private async Task<ParsedDocument> ParseAsync(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        await File.WriteAllBytesAsync(path, bytes, TestContext.Current.CancellationToken);
        var parser = Dispatcher.GetParserFor(path);
        Assert.NotNull(parser);
        return await parser.ParseAsync(path, TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task Pdf_gives_a_section_per_page_and_keeps_blank_pages()
    {
        // The second page carries no text, yet it still gives a section with page number 2 and
        // empty text rather than being skipped.
        var doc = await ParseAsync("a.pdf", Pdf("Quarterly zeppelin report", blankPage: true));
        Assert.Equal(MimeTypes.Pdf, doc.MimeType);
        Assert.Equal([1, 2], doc.Sections.Select(s => s.PageNumber ?? 0));
        Assert.Contains("zeppelin", doc.Sections[0].Text);
        Assert.Equal(string.Empty, doc.Sections[1].Text);
    }

    [Fact]
    public async Task Doc_reads_text_through_the_piece_table_and_drops_field_codes()
    {
        // The field instruction between \x13 and \x14 is dropped and its result "7" between \x14
        // and \x15 is kept. Carriage returns become newlines, and the trailing one is not kept.
        var doc = await ParseAsync("a.doc", Word97("Quarterly \x13 PAGE \x14" + "7\x15 zeppelin\rreport\r"));
        Assert.Equal("Quarterly 7 zeppelin\nreport", Assert.Single(doc.Sections).Text);
        Assert.Null(doc.Extras);
    }

    [Fact]
    public async Task Markdown_splits_at_headings_and_marks_code_and_tables()
    {
        const string md = "# Plan\n\nIntro zeppelin.\n\n## Architecture\n\nThe parts.\n\n```\nvar x = 1;\n```\n\n| a | b |\n|---|---|\n| 1 | 2 |\n";
        var doc = await ParseAsync("a.md", Encoding.UTF8.GetBytes(md));
        // The fenced code block and the table each become a section of their own, marked by kind,
        // and both keep the heading of the section they sit under.
        Assert.Equal(
            [("Plan", 1, null), ("Architecture", 2, null), ("Architecture", 2, "code"), ("Architecture", 2, "table")],
            doc.Sections.Select(s => (s.Heading, s.HeadingLevel ?? 0, s.Extras?["kind"])));
        Assert.StartsWith("# Plan", doc.Sections[0].Text);
        Assert.Contains("var x = 1;", doc.Sections[2].Text);
    }

    [Fact]
    public async Task Plain_text_falls_back_to_Windows_1252_and_csv_is_a_table()
    {
        // A lone 0xE9 byte is not valid UTF-8, so the parser has to fall back to Windows-1252 to
        // read it as é.
        var txt = await ParseAsync("a.txt", [.. "caf"u8, 0xE9]);
        Assert.Equal("café", Assert.Single(txt.Sections).Text);
        // The leading UTF-8 byte order mark must not show up in the section text.
        var csv = await ParseAsync("a.csv", [0xEF, 0xBB, 0xBF, .. "name,city\nAnna,Zürich\n"u8]);
        Assert.Equal(MimeTypes.Csv, csv.MimeType);
        Assert.Equal("name,city\nAnna,Zürich\n", csv.Sections[0].Text);
        Assert.Equal("table", csv.Sections[0].Extras!["kind"]);
    }

    [Fact]
    public async Task Xlsx_gives_each_sheet_as_a_table_with_a_line_per_row()
    {
        using var book = new ClosedXML.Excel.XLWorkbook();
        var sheet = book.AddWorksheet("Animals");
        sheet.Cell(1, 1).Value = "animal";
        sheet.Cell(1, 2).Value = "note";
        sheet.Cell(2, 1).Value = "lemur";
        sheet.Cell(2, 2).Value = "lives on\nMadagascar";
        using var ms = new MemoryStream();
        book.SaveAs(ms);

        var section = Assert.Single((await ParseAsync("a.xlsx", ms.ToArray())).Sections);
        Assert.Equal("Animals", section.SheetName);
        // The newline inside a cell becomes a space, so each row stays on one table line after the
        // header row and its separator.
        Assert.Equal("| animal | note |\n|---|---|\n| lemur | lives on Madagascar |\n", section.Text);
    }

    [Fact]
    public async Task Protected_files_are_encrypted_and_damaged_ones_unreadable()
    {
        // A trailer naming an encryption dictionary whose password check the empty password fails.
        var pdf = Encoding.Latin1.GetString(Pdf("secret", blankPage: false)).Replace("trailer\n<<",
            "trailer\n<< /Encrypt << /Filter /Standard /V 1 /R 2 /P -4 /O <" + new string('1', 64) + "> /U <" + new string('2', 64) + "> >> /ID [<01><01>]");
        // The trailer gains an encryption dictionary whose password check fails for the empty
        // password, so the parser reports the file as encrypted rather than unreadable.
        Assert.Equal("encrypted", Error(await ParseAsync("locked.pdf", Encoding.Latin1.GetBytes(pdf))));
        Assert.Equal("encrypted", Error(await ParseAsync("locked.doc", Word97("secret", encrypted: true))));
        // Office wraps a password-protected .docx in a compound file.
        Assert.Equal("encrypted", Error(await ParseAsync("locked.docx", Compound(("EncryptionInfo", [1, 2, 3])))));
        // The file has a PDF header but no body, which is reported as unreadable, unlike the
        // encrypted cases above.
        Assert.Equal("unreadable", Error(await ParseAsync("broken.pdf", "%PDF-1.7\nnot a pdf"u8.ToArray())));
        // The input is a valid compound file but has no WordDocument stream, so it counts as
        // damaged rather than encrypted.
        Assert.Equal("unreadable", Error(await ParseAsync("broken.doc", Compound(("Other", [1])))));
    }

    [Fact]
    public async Task A_folder_of_every_type_is_indexed_and_each_file_found_by_a_word()
    {
        await using var host = await EngineHost.StartAsync();
        var docs = host.Folder("mixed");
        File.WriteAllBytes(Path.Combine(docs, "a.pdf"), Pdf("The pelican flew", blankPage: true));
        File.WriteAllBytes(Path.Combine(docs, "b.doc"), Word97("A walrus slept\r"));
        File.WriteAllText(Path.Combine(docs, "c.md"), "# Zoo\n\nThe narwhal swam.\n\n| animal |\n|---|\n| ocelot |\n");
        File.WriteAllText(Path.Combine(docs, "d.txt"), "A quokka smiled.");
        File.WriteAllText(Path.Combine(docs, "e.csv"), "animal,place\nwombat,burrow\n");
        // The picture is only the PNG signature, with an upper-case extension. It still counts
        // among the six indexed files.
        File.WriteAllBytes(Path.Combine(docs, "f.PNG"), [0x89, .. "PNG\r\n\x1a\n"u8]);
        await host.AddFolderAsync(docs);

        // All six files count, including the picture that yields no text.
        Assert.Equal(6, (await host.IndexAsync(docs)).FilesIndexed);

        var search = host.Get<ISearchService>();
        foreach (var (word, file) in new[] { ("pelican", "a.pdf"), ("walrus", "b.doc"), ("narwhal", "c.md"),
                     ("ocelot", "c.md"), ("quokka", "d.txt"), ("wombat", "e.csv") })
            Assert.Equal(file, Assert.Single(await search.SearchAsync(word)).FileName);
        // The picture is in, without text, waiting for the scanned-page reader.
        Assert.Equal(1, await host.ScalarAsync("SELECT scan_pending FROM files WHERE name = 'f.PNG' AND error IS NULL"));
    }

    /// <summary>
    /// Asserts that a failed parse gave no sections and returns its error kind, or null if there
    /// are no extras.
    /// </summary>
    private static string? Error(ParsedDocument doc)
    {
        Assert.Empty(doc.Sections);
        return doc.Extras?["error"];
    }

    internal static byte[] Pdf(string text, bool blankPage)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // One A4 page with the text in 12-point Helvetica at (50, 700). When blankPage is set, a
        // second page with nothing drawn is added.
        builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
        if (blankPage)
            builder.AddPage(PageSize.A4);
        return builder.Build();
    }

    /// <summary>A minimal Word 97 file: a FIB, the text as one compressed piece, and its piece table.</summary>
    internal static byte[] Word97(string text, bool encrypted = false)
    {
        // The text bytes start at offset 1024 of the WordDocument stream, after the header fields
        // written below.
        const int textAt = 1024;
        var word = new byte[textAt + text.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(word, 0xA5EC);
        BinaryPrimitives.WriteUInt16LittleEndian(word.AsSpan(2), 0xC1);
        // The locked and unlocked files differ only in this header value.
        BinaryPrimitives.WriteUInt16LittleEndian(word.AsSpan(0x0A), (ushort)(encrypted ? 0x0300 : 0x0200));
        BinaryPrimitives.WriteInt32LittleEndian(word.AsSpan(0x4C), text.Length);
        // The value 21 is the size of the table built below: 1 type byte, a 4-byte length of 16,
        // then two 4-byte positions and one 8-byte piece entry.
        BinaryPrimitives.WriteInt32LittleEndian(word.AsSpan(0x1A6), 21); // Clx at 0 in 1Table
        Encoding.Latin1.GetBytes(text).CopyTo(word, textAt);
        var table = new byte[21];
        table[0] = 0x02;
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(1), 16);
        // The positions 0 and text.Length make a single piece that covers the whole text. The zero
        // at offset 5 stays as the array allocated it.
        BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(9), text.Length);
        // Points the piece at byte 1024 as 1024 * 2 = 2048, with the high flag bit set.
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(15), 0x40000000u | textAt * 2);
        return Compound(("WordDocument", word), ("1Table", table));
    }

    private static byte[] Compound(params (string Name, byte[] Bytes)[] streams)
    {
        using var ms = new MemoryStream();
        // LeaveOpen keeps the memory stream usable after the root is disposed, and the root must
        // be disposed first so its contents are written before ToArray copies them.
        using (var root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
        {
            foreach (var (name, bytes) in streams)
            {
                using var s = root.CreateStream(name);
                s.Write(bytes);
            }
        }
        return ms.ToArray();
    }
}
