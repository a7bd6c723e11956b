using Microsoft.Extensions.DependencyInjection;
using Sybevel.Engine;
using Sybevel.Engine.Embedding;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Search;

namespace Sybevel.Tests.Engine;

public sealed class SearchByMeaningTests
{
    [Fact]
    public async Task On_a_trial_indexing_embeds_and_a_query_finds_a_document_by_meaning()
    {
        await using var host = await IndexTwoDocumentsAsync(trial: true);

        // None of the query's words occurs in either document, so only the vector side can match
        // the pets text.
        var results = await host.Get<ISearchService>().SearchAsync("household animals");

        Assert.True(await host.ScalarAsync("SELECT count(*) FROM chunk_vectors") > 0);
        var found = Assert.Single(results);
        Assert.Equal("pets.docx", found.FileName);
        // This also holds when the search is limited to the documents' folder.
        Assert.True(found.MatchedByVector);
        // Inside a folder scope too.
        Assert.Equal("pets.docx", Assert.Single(await host.Get<ISearchService>().SearchAsync("household animals", scopePath: host.Folder("docs"))).FileName);
    }

    [Fact]
    public async Task Without_a_licence_search_is_keywords_only_and_nothing_is_embedded()
    {
        await using var host = await IndexTwoDocumentsAsync(trial: false);
        var search = host.Get<ISearchService>();

        // With no vectors, the query's words match nothing, so the result is empty.
        Assert.Empty(await search.SearchAsync("household animals"));
        var byWord = Assert.Single(await search.SearchAsync("kitten"));
        Assert.False(byWord.MatchedByVector);
        Assert.Equal(0, await host.ScalarAsync("SELECT count(*) FROM chunk_vectors"));
        Assert.False(host.Get<GatedEmbedder>().IsAvailable);
    }

    /// <summary>
    /// Program's services with the key server, its signing key, the PC's id and its secret store
    /// (DPAPI is Windows-only) being the test's; a trial key is entered when asked, then two
    /// documents indexed.
    /// </summary>
    private static async Task<EngineHost> IndexTwoDocumentsAsync(bool trial)
    {
        using var server = new KeyServer();
        // The token is signed for the key and device read from the request body, valid from now
        // for 30 days.
        server.Answer = (_, body) => (200, new
        {
            token = server.Sign((string)body["key"]!, "trial", (string)body["device"]!, DateTime.UtcNow, DateTime.UtcNow.AddDays(30)),
        });
        // The variable is set before StartAsync because building the services reads the licence.
        // It is cleared in finally so later tests do not see this server.
        Environment.SetEnvironmentVariable(HttpLicenseValidator.ServerUrlVariable, server.Url);
        EngineHost host;
        try
        {
            // MachineMarkerDirectory is pointed at the data folder, so the marker stays in the
            // temporary root and is removed with it.
            host = await EngineHost.StartAsync(services =>
            {
                services.AddSingleton<ISecretProtector, PlainProtector>();
                services.AddSingleton<IHardwareIdProvider>(new TestPc("PC-1"));
                services.AddSingleton(server.Verifier());
            }, o => o.MachineMarkerDirectory = o.DataDirectory);
        }
        finally
        {
            Environment.SetEnvironmentVariable(HttpLicenseValidator.ServerUrlVariable, null);
        }

        if (trial)
        {
            var entered = await host.Get<ILicenseService>().EnterKeyAsync(LicensingTests.Key("ABCDE12345FGHJK6789"));
            Assert.Equal(KeyEntryOutcome.TrialStarted, entered.Outcome);
        }
        // The licence state is refreshed before indexing so the embedder is enabled or disabled
        // before any chunk is written.
        await host.Get<ILicenseState>().RefreshAsync();

        var docs = host.Folder("docs");
        EngineHost.WriteDocx(Path.Combine(docs, "pets.docx"), "The kitten curled up beside the dog and purred while the puppy dozed by the fireplace.");
        EngineHost.WriteDocx(Path.Combine(docs, "money.docx"), "Quarterly revenue, supplier invoices and the tax return for the accounting department.");
        // The host is returned undisposed, and the caller disposes it with await using.
        await host.Get<IIndexService>().IndexFoldersAsync([docs]);
        return host;
    }
}

/// <summary>Stands in for DPAPI in tests: the bytes pass through unchanged.</summary>
internal sealed class PlainProtector : ISecretProtector
{
    /// <summary>
    /// Returns the same array instance, not a copy.
    /// </summary>
    public byte[]? Protect(byte[] plaintext, SecretScope scope = SecretScope.CurrentUser) => plaintext;
    public byte[]? Unprotect(byte[] ciphertext, SecretScope scope = SecretScope.CurrentUser) => ciphertext;
}
