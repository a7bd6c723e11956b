/*
 * Small unit checks of licence-key normalisation, exclusion globs, query building, reciprocal-rank
 * fusion and folder scoping. None of them needs a database or the service container.
 */
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Licensing;
using Sybevel.Engine.Search;
using Sybevel.Engine.Storage;

namespace Sybevel.Tests.Engine;

public class RulesTests
{
    [Fact]
    public void ShortKey_accepts_its_own_prefix_with_dashes()
    {
        // Exactly one symbol of the alphabet checks 19 given symbols.
        const string body = "ABCDE12345FGHJK6789";
        // Of all the alphabet symbols tried as the 20th character, exactly one is accepted as the
        // check symbol. Normalize returns null for every other one.
        var valid = Assert.Single(ShortKey.Alphabet.Select(c => ShortKey.Normalize(body + c)).OfType<string>());
        Assert.StartsWith("SYBEVEL-", valid);
        // Dashes, lower case, spaces and the prefix itself are read back to the same key.
        Assert.Equal(valid, ShortKey.Normalize("  " + valid.ToLowerInvariant() + " "));
    }

    [Fact]
    public void GlobMatcher_matches_folders_names_and_case()
    {
        var m = new GlobMatcher(["**/node_modules/**", "*.tmp", @"C:\Secret\**"]);
        Assert.True(m.IsExcluded("/home/u/p/node_modules/a/b.txt"));
        Assert.True(m.IsExcluded(@"D:\work\NOTES.TMP"));
        Assert.True(m.IsExcluded(@"c:\secret\x.docx"));
        Assert.False(m.IsExcluded("/home/u/p/notes.txt"));
        // The pattern *.tmp matches file names only, so a folder named tmp does not exclude what
        // is inside it.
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

    [Fact]
    public void RrfFuser_adds_both_lists_and_marks_where_a_chunk_came_from()
    {
        static ChunkHit Hit(long chunk, int rank) => new() { ChunkId = chunk, FileId = chunk * 10, Rank = rank, RawScore = 0 };
        // With ranks 1 and 2 in each list, chunk 2 scores 1/62 from the first list and 1/61 from
        // the second, which beats chunk 1 (1/61) and chunk 3 (1/62).
        var fused = RrfFuser.Fuse([Hit(1, 1), Hit(2, 2)], [Hit(2, 1), Hit(3, 2)]);

        Assert.Equal([2L, 1L, 3L], fused.Select(f => f.ChunkId));
        Assert.Equal(1.0 / 62 + 1.0 / 61, fused[0].Score, 12);
        Assert.True(fused[0].FromBm25 && fused[0].FromVector);
        Assert.True(fused[1].FromBm25 && !fused[1].FromVector);
        // The file id set by Hit as chunk * 10 carries through fusion, so chunk 3 keeps 30.
        Assert.Equal(30L, fused[2].FileId);
    }

    [Fact]
    public void PathScope_takes_the_folder_and_what_is_under_it_only()
    {
        var sep = Path.DirectorySeparatorChar;
        var folder = $"{sep}docs{sep}Work";
        Assert.True(PathScope.Contains(folder + sep, folder));
        Assert.True(PathScope.Contains(folder, $"{sep}DOCS{sep}work{sep}a.txt"));
        // A shared name prefix is not enough: Workshop starts with Work but is a different folder.
        Assert.False(PathScope.Contains(folder, $"{sep}docs{sep}Workshop{sep}a.txt"));
        Assert.False(PathScope.Contains(folder, $"{sep}docs"));
    }
}
