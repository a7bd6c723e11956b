using System.Collections.ObjectModel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sybevel.App;
using Sybevel.Engine;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests;

/// <summary>
/// The services as Sybevel.App/src/Program.cs BuildServices joins them, over a database in a
/// temporary folder. What the test registers before Program's registrations stays its own, and
/// Program's registrations of those service types are left out: by default the settings (the data
/// folder) and an inline UI post, with search keyword-only (a free user). <c>configure</c> adds
/// more of the test's own; <c>options</c> adjusts the settings.
/// </summary>
public sealed class EngineHost : IAsyncDisposable
{
    public string Root { get; }
    public IServiceProvider Services { get; }

    private EngineHost(string root, IServiceProvider services)
    {
        Root = root;
        Services = services;
    }

    public static Task<EngineHost> StartAsync(
        Action<IServiceCollection>? configure = null, Action<SybevelOptions>? options = null)
    {
        var root = Directory.CreateTempSubdirectory("sybevel-").FullName;
        var opts = new SybevelOptions { DataDirectory = Path.Combine(root, "data") };
        options?.Invoke(opts);

        var services = new TestOwnedServices();
        services.AddSingleton(Options.Create(opts));
        services.AddSingleton<Action<Action>>(_ => action => action());
        configure?.Invoke(services);
        services.KeepOwnTypes();
        // BuildServices also brings the schema up to date and reads the licence, as at startup.
        return Task.FromResult(new EngineHost(root, Program.BuildServices(services)));
    }

    /// <summary>Takes no registration of a service type the test registered before <see cref="KeepOwnTypes"/>.</summary>
    private sealed class TestOwnedServices : Collection<ServiceDescriptor>, IServiceCollection
    {
        private HashSet<Type>? _own;

        public void KeepOwnTypes() => _own = this.Select(d => d.ServiceType).ToHashSet();

        protected override void InsertItem(int index, ServiceDescriptor item)
        {
            if (_own?.Contains(item.ServiceType) != true)
                base.InsertItem(index, item);
        }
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
