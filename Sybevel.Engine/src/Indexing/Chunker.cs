using System.Collections.Concurrent;
using System.Text;
using FastBertTokenizer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Recursive chunker that decomposes text into units no larger than the token budget.
///
/// Levels:
/// <list type="number">
///   <item><description>Paragraphs (split on blank lines).</description></item>
///   <item><description>Sentences (paragraphs &gt; budget).</description></item>
///   <item><description>Words (sentences &gt; budget). Never fragment a single word; if a word
///     alone exceeds the budget, fall back to raw character splitting.</description></item>
///   <item><description>Aggregate units up to <c>MaxTokens</c> minus the measured prefix size,
///     emit with prepended prefix.</description></item>
///   <item><description>Cross-chunk overlap: up to <c>OverlapTokens</c> carried at the stitch boundary.</description></item>
/// </list>
///
/// Code blocks and markdown tables are kept whole when they fit, and otherwise split only on
/// blank-line (code) or line (table) boundaries.
/// </summary>
public sealed class Chunker : IChunker
{
    private const int CountBufferSize = 1024;

    /// <summary>
    /// A BertTokenizer loaded with the encoder's vocab, used to count tokens.
    /// </summary>
    private readonly BertTokenizer _tokenizer;
    private readonly ILogger<Chunker> _logger;

    public Chunker(IOptions<SybevelOptions> options, ILogger<Chunker> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _logger = logger;

        // Share the same vocab as the encoder.
        var path = options.Value.ModelsDirectory;
        // A relative models directory is resolved against the application folder, not the working
        // directory.
        if (!Path.IsPathRooted(path)) path = Path.Combine(AppContext.BaseDirectory, path);
        var vocab = Path.Combine(path, options.Value.EmbeddingModelId, "vocab.txt");
        if (!File.Exists(vocab))
            throw new FileNotFoundException("Tokenizer vocab not found: " + vocab, vocab);

        _tokenizer = new BertTokenizer();
        // This blocks until the vocab is loaded, so CountTokens works as soon as construction
        // returns.
        _tokenizer.LoadVocabularyAsync(
            vocab,
            true,
            "[UNK]",
            "[CLS]",
            "[SEP]",
            "[PAD]",
            NormalizationForm.FormD).GetAwaiter().GetResult();
    }

    public IEnumerable<ProducedChunk> ChunkDocument(ParsedDocument document, ChunkingContext context)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(context);

