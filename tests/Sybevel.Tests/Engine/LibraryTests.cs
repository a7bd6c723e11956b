/*
 * Checks the library queries over a read folder and the upgrade of an older database. The first
 * test builds a folder with readable, empty, oversized, broken and unsupported files and checks
 * folder counts, skipped-file groups, index size and statistics. The second builds a database from
 * only the first two migration scripts, inserts a file and a chunk, then runs the schema upgrade
 * and checks the backup, the version and that the old rows are still searchable.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Sybevel.Engine;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests.Engine;

public class LibraryTests
{
    [Fact]
    public async Task Library_queries_report_folders_skipped_files_size_and_stats()
    {
        // Office files over 20 KB are too large to read.
        await using var host = await EngineHost.StartAsync(options: o => o.MaxFileSizeMB.Office = 0.02);
        var docs = host.Folder("docs");
        var deep = Directory.CreateDirectory(Path.Combine(docs, "a", "b")).FullName;
        EngineHost.WriteDocx(Path.Combine(docs, "one.docx"), "Harbour fees for the year.");
        EngineHost.WriteDocx(Path.Combine(deep, "two.docx"), "Harbour master letter.");
        var empty = EngineHost.WriteDocx(Path.Combine(docs, "empty.docx"));
        var big = EngineHost.WriteDocx(Path.Combine(docs, "big.docx"),
            Enumerable.Range(0, 2000).Select(_ => Convert.ToBase64String(Guid.NewGuid().ToByteArray())).ToArray());
        var broken = Path.Combine(docs, "broken.docx");
        File.WriteAllText(broken, "not a zip");
        File.WriteAllText(Path.Combine(docs, "tool.exe"), "unsupported");
        await host.AddFolderAsync(docs);
        await host.IndexAsync(docs);

        var library = host.Get<ILibraryQueries>();
        var root = Assert.Single(await library.GetFolderSummariesAsync());
        Assert.Equal(docs, root.Path);
        // Five files count: one, two, empty, big and broken; the unsupported tool.exe does not.
        Assert.Equal(5, root.FileCount);
        Assert.NotNull(root.LastScannedAt);
        var child = Assert.Single(root.SubFolders);
        // two.docx sits in a/b and counts toward "a", the only direct subfolder of docs.
        Assert.Equal(("a", 1), (child.Name, child.FileCount));
        // Without subfolders, four remain: one, empty, big and broken.
        Assert.Equal(4, await library.CountFilesAsync(docs, includeSubfolders: false));

        var skipped = await library.GetSkippedFilesAsync();
        // The groups come in this order, each holding exactly the one file checked below.
        Assert.Equal([SkipReason.NoText, SkipReason.TooLarge, SkipReason.CouldNotRead], skipped.Groups.Select(g => g.Reason));
        Assert.Equal([empty], skipped.Groups[0].Paths);
        Assert.Equal([big], skipped.Groups[1].Paths);
        Assert.Equal([broken], skipped.Groups[2].Paths);
        Assert.Equal(1, skipped.UnsupportedCount);

        Assert.True(library.GetIndexSizeBytes() > 0);
        var stats = await library.GetIndexStatsAsync();
        // Only one.docx and two.docx yield text, so they are the two .docx files counted here.
        Assert.Equal([new ExtensionCount(".docx", 2)], stats.FileTypes);
        // Each of the two short documents becomes one passage.
        Assert.Equal(2, stats.Passages);
        Assert.Equal(0, stats.PassagesWithAi);
        Assert.Equal("completed", stats.LastRead!.Status);
        // With a single read so far, the latest run and the biggest run are the same record.
        Assert.Equal(stats.LastRead, stats.BiggestRead);
    }

    [Fact]
    public async Task Older_database_is_backed_up_and_upgraded_with_its_rows()
    {
        await using var host = await EngineHost.StartAsync();
        var dir = host.Folder("old");
        // A store over its own directory, so its database starts empty instead of already up to
        // date.
        var store = new SqliteStore(Options.Create(new SybevelOptions { DataDirectory = dir }), NullLogger<SqliteStore>.Instance);
        await using (var conn = await store.OpenConnectionAsync())
        {
            // Only the first two embedded migration scripts are applied, leaving a database at
            // version 2.
            foreach (var name in new[] { "0001_initial.sql", "0002_add_source.sql" })
            {
                using var sql = new StreamReader(typeof(SqliteStore).Assembly.GetManifestResourceStream(name)!);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = sql.ReadToEnd();
                await cmd.ExecuteNonQueryAsync();
            }
            await using var insert = conn.CreateCommand();
            // A word with Arabic harakat: after 0006 it is found by its bare form.
            insert.CommandText = """
                INSERT INTO files(id, path, parent_dir, name, extension, size_bytes, mtime, content_hash,
                                  indexed_at, parser_version, chunker_version, chunk_count)
                VALUES(1, '/d/a.pdf', '/d', 'a.pdf', '.pdf', 10, 5, 'h1', 5, 1, 1, 1);
                INSERT INTO chunks(file_id, chunk_idx, text, raw_text, char_start, char_end, token_count)
                VALUES(1, 0, 'a.pdf | d' || char(10) || char(10) || 'كَتَبَ الولد', 'كَتَبَ الولد', 0, 12, 3);
                """;
            await insert.ExecuteNonQueryAsync();
        }

        // The upgrade first copies the database to the backup path for version 2, then runs the
        // remaining migrations.
        await store.EnsureSchemaUpToDateAsync();

        Assert.True(File.Exists(SqliteStore.BackupPathFor(store.DatabasePath, 2)));
        await using var check = await store.OpenConnectionAsync();
        await using var q = check.CreateCommand();
        q.CommandText = "SELECT MAX(version) FROM schema_version";
        // Version 6 is reached, so all later migrations ran over the existing rows.
        Assert.Equal(6L, await q.ExecuteScalarAsync());
        // 0005 marks a PDF read before scanned pages existed for the second reading queue.
        q.CommandText = "SELECT scan_pending FROM files WHERE id = 1";
        Assert.Equal(2L, await q.ExecuteScalarAsync());
        var bm25 = new BM25Search(store, NullLogger<BM25Search>.Instance);
        // The query is written without harakat and still matches the vowelled text stored before
        // the upgrade.
        Assert.Single(await bm25.SearchAsync("كتب", 10));
    }
}
