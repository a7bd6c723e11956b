namespace Sybevel.Engine.Indexing;

/// <summary>What a parser read from one file: its MIME type and its sections in order.</summary>
public sealed record ParsedDocument
{
    public required string MimeType { get; init; }

    public required IReadOnlyList<ParsedSection> Sections { get; init; }

    /// <summary>"error" becomes the file's error when no chunk comes out (e.g. "unreadable").</summary>
    public IReadOnlyDictionary<string, string>? Extras { get; init; }
}

/// <summary>One page, slide, sheet or heading's text.</summary>
public sealed record ParsedSection
{
    public int SectionIndex { get; init; }

    public required string Text { get; init; }

    /// <summary>True when the text ends on whole sentences (prose), false for fragments.</summary>
    public bool SentencesAreComplete { get; init; }

    /// <summary>1-based page or slide number, when the format has pages.</summary>
    public int? PageNumber { get; init; }

    public string? Heading { get; init; }

    public int? HeadingLevel { get; init; }

    /// <summary>Set for spreadsheet rows; the chunker then chunks by rows.</summary>
    public string? SheetName { get; init; }

    public int? RowStart { get; init; }

    public int? RowEnd { get; init; }

    /// <summary>"kind" = "code", "table" or "footnote"; "hidden" for hidden sheets.</summary>
    public Dictionary<string, string>? Extras { get; init; }
}
