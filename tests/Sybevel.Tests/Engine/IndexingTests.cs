/*
 * Each test starts its own engine host, writes small documents into a folder under it, registers
 * the folder and reads it, then checks what search, the queue state and raw SQL counts report. The
 * tests cover a first read of a tree with a subfolder, rereads with a duplicate and a rebuild,
 * removing a folder, the file watcher reacting to live changes, and the startup catch-up finding
 * changes made with no watcher running. The host is disposed through await using, so each test
 * works on its own data.
 */
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests.Engine;

public class IndexingTests
{
    /// <summary>
    /// The returned string is used as the written file's path by File.Copy, File.Delete and
    /// File.Move below.
    /// </summary>
    private static string Docx(string folder, string name, params string[] text) =>
        EngineHost.WriteDocx(Path.Combine(folder, name), text);

    [Fact]
    public async Task Queued_folder_is_indexed_and_found_by_a_word()
    {
        await using var host = await EngineHost.StartAsync();
        var docs = host.Folder("docs");
        var sub = Directory.CreateDirectory(Path.Combine(docs, "sub")).FullName;
        Docx(docs, "report.docx", "The quarterly aurora report for Manama.");
        Docx(sub, "notes.docx", "Notes on aurora sightings up north.");
        // list.docx has no "aurora", so the two hits below show that the word search filters files
        // rather than returning all of them.
        Docx(docs, "list.docx", "Milk, bread and eggs.");
        // Two paragraphs that each fit a chunk but not together.
        File.WriteAllText(Path.Combine(docs, "long.txt"),
            string.Join(' ', Enumerable.Repeat("apple", 300)) + "\n\n" + string.Join(' ', Enumerable.Repeat("pear", 300)));
        await host.AddFolderAsync(docs);

        await host.IndexAsync(docs);

        Assert.Equal(FolderQueueStatus.UpToDate, host.Get<IIndexQueueService>().GetState(docs).Status);
        var search = host.Get<ISearchService>();
        var hits = await search.SearchAsync("aurora");
        // Only report.docx and notes.docx contain "aurora"; list.docx and long.txt do not, which
        // gives the count of 2.
        Assert.Equal(2, hits.Count);
        Assert.All(hits, h => Assert.Contains("aurora", h.SnippetLine, StringComparison.OrdinalIgnoreCase));

        // The scope takes in sub and below, where only notes.docx lies, so exactly one of the two
        // hits is left.
        var scoped = Assert.Single(await search.SearchAsync("aurora", scopePath: sub));
        Assert.Equal("notes.docx", scoped.FileName);
        // A chunk's header names its own folder, not the folders above it.
        Assert.Single(await search.SearchAsync("sub"));
        // The host's root folder sits above docs, so no chunk header names it and the search finds
        // nothing.
        Assert.Empty(await search.SearchAsync(Path.GetFileName(host.Root)));

        // All four written files are listed, long.txt included, so plain text is read alongside
        // .docx.
        Assert.Equal(4, (await search.BrowseRecentAsync()).Count);
        // No chunk takes in a whole previous paragraph as its overlap and outgrows the cap.
        Assert.Equal(2, await host.ScalarAsync("SELECT COUNT(*) FROM chunks WHERE text LIKE '%apple%' OR text LIKE '%pear%'"));
        // Every chunk stays at or under 510 tokens, the largest of the two paragraphs included.
        Assert.True(await host.ScalarAsync("SELECT MAX(token_count) FROM chunks") <= 510);

        // FileId comes from the scoped hit, and notes.docx holds one short sentence, so exactly
        // one matching chunk comes back.
        var chunk = Assert.Single(await search.GetMatchedChunksForFileAsync(scoped.FileId, "aurora"));
        Assert.Contains("aurora", chunk.Body);
    }

