using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sybevel.Engine.Embedding;
using Sybevel.Engine.Storage;
using Polly;
using Polly.Retry;
using System.Threading.Channels;
using System.Diagnostics;

namespace Sybevel.Engine.Indexing;

/// <summary>
/// Hash-compares a walk's <c>(path, size, mtime)</c> against the <c>files</c> table and
/// feeds only new or changed paths into the ingest pipeline. Compare speed stays
/// near-instant on re-index.
/// </summary>
public sealed class IndexService : IIndexService
{
    /// <summary>Bump when parser output shape changes; old rows then re-index.</summary>
    public const int ParserVersion = 1;

    /// <summary>Bump when chunker output shape changes; old rows then re-index.</summary>
    public const int ChunkerVersion = 1;

    private const int TaskChannelCapacity = 1000;
    /// <summary>
    /// Also the pending-chunk count that triggers an embed flush.
    /// </summary>
    private const int ParsedChannelCapacity = 64;
    /// <summary>
    /// Also the number of chunks per embed call in the scan pipeline, not only the channel size.
    /// </summary>
    private const int EmbeddedChannelCapacity = 32;
    private const int MaxParallelismCap = 8;

    private readonly IFileWalker _walker;
    private readonly ISqliteStore _store;
    private readonly ParserDispatcher _dispatcher;
    private readonly IBulkEmbedder _embedder;
    private readonly IMimeTypeResolver _mime;
    private readonly IOptions<SybevelOptions> _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<IndexService> _logger;
    private readonly ResiliencePipeline _filePipeline;

    private readonly ScanIssueLog _scanIssues;   // per-file scan failures
    private readonly Sybevel.Engine.Scanned.IScannedTextStore? _scannedText;   // spooled OCR text for scanned-image pages; null → scans stay text-less

