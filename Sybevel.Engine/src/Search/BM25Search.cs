using Microsoft.Data.Sqlite;
using Sybevel.Engine.Storage;
using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Search;

/// <summary>
/// Full-text search over the FTS5 virtual table using SQLite's built-in BM25 ranker.
/// </summary>
public sealed class BM25Search : IBM25Search
{
    private readonly ISqliteStore _store;
    private readonly ILogger<BM25Search> _logger;

    /// <summary>
    /// ASCII unit separator (U+001F). <see cref="StripFtsSpecials"/> puts it where punctuation
    /// inside a term was dropped; <see cref="QuoteForFts"/> turns such a unit into a
    /// two-phrase group (the parts spaced apart, or joined together).
    /// </summary>
    internal const char SplitMark = '\u001F';

    public BM25Search(ISqliteStore store, ILogger<BM25Search> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Search chunks using BM25 ranking. Returns ranked results with rank and raw BM25 score.
    /// <paramref name="limit"/> caps the number of results returned.
    /// </summary>
    public Task<IReadOnlyList<ChunkHit>> SearchAsync(string query, int limit, CancellationToken ct = default)
    {
        // Whitespace-only queries return before any connection is opened.
        if (string.IsNullOrWhiteSpace(query))
            return Task.FromResult<IReadOnlyList<ChunkHit>>(Array.Empty<ChunkHit>());

        var escapedQuery = EscapeForFts5(query);
        return SearchWithFtsQueryAsync(escapedQuery, limit, null, ct);
    }

    /// <summary>
    /// Run an already-built FTS5 MATCH expression. SearchAsync() escapes a plain query and calls
    /// this; callers that build their own expression call it directly.
    /// </summary>
    /// <param name="ftsQuery">FTS5 MATCH expression. Terms are already escaped by the caller.</param>
    /// <param name="limit">Maximum ranked hits to return.</param>
    /// <param name="scopePath">Folder scope: ANDed onto the WHERE clause.
    /// Joins files and matches the folder or a subfolder case-insensitively (LIKE-wildcard safe).</param>
    public async Task<IReadOnlyList<ChunkHit>> SearchWithFtsQueryAsync(
        string ftsQuery, int limit, string? scopePath = null, CancellationToken ct = default)
    {
        // EscapeForFts5 returns an empty string when every term strips to nothing (e.g. "!!! ??"),
        // and FTS5 rejects an empty MATCH, so that case ends here.
        if (string.IsNullOrWhiteSpace(ftsQuery))
            return Array.Empty<ChunkHit>();

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        if (string.IsNullOrWhiteSpace(scopePath))
        {
            // bm25() scores better matches as more negative, so ascending ORDER BY puts the best
            // hit first.
            cmd.CommandText = @"SELECT c.id AS chunk_id, c.file_id, bm25(chunks_fts) AS score
FROM chunks_fts
JOIN chunks c ON c.id = chunks_fts.rowid
WHERE chunks_fts MATCH @q
ORDER BY score
LIMIT @limit;";
        }
        else
        {
            // The prefix is compared with substr rather than LIKE, so '%' and '_' in folder names
            // match literally.
            cmd.CommandText = @"SELECT c.id AS chunk_id, c.file_id, bm25(chunks_fts) AS score
FROM chunks_fts
JOIN chunks c ON c.id = chunks_fts.rowid
JOIN files f ON f.id = c.file_id
WHERE chunks_fts MATCH @q AND (f.path = @scopeFolder COLLATE NOCASE OR substr(f.path, 1, length(@scopePrefix)) = @scopePrefix COLLATE NOCASE)
ORDER BY score
LIMIT @limit;";
            // The scoped SQL reads @scopeFolder and @scopePrefix, which must be bound before
            // execution.
            PathScope.Bind(cmd, scopePath);
        }
        cmd.Parameters.AddWithValue("@q", ftsQuery);
        cmd.Parameters.AddWithValue("@limit", limit);

        var results = new List<ChunkHit>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Rank is 1-based and follows row order, so 1 is the best hit.
        var rank = 1;
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new ChunkHit
            {
                ChunkId = reader.GetInt64(0),
                FileId = reader.GetInt64(1),
                Rank = rank++,
                RawScore = reader.GetDouble(2)
            });
        }

        return results;
    }

    /// <summary>
    /// Only these four characters split terms. Other whitespace, such as a no-break space, is
    /// dropped inside the term and becomes a SplitMark.
    /// </summary>
    private static readonly char[] _whitespaceSplit = new[] { ' ', '\t', '\n', '\r' };

    /// <summary>
    /// Turn a free-text query into an FTS5 MATCH expression that is a safe exact conjunction.
    ///
    /// Each whitespace-separated term is stripped of FTS5 special characters and double-quoted
    /// as an exact phrase, so operator words (NOT/AND/OR/NEAR) are taken literally. Terms are
    /// joined as a conjunction.
    /// </summary>
    public static string EscapeForFts5(string query)
    {
        var parts = new List<string>();
        foreach (var part in query.Split(_whitespaceSplit, StringSplitOptions.RemoveEmptyEntries))
        {
            var stripped = StripFtsSpecials(part);
            if (stripped.Length == 0)
                continue;
            parts.Add(QuoteForFts(stripped));
        }
        return JoinAllTerms(parts);
    }

    // Grouped alternatives ("(a OR b)") are joined with explicit AND whenever any unit is
    // grouped; otherwise plain whitespace (implicit AND).
    internal static string JoinAllTerms(IReadOnlyList<string> units) =>
        string.Join(units.Any(u => u.StartsWith('(')) ? " AND " : " ", units);

    // A unit holding SplitMark becomes a group of two alternatives: its parts as a
    // spaced phrase, or its parts joined without a gap.
    internal static string QuoteForFts(string unit)
    {
        if (!unit.Contains(SplitMark))
            return Quote(unit);
        // Example: foo, SplitMark, bar becomes ("foo bar" OR "foobar"). The string overload of
        // Replace is used because a char cannot be replaced with nothing.
        return "(" + Quote(unit.Replace(SplitMark, ' ')) + " OR " +
               Quote(unit.Replace(SplitMark.ToString(), "", StringComparison.Ordinal)) + ")";
    }

    private static string Quote(string text)
    {
        // Double any embedded double-quote so it cannot terminate the phrase early.
        // Normalize keeps the stored text and the quoted query in the same
        // canonical form — see FtsText.Normalize.
        return "\"" + FtsText.Normalize(text).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    internal static string StripFtsSpecials(string token)
    {
        var sb = new System.Text.StringBuilder(token.Length);
        var pendingSplit = false;
        foreach (var c in token)
        {
            // Apostrophes, hyphens, dots and underscores stay inside a term and never cause a
            // split.
            var keep = char.IsLetterOrDigit(c) || IsCombiningMark(c) || c is '\'' or '-' or '.' or '_';
            if (keep)
            {
                // A mark is added only before a kept character and after earlier output. Leading
                // and trailing punctuation leave none, and a run of dropped characters leaves one:
                // "/foo//bar/" gives foo, SplitMark, bar.
                if (pendingSplit && sb.Length > 0)
                    sb.Append(SplitMark);
                pendingSplit = false;
                sb.Append(c);
            }
            else
            {
                pendingSplit = true;
            }
        }
        return sb.ToString();
    }

    // Combining marks (Mn/Mc/Me) must survive the query-side strip: decomposed text typed in a
    // search box would otherwise be shredded at every mark while the FTS5 table keeps it.
    private static bool IsCombiningMark(char c)
    {
        var category = char.GetUnicodeCategory(c);
        return category is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark;
    }
}
