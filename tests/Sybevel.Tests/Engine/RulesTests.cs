using Sybevel.Engine.Indexing;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Search;

namespace Sybevel.Tests.Engine;

public class RulesTests
{
    [Fact]
    public void ShortKey_accepts_its_own_prefix_with_dashes()
    {
        // Build a key with a valid check symbol from 19 symbols.
        const string body = "ABCDE12345FGHJK6789";
        string? valid = null;
        foreach (var c in ShortKey.Alphabet)
        {
            valid = ShortKey.Normalize(body + c);
            if (valid is not null) break;
        }
        Assert.NotNull(valid);
        Assert.StartsWith("SYBEVEL-", valid);
        // Dashes, lower case, spaces and the prefix itself are read back to the same key.
        Assert.Equal(valid, ShortKey.Normalize("  " + valid!.ToLowerInvariant() + " "));
    }

    [Fact]
    public void GlobMatcher_matches_folders_names_and_case()
    {
        var m = new GlobMatcher(["**/node_modules/**", "*.tmp", @"C:\Secret\**"]);
        Assert.True(m.IsExcluded("/home/u/p/node_modules/a/b.txt"));
        Assert.True(m.IsExcluded(@"D:\work\NOTES.TMP"));
        Assert.True(m.IsExcluded(@"c:\secret\x.docx"));
        Assert.False(m.IsExcluded("/home/u/p/notes.txt"));
        Assert.False(m.IsExcluded("/home/u/p/tmp/file.txt"));
    }

    [Fact]
    public void QueryPreprocessor_builds_or_and_all_terms_queries()
    {
        var q = QueryPreprocessor.Prepare("quarterly budget");
        Assert.Contains("OR", q.Bm25FtsQuery);
        Assert.DoesNotContain(" OR ", q.Bm25FtsQueryAnd);
        Assert.Equal("quarterly budget", q.DenseQuery);
        Assert.NotEmpty(q.SurvivingTokens);
    }
}