    public IndexService(
        IFileWalker walker,
        ISqliteStore store,
        ParserDispatcher dispatcher,
        IBulkEmbedder embedder,
        IMimeTypeResolver mime,
        IOptions<SybevelOptions> options,
        ILoggerFactory loggerFactory,
        ILogger<IndexService> logger,
        ScanIssueLog? scanIssues = null,
        Sybevel.Engine.Scanned.IScannedTextStore? scannedText = null)
    {
        _scanIssues = scanIssues ?? new ScanIssueLog();
        _scannedText = scannedText;
        _walker = walker;
        _store = store;
        _dispatcher = dispatcher;
        _embedder = embedder;
        _mime = mime;
        _options = options;
        _loggerFactory = loggerFactory;
        _logger = logger;

        // The retries apply to file access only; embedding and database writes are not retried by
        // this pipeline.
        _filePipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromMilliseconds(200),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                ShouldHandle = new PredicateBuilder()
                    .Handle<IOException>()
                    .Handle<UnauthorizedAccessException>()
            })
            .Build();
    }

    /// <summary>
    /// Close out jobs an earlier process left in <c>running</c>: it died mid-walk (app
    /// quit, crash, power) without writing a final status, which left a scan showing
    /// as perpetually live. Every surviving <c>running</c> row at startup is a leftover.
    /// </summary>
    public async Task RecoverCrashedJobsAsync(CancellationToken ct = default)
    {
        // Run this before any scan starts in this process; a scan that is live at that moment
        // would be marked failed too.
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // COALESCE keeps an error message already on the row and fills in 'process crashed' only
        // when there is none.
        cmd.CommandText =
            "UPDATE indexing_jobs SET status='failed', completed_at=@now, "
            + "error=COALESCE(error,'process crashed') WHERE status='running'";
        cmd.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var recovered = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        if (recovered > 0)
            _logger.LogWarning("Marked {Count} running job(s) as failed (crash recovery)", recovered);
    }

    /// <summary>
    /// Backlog top-up: embed every chunk that has no vector row. Also mops up any
    /// chunk an earlier interrupted run left behind. No-op when the engine has no
    /// embed provider, so it's safe to call from the background after every scan.
    /// </summary>
    public async Task EmbedBacklogAsync(CancellationToken ct = default)
    {
        // Without a provider, no schema check or model registration happens.
        if (!_embedder.IsAvailable) return;
        await _store.EnsureSchemaUpToDateAsync(ct).ConfigureAwait(false);

        // Register the active model before embedding.
        var targetId = _embedder.ActiveModelId;
        if (targetId is not null)
            await _store.EnsureEmbeddingModelAsync(targetId, ct).ConfigureAwait(false);

        // A configured batch size of 0 or less still gives batches of 1 rather than a LIMIT 0 that
        // ends at once.
        var batchSize = Math.Max(1, _options.Value.IndexingBatchSize);
        // Cursor scan, NOT one big LIMIT: walking the ids forward in fixed-size batches
        // keeps each transaction small and gives resumable progress.
        int totalEmbedded = 0;
        // Reset after every committed batch, so only an unbroken run of busy errors ends the loop.
        int consecutiveBusy = 0;
        // Ids start above 0, so the first query begins at the lowest chunk.
        long afterId = 0;
        var sw = Stopwatch.StartNew();

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var batch = new List<(long Id, string Text)>(batchSize);
            await using (var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false))
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT c.id, c.text
                    FROM chunks c
                    LEFT JOIN chunk_vectors v ON v.chunk_id = c.id
                    WHERE c.id > @after AND v.chunk_id IS NULL
                    ORDER BY c.id
                    LIMIT @limit
                    """;
                cmd.Parameters.AddWithValue("@after", afterId);
                cmd.Parameters.AddWithValue("@limit", batchSize);
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    batch.Add((reader.GetInt64(0), reader.GetString(1)));
            }
            if (batch.Count == 0) break;

            var texts = new string[batch.Count];
            for (int i = 0; i < batch.Count; i++) texts[i] = batch[i].Text;
            // The embedder runs synchronously on this task for the whole batch, before any
            // connection is opened for the write.
            var vectors = _embedder.EmbedSync(texts);

            // One transaction per batch. A failed write other than a busy database
            // propagates; the next run's top-up retries.
            try
            {
                await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
                await using var tx = conn.BeginTransaction();
                for (int i = 0; i < batch.Count; i++)
                {
                    // The raw float32 bytes in machine byte order, 4 bytes per dimension: a
                    // 384-float vector is 1536 bytes.
                    var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(vectors[i].AsSpan()).ToArray();
                    await using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = """
                            SELECT EXISTS(SELECT 1 FROM chunks WHERE id=@id)
                              AND NOT EXISTS(SELECT 1 FROM chunk_vectors WHERE chunk_id=@id)
                            """;
                        cmd.Parameters.AddWithValue("@id", batch[i].Id);
                        // Re-check inside the write transaction: the chunk may have been
                        // removed or vectorised meanwhile, and a blind INSERT would hit
                        // PRIMARY KEY(chunk_id) and abort this whole transaction.
                        var stillNeeded = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) != 0;
                        if (stillNeeded)
                        {
                            // The same command is reused; @id stays bound from the check and only
                            // @vec is added.
                            cmd.CommandText = "INSERT INTO chunk_vectors(chunk_id, embedding) VALUES(@id, @vec)";
                            cmd.Parameters.AddWithValue("@vec", bytes);
                            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                        }
                    }
                }
                await tx.CommitAsync(ct).ConfigureAwait(false);
                consecutiveBusy = 0;
                // The cursor advances only after a commit. A busy retry re-reads and re-embeds the
                // same ids.
                afterId = batch[^1].Id;
                totalEmbedded += batch.Count;
                // A short batch means no chunk with a higher id lacked a vector at query time.
                if (batch.Count < batchSize) break;   // drained the backlog
            }
            catch (SqliteException busy) when (busy.SqliteErrorCode == SQLitePCL.raw.SQLITE_BUSY)
            {
                // The scanner can hold the store's write lock for a whole batch.
                if (++consecutiveBusy > 10)
                {
                    _logger.LogWarning(busy,
                        "Backlog embedding kept hitting a busy database — deferring the rest to the next run.");
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
            }
        }
        if (totalEmbedded > 0)
            _logger.LogInformation("Embedded backlog of {Count} chunk(s) lacking vectors in {Ms}ms (post-activation re-light)",
                totalEmbedded, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Drop every indexed file row under <paramref name="folderPath"/> (the folder
    /// itself included) so an explicit re-index walks it from scratch instead of
    /// matching each file's <c>(mtime, size, versions)</c> against the stale row.
    /// Unlike startup reconciliation, which only drops rows whose files are GONE, this
    /// intentionally forgets rows of files that still exist.
    /// </summary>
    public async Task WipeFolderDataAsync(string folderPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(folderPath);
        // Trailing separators are trimmed so that "C:\Docs\" and "C:\Docs" wipe the same rows, and
        // the added separator keeps "C:\Docs2" out of the range.
        var trimmed = folderPath.TrimEnd('\\', '/');
        // The folder row itself is matched separately by exact path, since it lacks the trailing
        // separator.
        var prefix = trimmed + Path.DirectorySeparatorChar;

        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // The wiped copies may have been the originals of duplicate markers elsewhere.
        // A marker outside the folder whose content now lives only under the folder
        // would otherwise stay 'duplicate' forever — so mark it stale for re-index.
        await using var heal = conn.CreateCommand();
        heal.Transaction = (SqliteTransaction)tx;
        // This must run before the DELETE below, in the same transaction, because the subquery
        // reads the folder's rows while they still exist.
        heal.CommandText = """
            UPDATE files SET mtime = 0
            WHERE error = 'duplicate'
              AND NOT (path = @folder OR (path >= @prefixLow AND path < @prefixHigh))
              AND content_hash IN (
                  SELECT content_hash FROM files
                  WHERE (path = @folder OR (path >= @prefixLow AND path < @prefixHigh))
                    AND content_hash != ''
                    AND (error IS NULL OR error != 'duplicate'))
            """;
        // PathPrefix.Bind supplies @prefixLow and @prefixHigh; the folder row itself is matched by
        // equality.
        heal.Parameters.AddWithValue("@folder", trimmed);
        PathPrefix.Bind(heal, prefix);
        var healed = await heal.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        if (healed > 0)
            _logger.LogInformation("Marked {Count} duplicate row(s) outside {Folder} stale for re-index.",
                healed, trimmed);

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = (SqliteTransaction)tx;
        // chunks, chunk_vectors and the FTS index all cascade off files(id).
        cmd.CommandText =
            "DELETE FROM files WHERE path = @folder OR (path >= @prefixLow AND path < @prefixHigh)";
        cmd.Parameters.AddWithValue("@folder", trimmed);
        PathPrefix.Bind(cmd, prefix);

        var deleted = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // The heal update and the delete commit together; a failure in either leaves both undone.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        _logger.LogInformation("Wiped {Count} indexed file row(s) under {Folder}", deleted, trimmed);
    }

    public async Task<IndexResult> IndexFoldersAsync(
        IReadOnlyList<string> roots,
        IProgress<IndexingProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(roots);
        // Empty roots return zeros without creating a job row or touching the database.
        if (roots.Count == 0)
            return new IndexResult { FilesIndexed = 0, FilesSkipped = 0, FilesFailed = 0, ChunksIndexed = 0, FilesUnsupported = 0 };

        // The order matters: the schema must be current before the backfill and the vanished-row
        // cleanup touch files, and both run before the walk sets a new baseline.
        await _store.EnsureSchemaUpToDateAsync(ct).ConfigureAwait(false);
        await BackfillOneDriveSourceAsync(ct).ConfigureAwait(false);   // existing rows predating the source column
        await RemoveVanishedFilesAsync(roots, ct).ConfigureAwait(false);

        var exclusions = await LoadExclusionsAsync(ct).ConfigureAwait(false);
        // The job row is created only after the cleanup steps, so a failure in them leaves no
        // 'running' row behind.
        long jobId = await StartJobAsync(roots, ct).ConfigureAwait(false);

        // Per-scan performance log, beside the database. Gated by WritePerfLog.
        var dbDir = Path.GetDirectoryName(_store.DatabasePath)
                    ?? Path.Combine(AppContext.BaseDirectory, "data");
        using var perfLog = _options.Value.WritePerfLog ? new PerfLog(dbDir, _logger) : null;

        var wallClock = Stopwatch.StartNew();
        var workers = ComputeWorkerCount();
        // Startup INFO line so support logs show the effective fan-out without
        // having to read the DB.
        _logger.LogInformation("Indexing {RootCount} root(s) with {Workers} worker(s); perf log -> {Path}",
            roots.Count, workers, perfLog?.LogPath ?? "off");
        // Progress is throttled to at most one report per 100 ms so a fast walk does not flood the
        // listener.
        var throttled = progress is null ? null
            : new ThrottledProgress<IndexingProgress>(progress, TimeSpan.FromMilliseconds(100));
        var stats = new IndexingStats();
        var walkCounters = new WalkCounters();
        // Called before any worker starts, so per-file issues recorded in this scan follow it.
        _scanIssues.BeginScan(roots);

        var taskChannel = Channel.CreateBounded<IndexingTask>(
            new BoundedChannelOptions(TaskChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });

        // Parse and write run at different rates; a bounded buffer between them
        // smooths the bursts.
        var parsedChannel = Channel.CreateBounded<FileWork>(
            new BoundedChannelOptions(ParsedChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                AllowSynchronousContinuations = false
            });

        // Embed → write seam: the embed stage hands each file over with its vectors
        // attached when an embed provider is active, otherwise untouched.
        var embeddedChannel = Channel.CreateBounded<FileWork>(
            new BoundedChannelOptions(EmbeddedChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true,   // only the embed stage feeds it
                AllowSynchronousContinuations = false
            });

        var walkerTask = Task.Run(async () =>
        {
            try
            {
                await foreach (var task in _walker.WalkAsync(roots, exclusions, walkCounters, ct).ConfigureAwait(false))
                {
                    Interlocked.Increment(ref stats.Discovered);
                    // When the parse workers fall behind, the walk waits here once 1000 paths are
                    // queued.
                    await taskChannel.Writer.WriteAsync(task, ct).ConfigureAwait(false);
                    ReportProgress(throttled, stats, walkCounters, IndexingStage.Walking, task.FilePath);
                }
            }
            finally
            {
                // The channel completes even when the walk throws or is cancelled, so the parse
                // workers' read loops end instead of waiting forever.
                taskChannel.Writer.TryComplete();
            }
        }, ct);

        var parseChunkWorkers = new Task[workers];
        for (int i = 0; i < workers; i++)
        {
            parseChunkWorkers[i] = Task.Run(async () =>
            {
                // Each worker owns its own Chunker, so no instance is shared across threads.
                var chunker = new Chunker(_options, _loggerFactory.CreateLogger<Chunker>());
                await foreach (var task in taskChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    try
                    {
                        var work = await ParseAndChunkAsync(task, chunker, stats, ct).ConfigureAwait(false);
                        // Null covers both already-indexed files (counted as Skipped) and files
                        // with no parser (counted as Failed). Neither writes a row or clears a
                        // recorded issue.
                        if (work is null) continue; // skipped (already indexed or hard error)
                        await parsedChannel.Writer.WriteAsync(work, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Per-file isolation: one bad document must not abort the scan.
                        Interlocked.Increment(ref stats.Failed);
                        // The issue stays recorded until a later write for this path succeeds and
                        // clears it.
                        _scanIssues.RecordFailure(roots, task.FilePath);
                        _logger.LogError(ex, "Parse/chunk failed on {File}", task.FilePath);
                    }
                }
            }, ct);
        }

        // When the parse workers all finish, close the parsed channel so the embed stage ends.
        var parseStageTask = Task.Run(async () =>
        {
            // Several workers write to the parsed channel, so it can close only after all of them
            // are done.
            try { await Task.WhenAll(parseChunkWorkers).ConfigureAwait(false); }
            finally { parsedChannel.Writer.TryComplete(); }
        }, ct);

        // Read once per scan so every file follows the same path. Chunks written without vectors
        // are found later by EmbedBacklogAsync.
        var embeddingAvailable = _embedder.IsAvailable;

        // Embed stage: chunks from several files are packed together, shortest first,
        // and a file moves on to the writer once all its chunks have vectors.
        var embedStageTask = Task.Run(async () =>
        {
            // Keyed by instance, because one FileWork object stands for one file throughout the
            // pipeline.
            var pendingFiles = new Dictionary<FileWork, EmbedSlot>(ReferenceEqualityComparer.Instance);
            var pendingChunks = new List<PendingChunk>();

            async Task FlushSortedAsync()
            {
                if (pendingChunks.Count == 0) return;
                // Shortest first means similar lengths share a batch; long chunks wait until
                // enough pile up or the final drain.
                pendingChunks.Sort(static (a, b) => a.TokenCount.CompareTo(b.TokenCount));

                // EmbeddedChannelCapacity doubles as the embed batch size here, and
                // ParsedChannelCapacity is the flush threshold below. A file of 100 chunks queues
                // 100, is flushed as 32 and then 32, and leaves 36 waiting for more files or the
                // final drain.
                int take = Math.Min(EmbeddedChannelCapacity, pendingChunks.Count);
                var batch = new PendingChunk[take];
                for (int i = 0; i < take; i++) batch[i] = pendingChunks[i];
                pendingChunks.RemoveRange(0, take);

                var texts = new string[take];
                for (int i = 0; i < take; i++) texts[i] = batch[i].Text;
                var embedTimer = Stopwatch.StartNew();
                float[][] vectors;
                try
                {
                    vectors = _embedder.EmbedSync(texts);
                }
                catch (Exception ex)
                {
                    // Every file with a chunk in the failed batch is dropped from this scan.
                    var affected = new HashSet<FileWork>(ReferenceEqualityComparer.Instance);
                    foreach (var p in batch) affected.Add(p.File);
                    foreach (var file in affected)
                    {
                        pendingFiles.Remove(file);
                        Interlocked.Increment(ref stats.Failed);
                        _scanIssues.RecordFailure(roots, file.Task.FilePath);
                        _logger.LogError(ex, "Embedding failed — file dropped from this scan (will retry next scan): {File}", file.Task.FilePath);
                    }
                    // Chunks of the dropped files still queued outside this batch go too;
                    // otherwise they would later look up a removed slot.
                    pendingChunks.RemoveAll(p => affected.Contains(p.File));
                    return;
                }
                // Integer split of the batch time. For example, 95 ms over 32 chunks charges 2 ms
                // to each chunk and drops the remainder.
                long perChunkMs = take > 0 ? embedTimer.ElapsedMilliseconds / take : 0;

                for (int i = 0; i < take; i++)
                {
                    var item = batch[i];
                    // The slot is always present: the failure path removes a file's slot and all
                    // its queued chunks together, so no queued chunk outlives its slot.
                    var slot = pendingFiles[item.File];
                    // ChunkIdx is the chunk's position in work.Chunks, so vectors land in chunk
                    // order even though the sort reorders the batch.
                    slot.Vectors[item.ChunkIdx] = vectors[i];
                    slot.Remaining--;
                    item.File.EmbedMs += perChunkMs;
                    if (slot.Remaining != 0) continue;

                    pendingFiles.Remove(item.File);
                    item.File.Vectors = slot.Vectors;
                    // A file goes on only after its last chunk's vector arrives, so the writer
                    // never sees a partly embedded file.
                    await embeddedChannel.Writer.WriteAsync(item.File, ct).ConfigureAwait(false);
                }
            }

            try
            {
                await foreach (var work in parsedChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    try
                    {
                        // No provider → nothing to embed; hand through untouched.
                        if (!embeddingAvailable || work.Chunks.Count == 0)
                        {
                            await embeddedChannel.Writer.WriteAsync(work, ct).ConfigureAwait(false);
                            continue;
                        }
                        pendingFiles[work] = new EmbedSlot { Vectors = new float[work.Chunks.Count][], Remaining = work.Chunks.Count };
                        for (int i = 0; i < work.Chunks.Count; i++)
                            pendingChunks.Add(new PendingChunk
                            {
                                File = work, ChunkIdx = i,
                                Text = work.Chunks[i].Text, TokenCount = work.Chunks[i].TokenCount
                            });
                        // Bounded memory for long tails: flush whenever enough is queued.
                        while (pendingChunks.Count >= ParsedChannelCapacity)
                            await FlushSortedAsync().ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref stats.Failed);
                        _scanIssues.RecordFailure(roots, work.Task.FilePath);
                        _logger.LogError(ex, "Embed failed on {File}", work.Task.FilePath);
                    }
                }
                // Each call removes up to 32 chunks or drops a failed batch's files, so the drain
                // always ends.
                while (pendingChunks.Count > 0)
                    await FlushSortedAsync().ConfigureAwait(false);
            }
            finally { embeddedChannel.Writer.TryComplete(); }
        }, ct);

        // Single writer: sole owner of the store connection for INSERTs.
        var writerTask = Task.Run(async () =>
        {
            await foreach (var work in embeddedChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await WriteAsync(work, stats, perfLog, ct).ConfigureAwait(false);
                    ReportProgress(throttled, stats, walkCounters, IndexingStage.Processing, work.Task.FilePath);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref stats.Failed);
                    _scanIssues.RecordFailure(roots, work.Task.FilePath);
                    _logger.LogError(ex, "Write failed on {File}", work.Task.FilePath);
                }
            }
        }, ct);

        try
        {
            // A walker or stage failure surfaces here and marks the job failed; per-file errors
            // were already caught inside the stages.
            await Task.WhenAll(walkerTask, parseStageTask, embedStageTask, writerTask).ConfigureAwait(false);
            await CompleteJobAsync(jobId, stats, "completed", null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None, so the final status is still written when the scan's own
            // token has been cancelled.
            await CompleteJobAsync(jobId, stats, "cancelled", null, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await CompleteJobAsync(jobId, stats, "failed", ex.Message, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // In finally, so unsupported and cloud-only counts are recorded even for cancelled or
            // failed scans.
            _scanIssues.SetUnsupported(roots, walkCounters.UnsupportedFiles);
            _scanIssues.SetCloudOnly(roots, walkCounters.CloudOnlyFiles);
            wallClock.Stop();
            var summary = stats.Snapshot();
            // Duplicates and too_large rows count as indexed, so this sum covers every file that
            // reached a verdict.
            perfLog?.RecordSummary(summary.Indexed + summary.Skipped + summary.Failed, wallClock.ElapsedMilliseconds);
        }

        // Reached only when the job completed; the catch blocks rethrow.
        var final = stats.Snapshot();
        throttled?.ReportFinal(new IndexingProgress
        {
            Stage = IndexingStage.Done,
            FilesDiscovered = final.Discovered,
            FilesIndexed = final.Indexed,
            FilesSkipped = final.Skipped,
            FilesFailed = final.Failed,
            ChunksIndexed = final.Chunks,
            FilesUnsupported = walkCounters.UnsupportedFiles
        });

        return new IndexResult
        {
            FilesIndexed = final.Indexed,
            FilesSkipped = final.Skipped,
            FilesFailed = final.Failed,
            ChunksIndexed = final.Chunks,
            FilesUnsupported = walkCounters.UnsupportedFiles
        };
    }

    /// <summary>
    /// Parse-stage worker: load + hash + dedup-check + parse + chunk.
    /// Returns null when the file is already indexed at the current versions.
    /// Throws on unrecoverable I/O so the caller can record a per-file failure.
    /// </summary>
    private async Task<FileWork?> ParseAndChunkAsync(
        IndexingTask task, Chunker chunker, IndexingStats stats, CancellationToken ct)
    {
        // Parse workers run concurrently, so each call opens its own connection rather than
        // sharing one.
        await using var connection = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);

        // Cheap pre-check before paying for parse + chunk + embed.
        if (await IsAlreadyIndexedAsync(connection, task, ct).ConfigureAwait(false))
        {
            Interlocked.Increment(ref stats.Skipped);
            return null;
        }

        // Per-format hard size limit, checked before paying the parse cost.
        var maxBytes = MaxBytesForMime(task.MimeType);
        // This uses the size seen at walk time. A file over the limit is written as a too_large
        // row without being opened.
        if (task.SizeBytes > maxBytes)
        {
            _logger.LogInformation(
                "{Path}: size {Size} exceeds limit for {Mime}, recording too_large",
                task.FilePath, task.SizeBytes, task.MimeType);
            // Chunks stays empty and Hash stays empty, since the file was never read.
            return new FileWork { Task = task, Error = "too_large" };
        }

        var parser = _dispatcher.GetParserForMimeType(task.MimeType);
        if (parser is null)
        {
            _logger.LogWarning("No parser for {Mime} ({Path})", task.MimeType, task.FilePath);
            Interlocked.Increment(ref stats.Failed);
            return null;
        }

        var hashMs = 0L;
        var parseMs = 0L;
        // Polly reruns the whole lambda on IOException or UnauthorizedAccessException: up to 3
        // retries from a 200 ms base, growing exponentially with jitter. The stream is opened
        // inside it, so each attempt reopens the file and re-hashes; the recorded times are from
        // the last attempt.
        var (hash, parsed) = await _filePipeline.ExecuteAsync(async cancelToken =>
        {
            // FileShare.ReadWrite is important — we're often racing with the file's author/save
            // and shouldn't fail because someone else briefly has it open.
            await using var fs = new FileStream(task.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 80 * 1024, useAsync: true);
            var swHash = Stopwatch.StartNew();
            var contentHash = await ContentHasher.HashAsync(fs, cancelToken).ConfigureAwait(false);
            hashMs = swHash.ElapsedMilliseconds;

            // The duplicate check runs after hashing and before parsing, so a copy costs one read
            // and no parse, chunk or embed.
            if (await IsDuplicateContentAsync(connection, contentHash, task.FilePath, cancelToken).ConfigureAwait(false))
                return (contentHash, (ParsedDocument?)null);

            // Hashing read the stream to the end; the parser needs it from the start.
            fs.Position = 0;
            var swParse = Stopwatch.StartNew();
            var parsedDoc = await parser.ParseAsync(fs, task.FilePath, cancelToken).ConfigureAwait(false);
            parseMs = swParse.ElapsedMilliseconds;

            return (contentHash, parsedDoc);
        }, ct).ConfigureAwait(false);

        if (parsed is null)
            return new FileWork { Task = task, Hash = hash, Chunks = [], Error = "duplicate", HashMs = hashMs };

        // OCR merge: scanned-image pages were parsed without their OCR text — merge the
        // text spooled for this content before it reaches the chunker.
        var scanPending = 0;
        // Without a scanned-text store, scanned pages stay without text and the flag stays 0.
        if (_scannedText is not null && Sybevel.Engine.Scanned.ScannedPages.MayHaveScannedPages(parsed))
        {
            var pages = await _scannedText.GetPagesAsync(hash, ct).ConfigureAwait(false);
            var fill = Sybevel.Engine.Scanned.ScannedPages.Fill(parsed, pages);
            parsed = fill.Document;
            // The flag is 1 when some scanned pages still have no spooled text, and 0 otherwise.
            scanPending = fill.NeedsReading ? 1 : 0;
        }

        var chunkCtx = new ChunkingContext
        {
            FilePath = task.FilePath,
            FileName = Path.GetFileName(task.FilePath),
            ParentDir = Path.GetFileName(Path.GetDirectoryName(task.FilePath)) ?? string.Empty
        };

        var swChunk = Stopwatch.StartNew();
        // When chunking yields nothing, the parser's 'error' extra (if any) becomes the row's
        // error; otherwise the row is written with no error and zero chunks.
        var chunks = chunker.ChunkDocument(parsed, chunkCtx).ToList();
        var chunkMs = swChunk.ElapsedMilliseconds;

        // Vectors are embedded by the separate embed stage (IndexFoldersAsync).
        return new FileWork
        {
            Task = task,
            Hash = hash,
            Chunks = chunks,
            Error = chunks.Count != 0 ? null : parsed.Extras?.GetValueOrDefault("error"),
            ScanPending = scanPending,
            HashMs = hashMs,
            ParseMs = parseMs,
            ChunkMs = chunkMs
        };
    }

    private async Task WriteAsync(FileWork work, IndexingStats stats, PerfLog? perfLog, CancellationToken ct)
    {
        var swWrite = Stopwatch.StartNew();
        await using var connection = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);

        // An empty hash keeps too_large rows out of every hash-based duplicate query.
        if (work.Error == "too_large")
        {
            await WriteEmptyFileAsync(connection, work.Task, "", "too_large", ct).ConfigureAwait(false);
            swWrite.Stop();
            Interlocked.Increment(ref stats.Indexed);
        }
        else if (work.Chunks.Count == 0)
        {
            // This branch covers duplicate markers and documents that produced no chunks; both
            // still count as indexed.
            await WriteEmptyFileAsync(connection, work.Task, work.Hash, work.Error, ct, work.ScanPending).ConfigureAwait(false);
            swWrite.Stop();
            Interlocked.Increment(ref stats.Indexed);
        }
        else
        {
            await WriteIndexedFileAsync(connection, work.Task, work.Hash, work.Chunks, work.Vectors, work.ScanPending, ct).ConfigureAwait(false);
            swWrite.Stop();
            Interlocked.Increment(ref stats.Indexed);
            Interlocked.Add(ref stats.Chunks, work.Chunks.Count);
        }

        // The scan reached a verdict on this path — drop any failure recorded for it earlier.
        _scanIssues.ClearFile(work.Task.FilePath);

        perfLog?.RecordFile(
            work.Task.FilePath,
            work.Task.MimeType,
            work.Task.SizeBytes,
            work.Chunks.Count,
            work.HashMs,
            work.ParseMs,
            work.ChunkMs,
            work.EmbedMs,
            swWrite.ElapsedMilliseconds);
    }

    // ── Live watcher: single-file add/remove ──────────────────────────────────
    // These keep the index fresh from file-system events without a full re-scan.
    // The logic mirrors IndexFoldersAsync but for one file at a time.

    /// <summary>
    /// Parse, chunk, and embed a single file and write the result to the store.
    ///
    /// The file is silently skipped when:
    /// <list type="bullet">
    ///   <item>its extension is not a registered indexable type</item>
    ///   <item>the file is inside an excluded folder</item>
    ///   <item>it is already indexed at the current versions</item>
    /// </list>
    /// Failures are logged, not thrown, so the watcher keeps running.
    /// </summary>
    public async Task IndexSingleFileAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        var mime = _mime.ResolveFromPath(filePath);
        if (mime is null) return;   // extension we don't care about

        // Stat the file at index time so size and timestamp are accurate.
        FileInfo info;
        try
        {
            info = new FileInfo(filePath);
            // A file deleted between the event and this point is ignored here; deletions reach the
            // index through RemoveFileAsync.
            if (!info.Exists) return;   // deleted between event and index
            // Offline / recall-on-open / recall-on-data-access: content not on disk.
            if ((info.Attributes & FileWalker.PlaceholderAttributes) != 0) return;
        }
        catch (UnauthorizedAccessException) { return; }
        catch (IOException) { return; }

        // Respect the same exclusion rules as the walker.
        var exclusions = await this.LoadExclusionsAsync(ct).ConfigureAwait(false);
        if (exclusions.IsExcluded(filePath)) return;

        var indexingTask = new IndexingTask
        {
            FilePath = info.FullName,
            SizeBytes = info.Length,
            Mtime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
            MimeType = mime,
            Source = SourceClassifier.Classify(info.FullName)
        };

        // A throwaway stats accumulator — we don't track these counts anywhere globally;
        // callers that need counts should call IndexFoldersAsync instead.
        var stats = new IndexingStats();
        var chunker = new Chunker(_options, _loggerFactory.CreateLogger<Chunker>());

        FileWork? work;
        try
        {
            work = await this.ParseAndChunkAsync(indexingTask, chunker, stats, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Live-watcher parse/chunk failed on {File}", filePath);
            return;
        }

        if (work is null) return;   // already indexed at current versions

        // A lone file gains nothing from cross-file packing, so embed directly here.
        if (_embedder.IsAvailable &&
            work.Chunks.Count > 0 && work.Error != "too_large")
        {
            try
            {
                var texts = new string[work.Chunks.Count];
                for (int i = 0; i < work.Chunks.Count; i++) texts[i] = work.Chunks[i].Text;
                work.Vectors = _embedder.EmbedSync(texts);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Live-watcher embed failed on {File}", filePath);
                // Nothing is written, so the old row (if any) keeps its old mtime and the next
                // scan retries the file.
                return;
            }
        }

        try
        {
            // Passing no perf log means live indexing leaves no per-file timing record.
            await WriteAsync(work, stats, null, ct).ConfigureAwait(false);
            _logger.LogInformation("Live-indexed {File} ({Chunks} chunk(s))", filePath, work.Chunks.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Live-watcher write failed on {File}", filePath);
        }
    }

    /// <summary>
    /// Remove a single file's row (and its chunks, via CASCADE) from the store.
    /// No-ops silently when the path isn't in the index.
    /// </summary>
    public async Task RemoveFileAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        // A path not in the index removes nothing and logs nothing.
        if (await RemoveFilesAsync(new[] { filePath }, ct).ConfigureAwait(false) > 0)
            _logger.LogInformation("Live-removed indexed file: {File}", filePath);
    }

    /// <summary>
    /// Remove every path in <paramref name="filePaths"/> — rows, chunks, and vectors
    /// — grouping <c>BatchSize</c> per transaction, so a scan's cleanup of many
    /// vanished paths doesn't pay a commit per path. Returns the number of rows removed.
    /// </summary>
    public async Task<int> RemoveFilesAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        const int BatchSize = 100;

        int removed = 0;
        // Each block of 100 paths gets its own transaction: 250 paths commit as 100, 100 and 50.
        // An empty list opens no connection and returns 0.
        for (int start = 0; start < filePaths.Count; start += BatchSize)
        {
            await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
            await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            for (int i = start; i < Math.Min(filePaths.Count, start + BatchSize); i++)
            {
                if (await RemoveOneAsync(conn, (SqliteTransaction)tx, filePaths[i], ct).ConfigureAwait(false))
                    removed++;
            }
            // Earlier batches stay committed if a later batch fails or is cancelled.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        return removed;
    }

    /// <summary>
    /// One removal inside an open transaction: read the content hash, DELETE the row,
    /// and — when that actually dropped a copy — mark the duplicate markers of that
    /// content stale (mtime = 0) so the next scan re-evaluates them. The hash is
    /// captured before the DELETE, while the row still exists.
    /// </summary>
    private async Task<bool> RemoveOneAsync(
        SqliteConnection conn, SqliteTransaction tx, string filePath, CancellationToken ct)
    {
        string? removedHash;
        await using (var read = conn.CreateCommand())
        {
            read.Transaction = tx;
            // Only an original with a real hash counts. Removing a duplicate marker or a
            // never-hashed too_large row leaves the other rows alone.
            read.CommandText = "SELECT content_hash FROM files WHERE path = @path AND content_hash != '' AND (error IS NULL OR error != 'duplicate')";
            read.Parameters.AddWithValue("@path", filePath);
            removedHash = await read.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        }

        int affected;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM files WHERE path = @path";
            cmd.Parameters.AddWithValue("@path", filePath);
            affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // A real copy is gone only when the DELETE dropped one — removing a marker
        // changes nothing a search could see.
        if (affected > 0 && !string.IsNullOrEmpty(removedHash))
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Setting mtime to 0 makes IsAlreadyIndexedAsync miss for these rows, so the next scan
            // re-reads them and can promote one to the original.
            cmd.CommandText = "UPDATE files SET mtime = 0 WHERE error = 'duplicate' AND content_hash = @hash";
            cmd.Parameters.AddWithValue("@hash", removedHash);
            var surviving = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            if (surviving > 0)
                _logger.LogInformation("Marked {Count} duplicate cop(ies) of removed file stale for re-index.", surviving);
        }

        // A path listed twice deletes nothing the second time and is counted once.
        return affected > 0;
    }

    /// <summary>
    /// For each indexed root, remove rows whose path is no longer on disk. Handles
    /// files that were deleted while the engine was offline. Runs at the start of
    /// every scan so the new baseline is consistent with the on-disk state.
    /// </summary>
    private async Task RemoveVanishedFilesAsync(IReadOnlyList<string> roots, CancellationToken ct)
    {
        foreach (var root in roots)
        {
            // A missing root, such as an unplugged drive, keeps its rows rather than being treated
            // as emptied.
            if (!Directory.Exists(root)) continue; // root itself disappeared — leave index intact

            var prefix = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            // The vanished set is confirmed by VanishedFiles before anything is deleted.
            var gone = new List<string>();
            int rows = 0;
            // The read connection is closed before RemoveFilesAsync opens its own for the deletes.
            await using (var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false))
            {
                await using var cmd = conn.CreateCommand();
                // An exact prefix compare; the root's own row, if any, is not selected.
                cmd.CommandText = "SELECT path FROM files WHERE substr(path, 1, length(@prefix)) = @prefix";
                cmd.Parameters.AddWithValue("@prefix", prefix);
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    rows++;
                    var dbPath = reader.GetString(0);
                    if (VanishedFiles.IsGone(dbPath))
                        gone.Add(dbPath);
                }
            }

            var toRemove = await VanishedFiles.ConfirmAsync(root, gone, rows, _logger, null, ct).ConfigureAwait(false);

            var removed = await RemoveFilesAsync(toRemove, ct).ConfigureAwait(false);

            if (removed > 0)
                _logger.LogInformation("Removed {Count} file(s) no longer on disk under {Root}", removed, root);
        }
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    /// <summary>Cheap dedup check — same (path, mtime, size, parser_version, chunker_version).</summary>
    private static async Task<bool> IsAlreadyIndexedAsync(SqliteConnection conn, IndexingTask task, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // mtime is compared exactly, so a row set to mtime 0 never matches and is re-indexed.
        cmd.CommandText = """
            SELECT 1 FROM files
            WHERE path=@path AND mtime=@mtime AND size_bytes=@size
              AND parser_version=@parser AND chunker_version=@chunker
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@path", task.FilePath);
        cmd.Parameters.AddWithValue("@mtime", task.Mtime);
        cmd.Parameters.AddWithValue("@size", task.SizeBytes);
        cmd.Parameters.AddWithValue("@parser", ParserVersion);
        cmd.Parameters.AddWithValue("@chunker", ChunkerVersion);

        // The query returns no row when nothing matches, so a null result means not indexed.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// True if some other file already has this content_hash. The copy is then
    /// recorded as 'duplicate' without parse + embed cost.
    /// </summary>
    private static async Task<bool> IsDuplicateContentAsync(
        SqliteConnection conn, string contentHash, string currentPath, CancellationToken ct)
    {
        // Rows written without reading the content (too_large) carry no hash, so they never serve
        // as an original.
        if (string.IsNullOrEmpty(contentHash)) return false;

        await using var cmd = conn.CreateCommand();
        // The current path is excluded so a changed file never matches its own old row. Markers
        // are excluded so only an original can make a copy a duplicate.
        cmd.CommandText = """
            SELECT 1 FROM files
            WHERE content_hash=@h AND path != @path
              AND (error IS NULL OR error != 'duplicate')
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@h", contentHash);
        cmd.Parameters.AddWithValue("@path", currentPath);
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
    }

    private static async Task WriteEmptyFileAsync(
        SqliteConnection conn,
        IndexingTask task,
        string hash,
        string? error,
        CancellationToken ct,
        int scanPending = 0)
    {
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Delete and insert share one transaction, so readers see the old row or the new one,
        // never both and never neither; a failure rolls back to the old row.
        await DeleteExistingFileAsync(conn, (SqliteTransaction)tx, task.FilePath, ct).ConfigureAwait(false);
        await InsertFileAsync(conn, (SqliteTransaction)tx, task, hash, chunkCount: 0, error, scanPending, ct).ConfigureAwait(false);

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    private static async Task WriteIndexedFileAsync(
        SqliteConnection conn,
        IndexingTask task,
        string hash,
        List<ProducedChunk> chunks,
        float[][]? vectors,
        int scanPending,
        CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // The delete cascades away the old chunks and vectors before the new ones are inserted
        // under a new file id.
        await DeleteExistingFileAsync(conn, (SqliteTransaction)tx, task.FilePath, ct).ConfigureAwait(false);
        var fileId = await InsertFileAsync(conn, (SqliteTransaction)tx, task, hash, chunks.Count, error: null, scanPending, ct).ConfigureAwait(false);

        for (int i = 0; i < chunks.Count; i++)
        {
            var c = chunks[i];

            await using var insertChunk = conn.CreateCommand();
            insertChunk.Transaction = (SqliteTransaction)tx;
            insertChunk.CommandText = """
                INSERT INTO chunks(file_id, chunk_idx, text, raw_text, char_start, char_end,
                                   token_count, page_num, section_heading)
                VALUES(@file_id, @idx, @text, @raw, @start, @end, @tokens, @page, @heading)
                RETURNING id;
                """;
            insertChunk.Parameters.AddWithValue("@file_id", fileId);
            insertChunk.Parameters.AddWithValue("@idx", c.ChunkIdx);
            insertChunk.Parameters.AddWithValue("@text", c.Text);
            insertChunk.Parameters.AddWithValue("@raw", c.RawText);
            insertChunk.Parameters.AddWithValue("@start", c.CharStart);
            insertChunk.Parameters.AddWithValue("@end", c.CharEnd);
            insertChunk.Parameters.AddWithValue("@tokens", c.TokenCount);
            insertChunk.Parameters.AddWithValue("@page", (object?)c.PageNumber ?? DBNull.Value);
            insertChunk.Parameters.AddWithValue("@heading", (object?)c.SectionHeading ?? DBNull.Value);

            // RETURNING id gives the new chunk's id, which the vector row is keyed by.
            var chunkId = Convert.ToInt64(await insertChunk.ExecuteScalarAsync(ct).ConfigureAwait(false));

            // Without vectors the chunks are stored bare; EmbedBacklogAsync later finds them
            // through the missing chunk_vectors row.
            if (vectors is not null)
            {
                // Vectors align 1:1 with chunks.
                var bytes = MemoryMarshal.AsBytes(vectors[i].AsSpan()).ToArray();
                await using var insertVec = conn.CreateCommand();
                insertVec.Transaction = (SqliteTransaction)tx;
                insertVec.CommandText = "INSERT INTO chunk_vectors(chunk_id, embedding) VALUES(@id, @vec)";
                insertVec.Parameters.AddWithValue("@id", chunkId);
                insertVec.Parameters.AddWithValue("@vec", bytes);
                await insertVec.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    private static async Task DeleteExistingFileAsync(
        SqliteConnection conn, SqliteTransaction tx, string path, CancellationToken ct)
    {
        // chunks, chunk_vectors, and the FTS index all cascade via files(id).
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM files WHERE path=@path";
        cmd.Parameters.AddWithValue("@path", path);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<long> InsertFileAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        IndexingTask task,
        string hash,
        int chunkCount,
        string? error,
        int scanPending,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO files(path, parent_dir, name, extension, size_bytes, mtime,
                              content_hash, indexed_at, parser_version, chunker_version,
                              chunk_count, error, source, scan_pending)
            VALUES(@path, @parent, @name, @ext, @size, @mtime, @hash, @indexed, @parser, @chunker, @chunks, @error, @source, @scan)
            RETURNING id;
            """;
        cmd.Parameters.AddWithValue("@scan", scanPending);
        cmd.Parameters.AddWithValue("@path", task.FilePath);
        // A drive root has no directory name, so its parent_dir is stored as an empty string.
        cmd.Parameters.AddWithValue("@parent", Path.GetDirectoryName(task.FilePath) ?? string.Empty);
        cmd.Parameters.AddWithValue("@name", Path.GetFileName(task.FilePath));
        // Lower-cased so "Report.PDF" is stored as ".pdf"; a name without an extension stores an
        // empty string.
        cmd.Parameters.AddWithValue("@ext", Path.GetExtension(task.FilePath).ToLowerInvariant());
        cmd.Parameters.AddWithValue("@size", task.SizeBytes);
        cmd.Parameters.AddWithValue("@mtime", task.Mtime);
        cmd.Parameters.AddWithValue("@hash", hash);
        cmd.Parameters.AddWithValue("@indexed", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("@parser", ParserVersion);
        cmd.Parameters.AddWithValue("@chunker", ChunkerVersion);
        cmd.Parameters.AddWithValue("@chunks", chunkCount);
        cmd.Parameters.AddWithValue("@error", (object?)error ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@source", task.Source.ToString());

        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Reclassifier for rows predating the source column: rows still marked
    /// <c>Local</c> under the personal or business OneDrive folder become <c>OneDrive</c>.
    /// </summary>
    private async Task BackfillOneDriveSourceAsync(CancellationToken ct)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Without a profile folder there is nothing to compare against, so no row is touched.
        if (string.IsNullOrEmpty(profile)) return;

        // The trailing separator keeps "OneDriveX" from matching. The business prefix has none,
        // because a name follows "OneDrive - ".
        var personal = Path.Combine(profile, "OneDrive") + Path.DirectorySeparatorChar;
        var business = Path.Combine(profile, "OneDrive - ");

        // Prefix compare via substr — no LIKE wildcards to escape.
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE files SET source = 'OneDrive'
            WHERE source = 'Local'
              AND (substr(path, 1, length(@personal)) = @personal
                OR substr(path, 1, length(@business)) = @business);
            """;
        cmd.Parameters.AddWithValue("@personal", personal);
        cmd.Parameters.AddWithValue("@business", business);
        var updated = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        if (updated > 0)
            _logger.LogInformation("Reclassified {Count} existing file(s) as OneDrive", updated);
    }

    private Task<GlobMatcher> LoadExclusionsAsync(CancellationToken ct) =>
        LoadExclusionsAsync(_store, ct);

    /// <summary>
    /// Single source of truth for exclusion matching — used by both the folder scan
    /// and the live single-file path, so they always agree.
    /// </summary>
    internal static async Task<GlobMatcher> LoadExclusionsAsync(ISqliteStore store, CancellationToken ct)
    {
        await using var conn = await store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only glob patterns are loaded; rows of any other type have no effect on matching.
        cmd.CommandText = "SELECT pattern FROM excluded_patterns WHERE type='glob'";

        var patterns = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            patterns.Add(reader.GetString(0));

        return new GlobMatcher(patterns);
    }

    private async Task<long> StartJobAsync(IReadOnlyList<string> roots, CancellationToken ct)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO indexing_jobs(started_at, status, folders_json, indexed_files, failed_files, total_chunks)
            VALUES(@now, 'running', @folders, 0, 0, 0)
            RETURNING id;
            """;
        cmd.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The roots are stored as a JSON array of path strings.
        cmd.Parameters.AddWithValue("@folders", System.Text.Json.JsonSerializer.Serialize(roots));

        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    private async Task CompleteJobAsync(long jobId, IndexingStats stats, string status, string? error, CancellationToken ct)
    {
        await using var conn = await _store.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE indexing_jobs
            SET completed_at=@done, status=@status, total_files=@total,
                indexed_files=@indexed, failed_files=@failed, total_chunks=@chunks, error=@error
            WHERE id=@id;
            """;

        // The snapshot is taken when the job closes, so a cancelled or failed job records the
        // partial counts.
        var final = stats.Snapshot();
        cmd.Parameters.AddWithValue("@id", jobId);
        cmd.Parameters.AddWithValue("@done", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@total", final.Discovered);
        cmd.Parameters.AddWithValue("@indexed", final.Indexed);
        cmd.Parameters.AddWithValue("@failed", final.Failed);
        cmd.Parameters.AddWithValue("@chunks", final.Chunks);
        cmd.Parameters.AddWithValue("@error", (object?)error ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Per-format maximum file size (bytes) before the parser is skipped with
    /// <c>too_large</c>. Sourced from <c>SybevelOptions.MaxFileSizeMB</c>.
    /// </summary>
    private long MaxBytesForMime(string mime)
    {
        var limits = _options.Value.MaxFileSizeMB;
        // Formats not listed, including every other image type, fall back to the plain-text limit.
        double megaBytes = mime switch
        {
            MimeTypes.Pdf => limits.Pdf,
            MimeTypes.Docx
            or MimeTypes.Doc
            or MimeTypes.Xlsx
            or MimeTypes.Pptx
                => limits.Office,
            MimeTypes.Jpeg or MimeTypes.Tiff or MimeTypes.Png => limits.Picture,
            _ => limits.PlainText,
        };
        // Fractional megabytes are allowed: 2.5 gives 2,621,440 bytes. A limit of 0 makes every
        // non-empty file of that format too_large.
        return (long)(megaBytes * 1024 * 1024);
    }

    /// <summary>
    /// Parse-stage worker count: cores-minus-one capped at <see cref="MaxParallelismCap"/>,
    /// floored at 1, and at most 2 on machines under 6 GB of memory.
    /// Operators can override via <c>SybevelOptions.MaxParallelism</c>.
    /// </summary>
    private int ComputeWorkerCount()
    {
        // A non-positive configured value (0 or negative) must NOT collapse the
        // pipeline to zero workers. Treat it as "unset".
        var configured = _options.Value.MaxParallelism;
        // A configured value skips the memory check but is still capped: 16 becomes 8.
        if (configured is int c && c > 0)
            return Math.Min(c, MaxParallelismCap);
        // For example, 12 cores give 11, capped to 8; a single core still gives 1.
        int auto = Math.Min(Math.Max(1, Environment.ProcessorCount - 1), MaxParallelismCap);
        // Memory-aware: below about 6 GB extra workers push the machine into swap.
        double totalGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0);
        // On a 4 GB machine with 12 cores, the result is 2.
        if (totalGb < 6.0) auto = Math.Min(auto, 2);
        return auto;
    }

    /// <summary>
    /// Forward throttled progress to the caller; no-op when there is no listener.
    /// </summary>
    private static void ReportProgress(
        ThrottledProgress<IndexingProgress>? progress,
        IndexingStats stats,
        WalkCounters walkCounters,
        IndexingStage stage,
        string currentFile)
    {
        // The snapshot and allocation are skipped entirely when no one listens.
        if (progress is null) return;
        var snap = stats.Snapshot();
        progress.Report(new IndexingProgress
        {
            Stage = stage,
            FilesDiscovered = snap.Discovered,
            FilesIndexed = snap.Indexed,
            FilesSkipped = snap.Skipped,
            FilesFailed = snap.Failed,
            ChunksIndexed = snap.Chunks,
            FilesUnsupported = walkCounters.UnsupportedFiles,
            CurrentFile = currentFile
        });
    }

    /// <summary>
    /// Live counters shared between the pipeline tasks and the calling thread.
    /// Volatile reads + Interlocked counter updates avoid lock contention on
    /// the hot path while still publishing a coherent snapshot to progress.
    /// </summary>
    private sealed class IndexingStats
    {
        /// <summary>
        /// These are public fields rather than properties so Interlocked and Volatile can take them
        /// by reference.
        /// </summary>
        public int Discovered;
        public int Indexed;
        public int Skipped;
        public int Failed;
        public int Chunks;

        public (int Discovered, int Indexed, int Skipped, int Failed, int Chunks) Snapshot() =>
            (Volatile.Read(in Discovered),
             Volatile.Read(in Indexed),
             Volatile.Read(in Skipped),
             Volatile.Read(in Failed),
             Volatile.Read(in Chunks));
    }

    /// <summary>Per-file payload handed through the pipeline stages.</summary>
    private sealed class FileWork
    {
        /// <summary>
        /// Empty until the file is hashed; too_large work keeps it empty.
        /// </summary>
        public string Hash { get; set; } = string.Empty;
        public required IndexingTask Task { get; init; }
        public List<ProducedChunk> Chunks { get; set; } = new();
        public float[][]? Vectors { get; set; }
        /// <summary>
        /// Null, "too_large", "duplicate", or the parser's own error for a document that produced
        /// no chunks.
        /// </summary>
        public string? Error { get; set; }
        /// <summary>Scan-pending flag from OCR merge (1 if any pages still need reading).</summary>
        public int ScanPending { get; set; }
        public long HashMs { get; set; }
        public long ParseMs { get; set; }
        public long ChunkMs { get; set; }
        public long EmbedMs { get; set; }
    }

    /// <summary>
    /// Per-file embed progress, touched only by the embed stage task, so Remaining needs no atomic
    /// updates.
    /// </summary>
    private sealed class EmbedSlot
    {
        public required float[][] Vectors { get; init; }
        /// <summary>
        /// Starts at the chunk count and reaches 0 when the file's last vector is filled in.
        /// </summary>
        public int Remaining;
    }

    /// <summary>
    /// One chunk waiting in the cross-file embed queue, with its owning file and its position in
    /// that file.
    /// </summary>
    private sealed class PendingChunk
    {
        public required FileWork File { get; init; }
        public required int ChunkIdx { get; init; }
        public required string Text { get; init; }
        public required int TokenCount { get; init; }
    }
}
