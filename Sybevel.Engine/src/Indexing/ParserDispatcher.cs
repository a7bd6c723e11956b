/*
 * Resolves a file path to a MIME type, then returns the first parser in registration order that
 * accepts that type; an unresolved type, or no parser that takes it, gives null.
 */
namespace Sybevel.Engine.Indexing;

/// <summary>Picks the first registered parser that takes a MIME type.</summary>
public sealed class ParserDispatcher
{
    private readonly IReadOnlyList<IFileParser> _parsers;
    private readonly IMimeTypeResolver _mime;

    public ParserDispatcher(IEnumerable<IFileParser> parsers, IMimeTypeResolver mime)
    {
        _parsers = parsers.ToArray();
        _mime = mime;
    }

    public IFileParser? GetParserForMimeType(string mimeType) =>
        _parsers.FirstOrDefault(p => p.SupportsMimeType(mimeType));

    public IFileParser? GetParserFor(string path) =>
        _mime.ResolveFromPath(path) is { } mime ? GetParserForMimeType(mime) : null;
}
