using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Sybevel.Engine;
using Sybevel.Engine.Embedding;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Mime;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests.Engine;

public sealed class SearchByMeaningTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sybevel-meaning-").FullName;
    private int _modelLoads;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task On_a_trial_indexing_embeds_and_a_query_finds_a_document_by_meaning()
    {
        var (search, store) = await IndexTwoDocumentsAsync(trial: true);

        var results = await search.SearchAsync("household animals");

        Assert.True(await VectorCountAsync(store) > 0);
        var found = Assert.Single(results);
        Assert.Equal("pets.docx", found.FileName);
        Assert.True(found.MatchedByVector);
        Assert.Equal(1, _modelLoads);
    }

    [Fact]
    public async Task Without_a_licence_search_is_keywords_only_and_no_model_loads()
    {
        var (search, store) = await IndexTwoDocumentsAsync(trial: false);

        Assert.Empty(await search.SearchAsync("household animals"));
        var byWord = Assert.Single(await search.SearchAsync("kitten"));
        Assert.False(byWord.MatchedByVector);
        Assert.Equal(0, await VectorCountAsync(store));
        Assert.Equal(0, _modelLoads);
    }

    /// <summary>The engine's storage, licence, embedding, indexing and search joined as Program joins them.</summary>
    private async Task<(SearchService Search, SqliteStore Store)> IndexTwoDocumentsAsync(bool trial)
    {
        var options = Options.Create(new SybevelOptions
        {
            DataDirectory = Path.Combine(_dir, "data"),
            MachineMarkerDirectory = Path.Combine(_dir, "machine"),
        });
        var store = new SqliteStore(options, NullLogger<SqliteStore>.Instance);
        await store.EnsureSchemaUpToDateAsync();

        using var server = new KeyServer();
        var clock = new TestClock(DateTime.UtcNow);
        server.Answer = (_, body) => (200, new
        {
            token = server.Sign((string)body["key"]!, "trial", (string)body["device"]!, clock.UtcNow, clock.UtcNow.AddDays(30)),
        });
        var licenseStore = new LicenseStore(store, new PlainProtector(), options, NullLogger<LicenseStore>.Instance);
        var (license, state) = KeyServer.Licensing(server.Url, licenseStore, new TestPc("PC-1"), clock, server.Verifier());
        if (trial)
            Assert.Equal(KeyEntryOutcome.TrialStarted, (await license.EnterKeyAsync(LicensingTests.Key("ABCDE12345FGHJK6789"))).Outcome);
        await state.RefreshAsync();

        var embedder = new GatedEmbedder(state, () =>
        {
            _modelLoads++;
            return new OnnxEmbedder(options, NullLogger<OnnxEmbedder>.Instance);
        });
        var mime = new MimeTypeResolver();
        var index = new IndexService(new FileWalker(mime, NullLogger<FileWalker>.Instance), store,
            new ParserDispatcher([new DocxParser()], mime), embedder, mime, options,
            NullLoggerFactory.Instance, NullLogger<IndexService>.Instance);

        var docs = Directory.CreateDirectory(Path.Combine(_dir, "docs")).FullName;
        Docx(Path.Combine(docs, "pets.docx"), "The kitten curled up beside the dog and purred while the puppy dozed by the fireplace.");
        Docx(Path.Combine(docs, "money.docx"), "Quarterly revenue, supplier invoices and the tax return for the accounting department.");
        await index.IndexFoldersAsync([docs]);

        var search = new SearchService(new BM25Search(store, NullLogger<BM25Search>.Instance),
            new GatedDenseSearch(embedder, new DenseSearch(store, embedder, NullLogger<DenseSearch>.Instance)),
            store, NullLogger<SearchService>.Instance);
        return (search, store);
    }

    private static void Docx(string path, string text)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
    }

    private static async Task<long> VectorCountAsync(SqliteStore store)
    {
        await using var connection = await store.OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM chunk_vectors";
        return (long)(await command.ExecuteScalarAsync())!;
    }
}

/// <summary>Stands in for DPAPI in tests: the bytes pass through unchanged.</summary>
internal sealed class PlainProtector : ISecretProtector
{
    public byte[]? Protect(byte[] plaintext, SecretScope scope = SecretScope.CurrentUser) => plaintext;
    public byte[]? Unprotect(byte[] ciphertext, SecretScope scope = SecretScope.CurrentUser) => ciphertext;
}