    [Fact]
    public async Task Rebuild_reads_again_duplicates_are_kept_once_and_removal_clears_the_index()
    {
        await using var host = await EngineHost.StartAsync();
        var docs = host.Folder("docs");
        var original = Docx(docs, "zebra.docx", "A zebra crossed the road.");
        await host.AddFolderAsync(docs);
        await host.IndexAsync(docs);
        // The copy has the same content as zebra.docx; the next read records it as a duplicate
        // instead of indexing its text again.
        File.Copy(original, Path.Combine(docs, "zebra copy.docx"));
        await host.IndexAsync(docs);

        var search = host.Get<ISearchService>();
        // One hit, not two, because the duplicate adds no searchable text of its own.
        Assert.Single(await search.SearchAsync("zebra"));
        Assert.Equal(1, await host.ScalarAsync("SELECT COUNT(*) FROM files WHERE error = 'duplicate'"));

        // Unchanged files are skipped by a plain read and read again by a rebuild.
        Assert.Equal(0, (await host.IndexAsync(docs)).FilesIndexed);
        // A rebuild reads both files again, the duplicate copy included, and the single hit after
        // it shows the duplicate is still kept once.
        Assert.Equal(2, (await host.IndexAsync(docs, EnqueueMode.Rebuild)).FilesIndexed);
        Assert.Single(await search.SearchAsync("zebra"));

        // Removing a folder: the queue lets go of it and its rows are deleted; chunks, their FTS
        // entries and vectors follow through the cascade and triggers.
        await host.Get<IIndexQueueService>().RemoveFolderAsync(docs);
        await host.Get<IIndexService>().WipeFolderDataAsync(docs);
        Assert.Empty(await search.SearchAsync("zebra"));
        Assert.Equal(0, await host.ScalarAsync("SELECT COUNT(*) FROM chunks"));
        // The FTS table is queried directly, so an entry left behind would show up here even if
        // search filtered it out.
        Assert.Equal(0, await host.ScalarAsync("SELECT COUNT(*) FROM chunks_fts WHERE chunks_fts MATCH 'zebra'"));
    }

    [Fact]
    public async Task Watcher_picks_up_new_changed_and_deleted_files()
    {
        await using var host = await EngineHost.StartAsync();
        var docs = host.Folder("docs");
        var changed = Docx(docs, "plan.docx", "The first plan mentions lanterns.");
        var deleted = Docx(docs, "old.docx", "An old note about kites.");
        var renamed = Docx(docs, "memo.docx", "A memo about otters.");
        await host.AddFolderAsync(docs);
        await host.IndexAsync(docs);

        var watcher = host.Get<FolderWatcherService>();
        // The watcher starts only after the first read, so the index holds the old contents before
        // any change below is made.
        await watcher.StartAsync([docs]);
        var search = host.Get<ISearchService>();
        Docx(docs, "new.docx", "A new memo about walruses.");
        // Same path as the earlier plan.docx, so this is a change to a known file, not a new one.
        Docx(docs, "plan.docx", "The second plan now talks about harbours instead.");
        File.Delete(deleted);
        // Renamed to a type the index does not read: the old entry goes all the same.
        File.Move(renamed, Path.Combine(docs, "memo.bak"));

        // Watcher events arrive asynchronously, so the check is polled until all five conditions
        // hold at once.
        await EngineHost.WaitUntilAsync(async () =>
            (await search.SearchAsync("walruses")).Count == 1
            && (await search.SearchAsync("harbours")).Count == 1
            && (await search.SearchAsync("lanterns")).Count == 0
            && (await search.SearchAsync("kites")).Count == 0
            && (await search.SearchAsync("otters")).Count == 0);
        // plan.docx still exists, so losing "lanterns" comes from rereading the changed file, not
        // from deleting it.
        Assert.True(File.Exists(changed));
    }

    [Fact]
    public async Task Startup_catch_up_finds_changes_made_while_closed()
    {
        await using var host = await EngineHost.StartAsync();
        var docs = host.Folder("docs");
        Docx(docs, "plan.docx", "Budget for lanterns.");
        var gone = Docx(docs, "gone.docx", "Kites and strings.");
        await host.AddFolderAsync(docs);
        await host.IndexAsync(docs);

        Docx(docs, "added.docx", "Fresh notes on walruses.");
        // The longer line makes the file's size differ as well as its text.
        Docx(docs, "plan.docx", "Budget for harbours and a much longer line than before.");
        File.Delete(gone);

        // No watcher is running in this test, so only the catch-up can pick up the added, changed
        // and deleted files.
        await host.Get<IStartupCatchUp>().RunAsync();

        var search = host.Get<ISearchService>();
        Assert.Single(await search.SearchAsync("walruses"));
        Assert.Single(await search.SearchAsync("harbours"));
        Assert.Empty(await search.SearchAsync("lanterns"));
        Assert.Empty(await search.SearchAsync("kites"));
    }
}