        // The index carries across sections, so chunk indices run 0, 1, 2… over the whole
        // document.
        var chunkIdx = 0;
        foreach (var section in document.Sections)
        {
            foreach (var chunk in ChunkSection(section, context, chunkIdx))
            {
                yield return chunk;
                chunkIdx++;
            }
        }
    }

    private IEnumerable<ProducedChunk> ChunkSection(ParsedSection section, ChunkingContext ctx, int startingChunkIdx)
    {
        var text = NormalizeLineEndings(section.Text);
        // A blank section yields no chunks and uses up no index.
        if (string.IsNullOrWhiteSpace(text)) yield break;

        var prefix = BuildPrefix(ctx, section);
        // The separator is counted too because MakeChunk joins prefix and content with it.
        var prefixTokens = CountTokens(prefix + "\n\n");
        // The 64 floor wins over the cap: with MaxTokens 510 and a 480-token prefix, content still
        // gets 64, so the full chunk exceeds 510.
        var budget = Math.Max(64, ctx.MaxTokens - prefixTokens);

        var isTabularSheet = section.SheetName is not null;

        // Atomic block detection: code fences and markdown tables.
        string? atomicKind = null;
        // Only the exact values "code" and "table" select block handling, and that check runs
        // before the spreadsheet path.
        if (section.Extras is not null && section.Extras.TryGetValue("kind", out var k)
            && (k == "code" || k == "table"))
        {
            atomicKind = k;
        }

        if (atomicKind is not null)
        {
            foreach (var piece in ChunkAtomicBlock(text, budget, ctx, atomicKind))
            {
                yield return MakeChunk(piece, prefix, section, startingChunkIdx++);
            }
            yield break;
        }

        // Spreadsheets: row-aware chunking, each chunk gets the header repeated.
        if (isTabularSheet)
        {
            // The header is repeated in every chunk so each one is readable alone. Sheet chunks
            // carry no overlap.
            var (header, body) = SplitTableHeader(text);
            // The header is counted with the newline it is joined by.
            var headerTokens = header is null ? 0 : CountTokens(header + "\n");
            var rowBudget = Math.Max(64, budget - headerTokens);

            foreach (var rowChunk in ChunkByRows(body, rowBudget, ctx))
            {
                var content = header is null ? rowChunk : header + "\n" + rowChunk;
                yield return MakeChunk(content, prefix, section, startingChunkIdx++);
            }
            yield break;
        }

        // Default recursive chunker.
        var units = Decompose(text, budget);
        foreach (var producedBlock in Aggregate(units, budget, ctx.OverlapTokens))
        {
            yield return MakeChunk(producedBlock, prefix, section, startingChunkIdx++);
        }
    }

    private ProducedChunk MakeChunk(string content, string prefix, ParsedSection section, int idx)
    {
        var full = prefix + "\n\n" + content;
        return new ProducedChunk
        {
            ChunkIdx = idx,
            Text = full,
            RawText = content,
            CharStart = 0,
            CharEnd = content.Length,
            TokenCount = CountTokens(full),
            PageNumber = section.PageNumber,
            SectionHeading = section.Heading,
        };
    }

    private static string BuildPrefix(ChunkingContext ctx, ParsedSection section)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(ctx.FileName);
        if (!string.IsNullOrEmpty(ctx.ParentDir))
            sb.Append(" | ").Append(ctx.ParentDir);
        // Only one qualifier follows the folder: heading first, else page, else sheet, e.g. "a.pdf
        // | docs | Page 3".
        if (!string.IsNullOrWhiteSpace(section.Heading))
            sb.Append(" | ").Append(section.Heading);
        else if (section.PageNumber is { } page)
            sb.Append(" | Page ").Append(page);
        else if (!string.IsNullOrWhiteSpace(section.SheetName))
            sb.Append(" | Sheet ").Append(section.SheetName);
        return sb.ToString();
    }

    // ----- Recursive chunker levels -----

    private List<string> Decompose(string text, int maxTokensPerUnit)
    {
        var results = new List<string>();
        foreach (var par in SplitParagraphs(text))
        {
            if (CountTokens(par) <= maxTokensPerUnit)
            {
                results.Add(par);
                continue;
            }

            foreach (var sentence in SplitSentences(par))
            {
                if (CountTokens(sentence) <= maxTokensPerUnit)
                {
                    results.Add(sentence);
                    continue;
                }

                foreach (var word in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A word is split by characters only when it alone exceeds the budget. Unit
                    // order always follows the text.
                    if (CountTokens(word) <= maxTokensPerUnit) results.Add(word);
                    else foreach (var frag in SplitByChars(word, maxTokensPerUnit)) results.Add(frag);
                }
            }
        }
        return results;
    }

    /// <summary>Aggregate clauses back up to targetTokens per chunk with overlap at boundaries.</summary>
    private IEnumerable<string> Aggregate(List<string> units, int targetTokens, int overlapTokens)
    {
        if (units.Count == 0) yield break;

        var current = new List<string>();
        var currentTokens = 0;

        for (var i = 0; i < units.Count; i++)
        {
            var unit = units[i];
            var unitTokens = CountTokens(unit);

            // A chunk is flushed only when it already holds a unit, so a single unit over the
            // target still becomes its own chunk.
            if (currentTokens + unitTokens > targetTokens && current.Count > 0)
            {
                yield return string.Join("\n\n", current);

                // New chunk starts with overlap from the previous chunk's tail.
                var carry = new List<string>();
                var carryTokens = 0;
                // Whole units are carried from the tail while they fit the overlap. With overlap
                // 64 and tail units of 30 then 40 tokens, only the 40 is carried.
                for (var j = current.Count - 1; j >= 0 && carryTokens < overlapTokens; j--)
                {
                    var t = CountTokens(current[j]);
                    // A last unit larger than the overlap is not carried, so a chunk never takes
                    // in a whole previous unit. An overlap of 0 carries nothing.
                    if (carryTokens + t > overlapTokens) break;
                    carry.Insert(0, current[j]);
                    carryTokens += t;
                }
                current = carry;
                currentTokens = carryTokens;
            }

            current.Add(unit);
            currentTokens += unitTokens;
        }

        if (current.Count > 0) yield return string.Join("\n\n", current);
    }

    private IEnumerable<string> ChunkAtomicBlock(string text, int budget, ChunkingContext ctx, string kind)
    {
        if (CountTokens(text) <= budget)
        {
            yield return text;
            yield break;
        }

        // Split on row/line boundaries to keep internals intact.
        var separator = kind == "table" ? "\n" : "\n\n";
        var rows = text.Split(separator);
        var current = new StringBuilder();
        var currentTokens = 0;
        foreach (var row in rows)
        {
            var rowTokens = CountTokens(row);
            // As in the main aggregation, a row larger than the budget is emitted alone rather
            // than split.
            if (currentTokens + rowTokens > budget && current.Length > 0)
            {
                yield return current.ToString().TrimEnd();
                current.Clear();
                currentTokens = 0;
            }
            current.Append(row).Append(separator);
            currentTokens += rowTokens;
        }
        if (current.Length > 0) yield return current.ToString().TrimEnd();
    }

    private IEnumerable<string> ChunkByRows(string body, int budget, ChunkingContext ctx)
    {
        // Blank lines are dropped. Each row is counted with its newline because that is how it is
        // joined.
        var rows = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();
        var tokens = 0;
        foreach (var row in rows)
        {
            var rowTok = CountTokens(row + "\n");
            if (tokens + rowTok > budget && current.Length > 0)
            {
                yield return current.ToString().TrimEnd();
                current.Clear();
                tokens = 0;
            }
            current.Append(row).Append('\n');
            tokens += rowTok;
        }
        if (current.Length > 0) yield return current.ToString().TrimEnd();
    }

    private static (string? Header, string Body) SplitTableHeader(string markdownTable)
    {
        var firstNewline = markdownTable.IndexOf('\n');
        if (firstNewline < 0) return (null, markdownTable);
        var secondNewline = markdownTable.IndexOf('\n', firstNewline + 1);
        // Fewer than two newlines means no header. Otherwise the first two lines, names and the
        // separator row, form it: "|a|\n|-|\n|1|" gives header "|a|\n|-|" and body "|1|".
        if (secondNewline < 0) return (null, markdownTable);

        var header = markdownTable[..secondNewline];
        var body = markdownTable[(secondNewline + 1)..];
        return (header, body);
    }

    private static IEnumerable<string> SplitParagraphs(string text)
    {
        // Line endings are already normalized, so only "\n\n" splits; a line holding just spaces
        // does not.
        foreach (var part in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            if (!string.IsNullOrEmpty(trimmed)) yield return trimmed;
        }
    }

    private static IEnumerable<string> SplitSentences(string paragraph)
    {
        // Naive sentence splitter: on [.!?] followed by whitespace and an uppercase
        // letter or quote. Lightweight; no LLM, no NLP library dependency.
        var start = 0;
        // Stopping one short keeps paragraph[i + 1] in range.
        for (var i = 0; i < paragraph.Length - 1; i++)
        {
            var c = paragraph[i];
            if (c is not '.' and not '!' and not '?') continue;

            var next = paragraph[i + 1];
            if (next is not ' ' and not '\t' and not '\n') continue;

            // Punctuation followed by whitespace at the very end needs no uppercase check.
            if (i + 2 < paragraph.Length)
            {
                var after = paragraph[i + 2];
                if (!char.IsUpper(after) && after is not '"' and not '\'') continue;
            }

            // Don't break on common abbreviations.
            if (c == '.' && EnglishAbbreviations.EndsInAbbreviation(paragraph.AsSpan(start, i - start))) continue;

            var s = paragraph[start..(i + 1)].Trim();
            if (!string.IsNullOrEmpty(s)) yield return s;
            // The break starts right after the punctuation, and the leading whitespace is trimmed
            // from the next sentence.
            start = i + 1;
        }
        var tail = paragraph[start..].Trim();
        if (!string.IsNullOrEmpty(tail)) yield return tail;
    }

    private static IEnumerable<string> SplitByChars(string word, int approxTokensPerChunk)
    {
        // This assumes about 4 characters per token with an 8-character floor: a budget of 470
        // gives 1880-character pieces.
        var maxChars = Math.Max(8, approxTokensPerChunk * 4);
        for (var i = 0; i < word.Length; i += maxChars)
            yield return word.Substring(i, Math.Min(maxChars, word.Length - i));
    }

    /// <summary>
    /// CRLF must be replaced before lone CR, or "\r\n" would become two newlines and read as a
    /// paragraph break.
    /// </summary>
    private static string NormalizeLineEndings(string s) => s.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    /// <summary>
    /// Counts tokens by encoding into stack buffers of <see cref="CountBufferSize"/> entries.
    /// </summary>
    private int CountTokens(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Two buffers of 1024 longs take 16 KB of stack on every call.
        Span<long> input = stackalloc long[CountBufferSize];
        Span<long> mask = stackalloc long[CountBufferSize];
        return _tokenizer.Encode(text, input, mask);
    }
}
