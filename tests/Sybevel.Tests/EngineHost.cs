using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sybevel.Engine;
using Sybevel.Engine.Embedding;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Mime;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests;

/// <summary>
/// The engine services joined as 002_SybevelApp/src/Program.cs BuildServices joins them, over a
/// database in a temporary folder; the UI post runs inline and search is keyword-only (a free
/// user). <c>configure</c> adds or replaces registrations; <c>options</c> adjusts the settings.
/// </summary>
public sealed class EngineHost : IAsyncDisposable
{
    public string Root { get; }
    public ServiceProvider Services { get; }

    private EngineHost(string root, ServiceProvider services)
    {
        Root = root;
        Services = services;
    }

    public static async Task<EngineHost> StartAsync(
        Action<IServiceCollection>? configure = null, Action<SybevelOptions>? options = null)
    {
        var root = Directory.CreateTempSubdirectory("sybevel-").FullName;
        var opts = new SybevelOptions { DataDirectory = Path.Combine(root, "data") };
        options?.Invoke(opts);

        var services = new ServiceCollection();
        services.AddSingleton(Options.Create(opts));
        services.AddLogging();
        services.AddSingleton<ISqliteStore, SqliteStore>();

        services.AddSingleton<IBulkEmbedder, NoOpBulkEmbedder>();
        services.AddSingleton<IDenseSearch, NoOpDenseSearch>();

        services.AddSingleton<IMimeTypeResolver, MimeTypeResolver>();
        services.AddSingleton<IFileParser, PdfParser>();
        services.AddSingleton<IFileParser, DocxParser>();
        services.AddSingleton<IFileParser, DocParser>();
        services.AddSingleton<IFileParser, XlsxParser>();
        services.AddSingleton<IFileParser, PptxParser>();
        services.AddSingleton<IFileParser, MarkdownParser>();
        services.AddSingleton<IFileParser, PlainTextParser>();
        services.AddSingleton<IFileParser, ImageParser>();
        services.AddSingleton<ParserDispatcher>();
        services.AddSingleton<IFileWalker, FileWalker>();
        services.AddSingleton<ScanIssueLog>();
        services.AddSingleton<IStartupCatchUp, StartupCatchUp>();
        services.AddSingleton<IIndexService, IndexService>();
        services.AddSingleton<ILibraryQueries, LibraryQueries>();

        services.AddSingleton<Action<Action>>(_ => action => action());
        services.AddSingleton<IndexQueueService>();
        services.AddSingleton<IIndexQueueService>(sp => sp.GetRequiredService<IndexQueueService>());
        services.AddSingleton<IIndexQueueSuppression>(sp => sp.GetRequiredService<IndexQueueService>());
        services.AddSingleton<FolderWatcherService>();

        services.AddSingleton<IScannedTextStore, ScannedTextStore>();
        services.AddSingleton<IBM25Search, BM25Search>();
        services.AddSingleton<ISearchService, SearchService>();

        configure?.Invoke(services);
        var host = new EngineHost(root, services.BuildServiceProvider());
        await host.Get<ISqliteStore>().EnsureSchemaUpToDateAsync();
        return host;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A new folder under the temporary root.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Adds a watched folder the way the app's AppStateService.AddFolderAsync does.</summary>
    public async Task AddFolderAsync(string path)
    {
        await using var conn = await Get<ISqliteStore>().OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO indexed_folders(path, enabled, added_at, scan_status) VALUES(@p, 1, @t, 'pending') ON CONFLICT(path) DO UPDATE SET enabled=1";
        cmd.Parameters.AddWithValue("@p", path);
        cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Queues a folder and waits until the queue has drained.</summary>
    public async Task<QueueCompletion> IndexAsync(string path, EnqueueMode mode = EnqueueMode.IndexNew)
    {
        var queue = Get<IndexQueueService>();
        var done = new TaskCompletionSource<QueueCompletion>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<QueueCompletion> onEmpty = (_, c) => done.TrySetResult(c);
        queue.QueueEmptied += onEmpty;
        try
        {
            await queue.EnqueueAsync(path, mode);
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally { queue.QueueEmptied -= onEmpty; }
    }

    public async Task<long> ScalarAsync(string sql)
    {
        await using var conn = await Get<ISqliteStore>().OpenConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    /// <summary>A Word document with one paragraph per line.</summary>
    public static string WriteDocx(string path, params string[] paragraphs)
    {
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                paragraphs.Select(p => new Paragraph(new Run(new Text(p))))));
        }
        return path;
    }

    /// <summary>Polls until <paramref name="condition"/> holds, for at most 30 seconds.</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the started services are stopped: the provider would dispose the queue once for
        // each of its three registrations.
        await Get<FolderWatcherService>().DisposeAsync();
        await Get<IndexQueueService>().DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
