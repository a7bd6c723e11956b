using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Search;

/// <summary>
/// Fuses BM25 and dense rankings per query, keeps one best chunk per file, drops loosely related
/// meaning-only files, boosts files whose names contain query words, and collapses files with the
/// same content hash to one result.
/// </summary>
public sealed class SearchService : ISearchService
{
    // Upper bound on the hits each ranker contributes to fusion.
    private const int PerRankerLimit = 300;
    /// <summary>
    /// Keeps a single long file from filling a ranker's 300 slots; a file with 10 matching chunks
    /// contributes only its first 8.
    /// </summary>
    private const int MaxChunksPerFilePerRanker = 8;
    /// <summary>
    /// 300 × 3 = 900 hits are fetched per ranker before per-file capping cuts each list back to
    /// 300.
    /// </summary>
    private const int OverFetchFactor = 3;

    // Match-relevance gate for dense hits: a hit whose distance lies more than
    // the margin beyond the query's own best dense hit, or beyond the absolute
    // ceiling, is treated as having nothing genuinely relevant to offer.
    private const double VectorOnlyDistanceMargin = 0.12;
    private const double VectorOnlyMaxDistance = 1.0;

    // Multiplier applied to the fused score of a file whose name contains a
    // query token as a separator-delimited segment.
    private const double FilenameBoostFactor = 1.7;

    private readonly IBM25Search _bm25;
    private readonly IDenseSearch _dense;
    private readonly ISqliteStore _store;
    private readonly ILogger<SearchService> _logger;

