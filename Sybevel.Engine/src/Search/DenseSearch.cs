/*
 * Turns a text query into an embedding and runs a nearest-neighbour lookup over stored chunk
 * vectors in SQLite. The prefixed query is embedded and its float vector is reinterpreted as raw
 * bytes for the MATCH parameter. Result rows are joined to chunks to get each chunk's file id.
 * With a scope path, matches are limited to chunks of files at or under that path, and hits are
 * numbered from 1 by ascending distance.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Storage;

namespace Sybevel.Engine.Search;

public sealed class DenseSearch : IDenseSearch
{
    private readonly ISqliteStore _store;
    private readonly IEmbeddingGenerator<string, Embedding<float>> _embedder;
    private readonly ILogger<DenseSearch> _logger;

    public DenseSearch(ISqliteStore store, IEmbeddingGenerator<string, Embedding<float>> embedder, ILogger<DenseSearch> logger)
    {
        _store = store;
        _embedder = embedder;
        _logger = logger;
    }

    // The embedding model is asymmetric — the query needs this prefix, passages don't.
    private const string QueryInstructionPrefix = "Represent this sentence for searching relevant passages: ";

    public async Task<IReadOnlyList<ChunkHit>> SearchAsync(string query, int limit, string? scopePath = null, CancellationToken ct = default)
    {
        // A blank or whitespace query returns an empty list before the embedder is called or a
        // connection is opened.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<ChunkHit>();
        }

        var embedding = await _embedder.GenerateAsync([QueryInstructionPrefix + query], cancellationToken: ct).ConfigureAwait(false);
        // Copies the floats into a byte array in the machine's byte order, four bytes per float,
        // so a 3-dimension vector becomes 12 bytes.
        var bytes = MemoryMarshal.AsBytes(embedding[0].Vector.ToArray().AsSpan()).ToArray();

        await using var connection = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(scopePath))
        {
            command.CommandText = """
                SELECT cv.chunk_id, c.file_id, cv.distance
                FROM chunk_vectors cv
                JOIN chunks c ON c.id = cv.chunk_id
                WHERE cv.embedding MATCH @q AND k = @k
                ORDER BY cv.distance;
                """;
        }
        else
        {
            command.CommandText = """
                SELECT cv.chunk_id, c.file_id, cv.distance
                FROM chunk_vectors cv
                JOIN chunks c ON c.id = cv.chunk_id
                WHERE cv.embedding MATCH @q AND k = @k
                  AND cv.chunk_id IN (
                      SELECT sc.id FROM chunks sc JOIN files f ON f.id = sc.file_id
                      WHERE (f.path = @scopeFolder COLLATE NOCASE OR substr(f.path, 1, length(@scopePrefix)) = @scopePrefix COLLATE NOCASE))
                ORDER BY cv.distance;
                """;
            // The scoped SQL reads @scopeFolder and @scopePrefix, so they must be bound here; a
            // file matches when its path equals the folder or starts with the prefix, ignoring
            // case.
            PathScope.Bind(command, scopePath);
        }

        command.Parameters.AddWithValue("@q", bytes);
        command.Parameters.AddWithValue("@k", limit);

        var hits = new List<ChunkHit>();
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Rows arrive sorted by distance, so the first row gets Rank 1 and the third gets Rank 3.
        var rank = 1;
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // RawScore carries the distance reported by sqlite-vec.
            hits.Add(new ChunkHit
            {
                ChunkId = reader.GetInt64(0),
                FileId = reader.GetInt64(1),
                Rank = rank++,
                RawScore = reader.GetDouble(2)
            });
        }

        return hits;
    }
}
