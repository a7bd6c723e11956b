/*
 * Search contracts in three layers: a keyword ranker over SQLite FTS5, a ranker by meaning, and a
 * service that blends both into one result list. The two rankers return ChunkHit lists capped by a
 * limit, while the service returns SearchResult items. The service also lists recently updated
 * files, finds the matching chunks inside one file, and returns a file's opening text.
 */
namespace Sybevel.Engine.Search;

/// <summary>Ranks chunks by more matched words.</summary>
public interface IBM25Search
{
    /// <summary>
    /// Takes the plain query text and has no scope path; the FTS variant accepts a finished MATCH
    /// expression and an optional scope.
    /// </summary>
    Task<IReadOnlyList<ChunkHit>> SearchAsync(string query, int limit, CancellationToken ct = default);

    /// <summary>
    /// Search FTS5 with an already-built query string, accepting whatever MATCH
    /// expression the caller produced.
    /// <para/>
    /// <paramref name="scopePath"/> restricts results to files under that path.
    /// </summary>
    Task<IReadOnlyList<ChunkHit>> SearchWithFtsQueryAsync(string ftsQuery, int limit, string? scopePath = null, CancellationToken ct = default);
}

/// <summary>Ranks chunks by meaning.</summary>
public interface IDenseSearch
{
    /// <summary>
    /// Has the same optional scopePath as the FTS query search, so both rankers can be limited to
    /// one path.
    /// </summary>
    Task<IReadOnlyList<ChunkHit>> SearchAsync(string query, int limit, string? scopePath = null, CancellationToken ct = default);
}

/// <summary>
/// Hybrid search that blends the two: lexical hits and ranking by meaning.
/// </summary>
public interface ISearchService
{
    /// <summary>
    /// topK defaults to 20 blended results; scopePath is optional, as it is for the rankers that
    /// feed it.
    /// </summary>
    Task<IReadOnlyList<SearchResult>> SearchAsync(string query, int topK = 20, string? scopePath = null, CancellationToken ct = default);

    /// <summary>
    /// Surface most-recently-updated files.
    /// </summary>
    Task<IReadOnlyList<SearchResult>> BrowseRecentAsync(string? scopePath = null, int limit = 50, CancellationToken ct = default);

    /// <summary>
    /// Chunks of one specific file that match a query, ranked for display.
    /// </summary>
    Task<IReadOnlyList<MatchedChunk>> GetMatchedChunksForFileAsync(long fileId, string query, int limit = 5, CancellationToken ct = default);

    /// <summary>
    /// The beginning of a file's indexed text.
    /// </summary>
    Task<string> GetOpeningTextAsync(long fileId, int maxChars = 600, CancellationToken ct = default);
}
