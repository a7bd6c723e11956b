using System.Text;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Markdown parser via Markdig: a new section starts at each heading and carries its text and
/// level. Code blocks and pipe tables become sections of their own, marked with the "kind" the
/// chunker keeps whole. Section text is the markdown source, decoded as plain text is.
/// </summary>
public sealed class MarkdownParser : IFileParser
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();

    public bool SupportsMimeType(string mimeType) => mimeType == MimeTypes.Markdown;

    public async Task<ParsedDocument> ParseAsync(string filePath, CancellationToken ct = default)
    {
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        return await ParseAsync(fs, filePath, ct).ConfigureAwait(false);
    }

    public async Task<ParsedDocument> ParseAsync(Stream input, string sourcePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var source = await PlainTextParser.ReadTextAsync(input, ct).ConfigureAwait(false);
        var sections = new List<ParsedSection>();
        string? heading = null;
        int? level = null;
        var prose = new StringBuilder();

        void Add(string text, string? kind) => sections.Add(new ParsedSection
        {
            SectionIndex = sections.Count,
            Text = text,
            SentencesAreComplete = kind is null,
            Heading = heading,
            HeadingLevel = level,
            Extras = kind is null ? null : new() { ["kind"] = kind },
        });

        void FlushProse()
        {
            if (prose.Length > 0)
                Add(prose.ToString().TrimEnd(), null);
            prose.Clear();
        }

        foreach (var block in Markdown.Parse(source, Pipeline))
        {
            ct.ThrowIfCancellationRequested();
            // Link reference definitions hold only link targets, and their span is not their own.
            if (block is LinkReferenceDefinitionGroup)
                continue;
            var text = source.Substring(block.Span.Start, block.Span.Length);
            switch (block)
            {
                case HeadingBlock h:
                    FlushProse();
                    heading = InlineText(h.Inline);
                    level = h.Level;
                    prose.Append(text).Append("\n\n");
                    break;
                case CodeBlock or Table:
                    FlushProse();
                    Add(text, block is Table ? "table" : "code");
                    break;
                default:
                    prose.Append(text).Append("\n\n");
                    break;
            }
        }
        FlushProse();

        // As the Office parsers do, a file with no text still yields one empty section.
        if (sections.Count == 0)
            Add(string.Empty, null);

        return new ParsedDocument { MimeType = MimeTypes.Markdown, Sections = sections };
    }

    private static string InlineText(ContainerInline? inline) => inline is null ? string.Empty :
        string.Concat(inline.Descendants<Inline>().Select(i => i switch
        {
            LiteralInline l => l.Content.ToString(),
            CodeInline c => c.Content,
            _ => string.Empty,
        })).Trim();
}