    public SearchService(IBM25Search bm25, IDenseSearch dense, ISqliteStore store, ILogger<SearchService> logger)
    {
        _bm25 = bm25;
        _dense = dense;
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// The two ranked retrieval pools plus what the relevance gate needs to know
    /// about the fetch that produced them. <c>QueryBestDistance</c> is the best
    /// dense distance of the global fetch; <c>StrongBm25Score</c> is set only by
    /// scoped retrieval when the global BM25 fetch fell back to the un-ANDed
    /// FTS query.
    /// </summary>
    private sealed record CandidatePool(
        IReadOnlyList<ChunkHit> Bm25,
        IReadOnlyList<ChunkHit> Dense,
        string FtsQuery,
        double? QueryBestDistance,
        double? StrongBm25Score);

    /// <summary>
    /// Returns an empty list for a blank query or non-positive topK. Otherwise returns at most topK
    /// results, one per file and one per content hash, ordered by boosted fused score.
    /// </summary>
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(
        string query,
        int topK = 20,
        string? scopePath = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<SearchResult>();
        if (topK <= 0) return Array.Empty<SearchResult>();

        var prepared = QueryPreprocessor.Prepare(query);

        // Pull more candidates from each ranker than are kept after capping so
        // RRF fusion has a pool to choose from.
        var fetchLimit = PerRankerLimit * OverFetchFactor;

        CandidatePool pool;
        if (string.IsNullOrWhiteSpace(scopePath))
        {
            pool = await FetchCandidatesAsync(prepared, fetchLimit, null, ct).ConfigureAwait(false);
        }
        else
        {
            pool = await FetchScopedCandidatesAsync(prepared, fetchLimit, topK, scopePath, ct)
                .ConfigureAwait(false);
        }

        // The pool's FtsQuery is discarded here; hydration highlights with the un-ANDed form, so
        // snippets mark any query token.
        var (bm25Hits, denseHits, _, queryBestDistance, strongBm25Score) = pool;

        // Capping renumbers ranks 1..n, so RRF sees ranks with no gaps where a file's extra chunks
        // were skipped.
        var cappedBm25 = CapChunksPerFile(bm25Hits, MaxChunksPerFilePerRanker, PerRankerLimit);
        var cappedDense = CapChunksPerFile(denseHits, MaxChunksPerFilePerRanker, PerRankerLimit);

        // Pure RRF (k=60): a chunk in both rankers ~doubles its fused score over
        // one in a single ranker -- no arbitrary per-method weighting.
        var fused = RrfFuser.Fuse(cappedBm25, cappedDense, k: RrfFuser.DefaultK);
        if (fused.Count == 0) return Array.Empty<SearchResult>();

        // BM25 matched nothing: a dense-only result is kept only when its best
        // hit lies within a loose absolute distance.
        if (cappedBm25.Count == 0
            && (cappedDense.Count == 0 || cappedDense[0].RawScore > 1.2))
            return Array.Empty<SearchResult>();

        // Dedup to one chunk per file: the chunk with the highest fused score
        // wins, and a file counts as matched by a ranker when any of its chunks
        // was.
        var bestPerFile = new Dictionary<long, (long chunkId, double score, bool bm25, bool vector)>();
        foreach (var (chunkId, fileId, score, fromBm25, fromVector) in fused)
        {
            if (bestPerFile.TryGetValue(fileId, out var prior))
            {
                // Strict greater-than means that on equal scores the chunk already stored stays.
                var bestChunkId = score > prior.score ? chunkId : prior.chunkId;
                var bestScore = Math.Max(score, prior.score);
                bestPerFile[fileId] = (bestChunkId, bestScore, prior.bm25 || fromBm25, prior.vector || fromVector);
            }
            else
            {
                bestPerFile[fileId] = (chunkId, score, fromBm25, fromVector);
            }
        }

        // Match-relevance gate evaluated per best-chunk-per-file, before the
        // topK cut: a file whose best dense distance is too far beyond the
        // query's own best dense hit is dropped unless BM25 backs it.
        if (cappedDense.Count > 0 && queryBestDistance is double queryBest)
        {
            // Lower is better for dense raw scores, so the per-file minimum is each file's closest
            // chunk.
            var bestDenseDistanceByFile = BestRawScorePerFile(cappedDense);
            var bm25MatchedFiles = strongBm25Score is null
                ? null
                : BestRawScorePerFile(cappedBm25);
            List<long>? fileIdsToDrop = null;
            foreach (var (fileId, entry) in bestPerFile)
            {
                if (entry.bm25)
                {
                    // Without a strong-score cutoff any BM25 match keeps the
                    // file; otherwise its best BM25 score must reach the cutoff.
                    if (bm25MatchedFiles is null
                        || bm25MatchedFiles[fileId] <= strongBm25Score!.Value) continue;
                }
                // A file with no dense hit that did not pass the BM25 check is dropped.
                if (bestDenseDistanceByFile.TryGetValue(fileId, out var vectorDistance)
                    && !IsVectorOnlyHitTooLoose(vectorDistance, queryBest)) continue;
                (fileIdsToDrop ??= new List<long>()).Add(fileId);
            }
            if (fileIdsToDrop is not null)
                foreach (var id in fileIdsToDrop) bestPerFile.Remove(id);
            if (bestPerFile.Count == 0) return Array.Empty<SearchResult>();
        }

        // Fetch the finalists' name and content hash once. Files whose name
        // contains a surviving query token get their fused score boosted before
        // ordering; ties break on file id. Only one result is kept per distinct
        // content hash, so identical copies of a document appear once.
        var fileMeta = await GetFileMetaAsync(bestPerFile, ct).ConfigureAwait(false);
        var ordered = bestPerFile
            .Select(kvp =>
            {
                var entry = kvp.Value;
                // The boost only changes ordering. The gate above has already run on unboosted
                // scores.
                if (prepared.SurvivingTokens.Count > 0
                    && fileMeta.TryGetValue(kvp.Key, out var meta)
                    && FilenameMatchesAnyToken(meta.name, prepared.SurvivingTokens))
                    entry = (entry.chunkId, entry.score * FilenameBoostFactor, entry.bm25, entry.vector);
                return new KeyValuePair<long, (long chunkId, double score, bool bm25, bool vector)>(kvp.Key, entry);
            })
            .OrderByDescending(kvp => kvp.Value.score)
            .ThenBy(kvp => kvp.Key)
            .ToList();
        var topFiles = new List<KeyValuePair<long, (long chunkId, double score, bool bm25, bool vector)>>(topK);
        HashSet<string>? seenHashes = null;
        foreach (var kvp in ordered)
        {
            // A NULL content_hash reads back as "", so such
            // files are never collapsed.
            if (fileMeta.TryGetValue(kvp.Key, out var meta)
                && !string.IsNullOrEmpty(meta.hash)
                && !(seenHashes ??= new HashSet<string>(StringComparer.Ordinal)).Add(meta.hash))
                continue;
            topFiles.Add(kvp);
            // Duplicates are skipped before the count is checked, so they never use up a topK
            // slot. Files missing from fileMeta are kept.
            if (topFiles.Count == topK) break;
        }

        return await HydrateResultsAsync(topFiles, prepared.Bm25FtsQuery, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Both rankers list hits ascending by raw score, so the lowest score per file is its best.
    /// </summary>
    private static Dictionary<long, double> BestRawScorePerFile(IReadOnlyList<ChunkHit> hits)
    {
        var map = new Dictionary<long, double>();
        foreach (var hit in hits)
            if (!map.TryGetValue(hit.FileId, out var prior) || hit.RawScore < prior)
                map[hit.FileId] = hit.RawScore;
        return map;
    }

    /// <summary>
    /// Retrieval when <paramref name="scopePath"/> is set. The global pool is
    /// fetched first; then the global pool's FTS query and the dense query run
    /// inside <paramref name="scopePath"/>. If the global BM25 fetch saturated,
    /// scoped BM25 hits are cut at the weakest globally admitted file. If the
    /// global fetch fell back to the un-ANDed FTS query, the score of the
    /// topK-th global file becomes the strong-BM25 cutoff for the relevance gate.
    /// </summary>
    private async Task<CandidatePool> FetchScopedCandidatesAsync(
        PreparedQuery prepared,
        int fetchLimit,
        int topK,
        string scopePath,
        CancellationToken ct)
    {
        // The global fetch runs first because its FTS form (AND or fallback) and its best dense
        // distance drive the scoped run. A scoped search therefore issues four or five queries.
        var global = await FetchCandidatesAsync(prepared, fetchLimit, null, ct).ConfigureAwait(false);

        // Scoped BM25 reuses the global FTS form and never falls back on its own.
        Task<IReadOnlyList<ChunkHit>> bm25Task =
            _bm25.SearchWithFtsQueryAsync(global.FtsQuery, fetchLimit, scopePath, ct);
        Task<IReadOnlyList<ChunkHit>> denseTask = _dense.SearchAsync(prepared.DenseQuery, fetchLimit, scopePath, ct);
        await Task.WhenAll(bm25Task, denseTask).ConfigureAwait(false);
        var bm25Hits = bm25Task.Result;
        double? strongBm25Score = null;
        if (global.Bm25.Count > 0)
        {
            var globalCapped = CapChunksPerFile(global.Bm25, MaxChunksPerFilePerRanker, PerRankerLimit);
            // A full 900-hit global fetch may hide weaker matches. Scoped hits weaker than the
            // last globally admitted chunk would never have ranked globally. TakeWhile relies on
            // scoped hits being ordered ascending by score.
            if (global.Bm25.Count >= fetchLimit)
            {
                // Saturation is judged over the same per-file-capped set the rank
                // lists are built from.
                var weakestAdmitted = globalCapped[^1].RawScore;
                bm25Hits = [.. bm25Hits.TakeWhile(h => h.RawScore <= weakestAdmitted)];
            }
            // The two strings differ only when the global AND query found nothing and the fallback
            // ran.
            if (!string.Equals(global.FtsQuery, prepared.Bm25FtsQueryAnd, StringComparison.Ordinal))
            {
                // globalCapped is chunk-level, so this is the topK-th capped chunk's score.
                // Example: topK 20 with 5 capped hits uses index 4. SearchAsync guarantees topK >
                // 0 and the enclosing check guarantees a non-empty list.
                strongBm25Score = globalCapped[Math.Min(topK, globalCapped.Count) - 1].RawScore;
            }
        }
        return new CandidatePool(
            Bm25: bm25Hits,
            Dense: denseTask.Result,
            FtsQuery: global.FtsQuery,
            QueryBestDistance: global.QueryBestDistance,
            StrongBm25Score: strongBm25Score);
    }

    private async Task<CandidatePool> FetchCandidatesAsync(
        PreparedQuery prepared,
        int fetchLimit,
        string? scopePath,
        CancellationToken ct)
    {
        // Runs BM25 (AND form of the query) and dense concurrently.
        Task<IReadOnlyList<ChunkHit>> bm25Task =
            _bm25.SearchWithFtsQueryAsync(prepared.Bm25FtsQueryAnd, fetchLimit, scopePath, ct);
        Task<IReadOnlyList<ChunkHit>> denseTask =
            _dense.SearchAsync(prepared.DenseQuery, fetchLimit, scopePath, ct);
        await Task.WhenAll(bm25Task, denseTask).ConfigureAwait(false);

        var bm25Hits = bm25Task.Result;
        // Records which FTS form produced the hits, so scoped retrieval can detect that the
        // fallback was used.
        var ftsQuery = prepared.Bm25FtsQueryAnd;

        // If the AND query returned nothing, retry with the un-ANDed query.
        if (bm25Hits.Count == 0 && !string.Equals(prepared.Bm25FtsQueryAnd, prepared.Bm25FtsQuery, StringComparison.Ordinal))
        {
            // The retry runs after the dense search has finished and only when the two forms
            // differ, so the same query is never sent twice.
            ftsQuery = prepared.Bm25FtsQuery;
            bm25Hits = await _bm25.SearchWithFtsQueryAsync(ftsQuery, fetchLimit, scopePath, ct)
                .ConfigureAwait(false);
        }

        // Takes the first dense hit as the query's best distance, which relies on dense results
        // being ordered by ascending distance.
        var denseHits = denseTask.Result;
        return new CandidatePool(
            Bm25: bm25Hits,
            Dense: denseHits,
            FtsQuery: ftsQuery,
            QueryBestDistance: denseHits.Count > 0 ? denseHits[0].RawScore : null,
            StrongBm25Score: null);
    }

    /// <summary>
    /// Preserves input order, keeps at most maxPerFile hits per file and stops at limit. An empty
    /// input is returned unchanged rather than copied.
    /// </summary>
    public static IReadOnlyList<ChunkHit> CapChunksPerFile(IReadOnlyList<ChunkHit> hits, int maxPerFile, int limit)
    {
        if (hits.Count == 0) return hits;

        var perFileCount = new Dictionary<long, int>();
        var capped = new List<ChunkHit>(Math.Min(hits.Count, limit));
        foreach (var hit in hits)
        {
            perFileCount.TryGetValue(hit.FileId, out var n);
            if (n >= maxPerFile) continue;

            perFileCount[hit.FileId] = n + 1;
            capped.Add(new ChunkHit
            {
                ChunkId = hit.ChunkId,
                FileId = hit.FileId,
                Rank = capped.Count + 1,
                RawScore = hit.RawScore,
            });
            if (capped.Count == limit) break;
        }
        return capped;
    }

    /// <summary>
    /// Example with a query best of 0.40: 0.55 is too loose (0.15 &gt; 0.12), 0.50 passes, and 1.05
    /// is too loose whatever the query best is.
    /// </summary>
    public static bool IsVectorOnlyHitTooLoose(double bestDistance, double queryBestDistance)
        => bestDistance > VectorOnlyMaxDistance || bestDistance - queryBestDistance > VectorOnlyDistanceMargin;

    // Name and content hash per candidate file.
    private async Task<Dictionary<long, (string name, string hash)>> GetFileMetaAsync(
        Dictionary<long, (long chunkId, double score, bool bm25, bool vector)> candidates,
        CancellationToken ct)
    {
        var meta = new Dictionary<long, (string name, string hash)>(candidates.Count);
        if (candidates.Count == 0) return meta;

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // One parameter per candidate. Candidates come from two capped lists of 300, so at most
        // 600 ids are bound.
        var sb = new StringBuilder("SELECT id, name, content_hash FROM files WHERE id IN (");
        var i = 0;
        foreach (var id in candidates.Keys)
        {
            if (i > 0) sb.Append(',');
            var p = "@p" + i;
            sb.Append(p);
            cmd.Parameters.AddWithValue(p, id);
            i++;
        }
        sb.Append(')');
        cmd.CommandText = sb.ToString();

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            meta[reader.GetInt64(0)] = (reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2));
        return meta;
    }

    /// <summary>
    /// Source strings that don't parse, compared case-insensitively, are reported as Local.
    /// </summary>
    private static FileSource ParseSource(string raw) =>
        Enum.TryParse<FileSource>(raw, ignoreCase: true, out var src) ? src : FileSource.Local;

    // "Which part of this file matched?" -- the chunks of one specific file
    // FTS returns for the query, ranked by bm25(). The snippet() function
    // picks its own best ~32-token window within each chunk.
    public async Task<IReadOnlyList<MatchedChunk>> GetMatchedChunksForFileAsync(
        long fileId,
        string query,
        int limit = 5,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query) || limit <= 0) return Array.Empty<MatchedChunk>();

        var prepared = QueryPreprocessor.Prepare(query);
        // Skips the query when preprocessing leaves nothing to match.
        if (string.IsNullOrEmpty(prepared.Bm25FtsQuery)) return Array.Empty<MatchedChunk>();

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // FTS5 bm25() gives better matches smaller values, so ascending order puts the best chunk
        // first.
        cmd.CommandText =
            "SELECT c.id, c.chunk_idx, c.page_num, c.section_heading,\n" +
            "       bm25(chunks_fts) AS score,\n" +
            "       snippet(chunks_fts, 0, '<b>', '</b>', '…', 32) AS snippet\n" +
            "FROM chunks_fts\n" +
            "JOIN chunks c ON c.id = chunks_fts.rowid\n" +
            "WHERE chunks_fts MATCH @q\n" +
            "  AND c.file_id = @fileId\n" +
            "ORDER BY score\n" +
            "LIMIT @limit;";
        cmd.Parameters.AddWithValue("@q", prepared.Bm25FtsQuery);
        cmd.Parameters.AddWithValue("@fileId", fileId);
        cmd.Parameters.AddWithValue("@limit", limit);

        var results = new List<MatchedChunk>(limit);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new MatchedChunk
            {
                ChunkId = reader.GetInt64(0),
                ChunkIdx = reader.GetInt32(1),
                PageNumber = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                SectionHeading = reader.IsDBNull(3) ? null : reader.GetString(3),
                Score = reader.GetDouble(4),
                Snippet = reader.GetString(5),
            });
        }
        return results;
    }

    /// <summary>
    /// First characters of a file's first indexed chunk -- the "what is this file"
    /// blurb. The truncation is done by SUBSTR inside SQLite. Empty string (not
    /// null) when the file has no chunks at all.
    /// </summary>
    public async Task<string> GetOpeningTextAsync(long fileId, int maxChars = 600, CancellationToken ct = default)
    {
        if (maxChars <= 0) return string.Empty;

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT SUBSTR(raw_text, 1, @max) FROM chunks\n" +
            "WHERE file_id = @fileId ORDER BY chunk_idx LIMIT 1;";
        cmd.Parameters.AddWithValue("@fileId", fileId);
        cmd.Parameters.AddWithValue("@max", maxChars);

        // Both a missing row (null) and NULL raw_text (DBNull) end up as an empty string through
        // the "as string" cast.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string ?? string.Empty;
    }

    // The indexed files ordered by `files.mtime DESC, files.id DESC`, each with
    // the first 200 characters of its first chunk, optionally restricted to
    // scopePath. Only files with at least one chunk are listed.
    public async Task<IReadOnlyList<SearchResult>> BrowseRecentAsync(
        string? scopePath = null,
        int limit = 50,
        CancellationToken ct = default)
    {
        if (limit <= 0) return Array.Empty<SearchResult>();

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The clause matches the folder itself or any path under the prefix, case-insensitively.
        // Bind is only called when the clause is present, because only then does the command use
        // those parameters.
        var scopeClause = string.IsNullOrWhiteSpace(scopePath)
            ? ""
            : "AND (f.path = @scopeFolder COLLATE NOCASE OR substr(f.path, 1, length(@scopePrefix)) = @scopePrefix COLLATE NOCASE)";
        cmd.CommandText =
            "SELECT f.id, f.path, f.name, f.extension, f.size_bytes, f.source,\n" +
            "       c.id, c.chunk_idx, SUBSTR(c.raw_text, 1, 200), c.page_num, c.section_heading\n" +
            "FROM files f\n" +
            "JOIN chunks c ON c.id = (\n" +
            "    SELECT id FROM chunks WHERE file_id = f.id ORDER BY chunk_idx LIMIT 1)\n" +
            $"WHERE f.chunk_count > 0 {scopeClause}\n" +
            "ORDER BY f.mtime DESC, f.id DESC\n" +
            "LIMIT @limit;";
        if (scopeClause.Length > 0) PathScope.Bind(cmd, scopePath);
        cmd.Parameters.AddWithValue("@limit", limit);

        var results = new List<SearchResult>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            results.Add(new SearchResult
            {
                FileId = reader.GetInt64(0),
                FilePath = reader.GetString(1),
                FileName = reader.GetString(2),
                Extension = reader.GetString(3),
                SizeBytes = reader.GetInt64(4),
                Source = ParseSource(reader.GetString(5)),
                BestChunkId = reader.GetInt64(6),
                BestChunkIdx = reader.GetInt32(7),
                Snippet = reader.IsDBNull(8) ? "" : reader.GetString(8),
                PageNumber = reader.IsDBNull(9) ? null : reader.GetInt32(9),
                SectionHeading = reader.IsDBNull(10) ? null : reader.GetString(10),
                Score = 0,
                MatchedByBm25 = false,
                MatchedByVector = false,
            });
        }
        return results;
    }

    // Characters that split a file name into the segments matched by
    // FilenameMatchesAnyToken.
    private static readonly char[] FilenameSeparators = [' ', '_', '-', '.', '(', ')', '[', ']', '{', '}'];

    /// <summary>
    /// Exact-token filename matching. The file name without its extension is
    /// split on <see cref="FilenameSeparators"/>; a file matches when a query
    /// token's words equal consecutive segments, or when a multi-word token's
    /// words glued together equal one segment. Comparisons are
    /// <c>OrdinalIgnoreCase</c>.
    /// </summary>
    public static bool FilenameMatchesAnyToken(string fileName, IReadOnlyList<string> tokens)
    {
        // Matches whole segments only. Example: "Project-Plan_v2.docx" gives segments [Project,
        // Plan, v2]. The token "project plan" matches as a run, and "ProjectPlan.docx" matches
        // through the glued form, but "plan" does not match "Planning".
        if (tokens.Count == 0 || string.IsNullOrEmpty(fileName)) return false;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrEmpty(stem)) return false;
        var segments = stem.Split(FilenameSeparators, StringSplitOptions.RemoveEmptyEntries);
        var n = segments.Length;

        foreach (var token in tokens)
        {
            // Almost every token is one word, but in principle a token can be
            // several words separated by spaces.
            var words = token.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;

            // A multi-word token may also appear glued together in the name.
            var joined = words.Length > 1 ? string.Concat(words) : null;

            for (var i = 0; i < n; i++)
            {
                if (joined is not null
                    && string.Equals(segments[i], joined, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (i + words.Length <= n)
                {
                    var run = true;
                    for (var j = 0; j < words.Length && run; j++)
                        run = string.Equals(segments[i + j], words[j], StringComparison.OrdinalIgnoreCase);
                    if (run) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Loads each top file's metadata and its best chunk, with an FTS snippet
    /// when the chunk matches <paramref name="ftsQuery"/> (else its first 200
    /// characters), tagged with which of the two rankers brought it in.
    /// </summary>
    private async Task<List<SearchResult>> HydrateResultsAsync(
        List<KeyValuePair<long, (long chunkId, double score, bool bm25, bool vector)>> topFiles,
        string ftsQuery,
        CancellationToken ct)
    {
        // Results can be shorter than topFiles when a file or chunk is no longer found; that entry
        // is skipped.
        if (topFiles.Count == 0) return new List<SearchResult>();

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        var results = new List<SearchResult>(topFiles.Count);
        foreach (var kvp in topFiles)
        {
            // Issues one query per file on a shared connection, so cancellation is checked between
            // round trips.
            ct.ThrowIfCancellationRequested();
            var fileId = kvp.Key;
            var (chunkId, fusedScore, fromBm25, fromVector) = kvp.Value;

            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT f.path, f.name, f.extension, f.size_bytes,\n" +
                "       c.id, c.chunk_idx, c.raw_text, c.page_num, c.section_heading,\n" +
                "       COALESCE(\n" +
                "           (SELECT snippet(chunks_fts, 0, '<b>', '</b>', '…', 32)\n" +
                "            FROM chunks_fts WHERE chunks_fts MATCH @q AND rowid = c.id),\n" +
                "           SUBSTR(c.raw_text, 1, 200)) AS snippet,\n" +
                "       f.source\n" +
                "FROM files f\n" +
                "JOIN chunks c ON c.id = @chunkId\n" +
                "WHERE f.id = @fileId;";
            // An empty FTS query is replaced by a placeholder term so the MATCH subquery stays
            // well-formed. Whenever the subquery yields no row, COALESCE falls back to the chunk's
            // first 200 characters.
            cmd.Parameters.AddWithValue("@q", string.IsNullOrEmpty(ftsQuery) ? "x" : ftsQuery);
            cmd.Parameters.AddWithValue("@fileId", fileId);
            cmd.Parameters.AddWithValue("@chunkId", chunkId);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                results.Add(new SearchResult
                {
                    FileId = fileId,
                    FilePath = reader.GetString(0),
                    FileName = reader.GetString(1),
                    Extension = reader.GetString(2),
                    SizeBytes = reader.GetInt64(3),
                    BestChunkId = reader.GetInt64(4),
                    BestChunkIdx = reader.GetInt32(5),
                    Snippet = reader.GetString(9),
                    PageNumber = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                    SectionHeading = reader.IsDBNull(8) ? null : reader.GetString(8),
                    Score = fusedScore,
                    MatchedByBm25 = fromBm25,
                    MatchedByVector = fromVector,
                    Source = ParseSource(reader.GetString(10)),
                });
            }
        }
        return results;
    }
}
