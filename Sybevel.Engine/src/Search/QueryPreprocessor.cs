using System.Text.RegularExpressions;

namespace Sybevel.Engine.Search;

/// <summary>
/// Normalises a raw query string before the hybrid search pipeline runs.
/// Three responsibilities:
/// <list type="number">
/// <item><description><b>Strip imperative prefixes</b> — "Find me my grocery list" → "grocery list".</description></item>
/// <item><description><b>Preserve quoted phrases</b> — <c>"meeting notes"</c> becomes a single FTS5
/// phrase. Sybevel treats quotes as a hard signal from the user (matches FTS5 quoted-phrase
/// semantic).</description></item>
/// <item><description><b>Stop-word removal</b> — strip words FTS5 will see no value in indexing
/// on (<c>find</c>, <c>me</c>, <c>the</c>, <c>a</c>, …) so the BM25 query is selective rather
/// than dominated by structural words.</description></item>
/// </list>
///
/// <para><b>Outputs.</b> The cleaned query is fed differently by each retrieval branch:</para>
/// <list type="bullet">
/// <item><description><b>BM25 (OR)</b> — <see cref="PreparedQuery.Bm25FtsQuery"/> joins the FTS
/// terms with OR and keeps ONE arm per double-quoted segment. BM25 rewards multi-matches and
/// does its own coverage weighting, so requiring every term is left to the separate
/// all-terms expression.</description></item>
/// <item><description><b>BM25 (AND)</b> — <see cref="PreparedQuery.Bm25FtsQueryAnd"/> joins
/// the same phrase and term tokens via <see cref="BM25Search.JoinAllTerms"/>.</description></item>
/// <item><description><b>Surviving terms</b> — <see cref="PreparedQuery.SurvivingTokens"/> holds the
/// stop-word-filtered words, phrase contents included.</description></item>
/// </list>
///
/// <para><b>Empty-after-cleanup safety.</b> When stopword removal wipes out every term (e.g.
/// query was just <c>"me"</c> or <c>"the the the"</c>), both FTS expressions fall back to the
/// escaped raw query so FTS5 never receives an empty MATCH expression.</para>
/// </summary>
public static class QueryPreprocessor
{
    /// <summary>
    /// Imperative prefixes that signal "I'm telling you what to do" rather than describing the
    /// content. Match at start-of-query (case-insensitive) only — we don't want to strip a
    /// naturally-occurring "find" elsewhere in the query. Order matters: longer prefixes first
    /// so "find me my" beats "find me" beats "find".
    /// </summary>
    private static readonly Regex ImperativePrefixRegex = new(
        @"^(find me my|find me|show me|where is|i'?m looking for|i want|get me)\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Stop-word list. The list is deliberately conservative — pure function-words and
    /// query-meta words that rarely carry retrieval signal on a personal-notes corpus.
    /// Comparison is case-insensitive.
    /// </summary>
    private static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        // Imperative phrasing tail — what's left after the prefix regex eats the head.
        "find", "me", "my", "the", "a", "an", "and", "or", "of", "for", "to", "with",
        "in", "on", "at", "is", "are", "was", "were", "what", "where", "how", "which",
        "that", "this", "it", "be", "by", "from",

        // Pronouns / filler.
        "i", "you", "we", "they", "do", "does", "did", "have", "has", "had",
        "can", "will", "would", "should", "could",
    };

    /// <summary>
    /// Only these four characters split tokens, so other whitespace such as a non-breaking space
    /// stays inside a token.
    /// </summary>
    private static readonly char[] Whitespace = [' ', '\t', '\n', '\r'];

    /// <summary>
    /// Extracts user-quoted phrase segments — straight ASCII <c>"…"</c> AND Word-style
    /// typographic <c>“…”</c>. Honouring both registers covers the "user typed straight
    /// quotes" and "user copy-pasted from Word" cases equally.
    /// </summary>
    private static readonly Regex QuotedSegmentRegex = new(
        "[\"“]([^\"“”]*)[\"”]", RegexOptions.Compiled);

    /// <summary>
    /// Characters that delimit quoted segments, stripped from the raw query when it contained
    /// at least one quoted segment, so <see cref="PreparedQuery.DenseQuery"/> carries no quote marks.
    /// </summary>
    private static readonly char[] QuoteChars = ['"', '“', '”'];

    /// <summary>
    /// Prepares a user query for all retrieval branches.
    /// </summary>
    public static PreparedQuery Prepare(string query)
    {
        // Blank or null input returns empty FTS expressions, so callers must skip the MATCH
        // themselves; the raw-query fallback further down only covers input that empties out after
        // cleanup.
        if (string.IsNullOrWhiteSpace(query))
            return new PreparedQuery(
                DenseQuery: query ?? string.Empty,
                Bm25FtsQuery: string.Empty,
                Bm25FtsQueryAnd: string.Empty,
                SurvivingTokens: []);

        // Step 1 — strip prefix.
        string stripped = ImperativePrefixRegex.Replace(query, "");

        // Step 2 — extract quoted phrases, preserve them as OR-able opaque tokens (FTS5
        // quoted-phrase syntax is itself a token; we just don't run stop-word filtering on
        // its contents). Multiple quoted phrases each become a separate OR arm.
        var phrases = new List<string>();      // each "phrase" wrapped in literal quotes for FTS
        // Phrase words are added as segments are matched, and plain terms are appended after the
        // loop, so phrase words always come first.
        var surviving = new List<string>();    // plain stop-word-filtered terms
        bool hasQuotePair = false;

        // Each quoted segment becomes a space so the words around it stay separate: foo"bar"baz
        // leaves "foo baz" for the term split. A lone unpaired quote is not matched and stays in
        // the text.
        string afterQuotes = QuotedSegmentRegex.Replace(stripped, m =>
        {
            // Set even for an empty pair "", which adds no phrase but still strips quote marks
            // from DenseQuery.
            hasQuotePair = true;
            AddPhrase(m.Groups[1].Value, phrases, surviving);
            return " ";
        });

        // Step 3 — stop-word filter the rest.
        var remainingTerms = new List<string>();
        // The prefix regex needs whitespace after the prefix, so a bare "find me" is not stripped;
        // both words are stop words, so it ends in the fallback.
        foreach (string token in afterQuotes.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
        {
            // Duplicate terms are not removed; "notes notes" gives two OR arms.
            string clean = BM25Search.StripFtsSpecials(token.ToLowerInvariant());
            if (clean.Length == 0) continue;
            if (Stopwords.Contains(clean)) continue;
            remainingTerms.Add(clean);
        }

        // Step 4 — assemble the two BM25 FTS strings from the same phrase and term tokens:
        //   - Bm25FtsQuery joins them with OR.
        //   - Bm25FtsQueryAnd joins them via BM25Search.JoinAllTerms.
        var orParts = new List<string>(phrases.Count + remainingTerms.Count);
        orParts.AddRange(phrases);
        orParts.AddRange(remainingTerms.Select(Quote));
        // The fallback escapes the original query, prefix included, e.g. "the the the" or "me".
        string ftsExpression = orParts.Count == 0
            ? BM25Search.EscapeForFts5(query)   // last-resort: use the raw query (escaped)
            : string.Join(" OR ", orParts);

        // With nothing left after cleanup, the AND expression is the same escaped raw query as the
        // OR one.
        string ftsAllTerms = orParts.Count == 0
            ? ftsExpression
            : BM25Search.JoinAllTerms(orParts);

        surviving.AddRange(remainingTerms.Select(ForSurvivors));

        // When a pair matched, every quote character is removed from the original query, unpaired
        // ones included: "meeting notes" draft becomes meeting notes draft. The imperative prefix
        // stays in DenseQuery.
        return new PreparedQuery(
            DenseQuery: hasQuotePair ? string.Concat(query.Split(QuoteChars)) : query,
            Bm25FtsQuery: ftsExpression,
            Bm25FtsQueryAnd: ftsAllTerms,
            SurvivingTokens: surviving);
    }

    /// <summary>
    /// Turns the contents of one quoted segment into a single FTS5 phrase. Characters that
    /// could break the FTS5 syntax are dropped; non-stopword phrase words are also recorded as
    /// surviving terms.
    /// </summary>
    private static void AddPhrase(string segment, List<string> phrases, List<string> surviving)
    {
        // Stop words stay inside the phrase so word adjacency is kept: "the meeting" matches as
        // that phrase, but only "meeting" becomes a surviving term.
        var phraseTerms = new List<string>();
        foreach (string term in segment.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
        {
            string clean = BM25Search.StripFtsSpecials(term.ToLowerInvariant());
            if (clean.Length == 0) continue;
            phraseTerms.Add(clean);
            // Phrase contents are real words too.
            if (!Stopwords.Contains(clean)) surviving.Add(ForSurvivors(clean));
        }

        // A segment that cleans to nothing adds no phrase arm.
        if (phraseTerms.Count > 0)
            phrases.Add(Quote(string.Join(' ', phraseTerms)));   // adjacency phrase for OR query
    }

    /// <summary>
    /// Replaces the unit-separator character (U+001F) in a term with a plain space.
    /// </summary>
    private static string ForSurvivors(string clean)
    {
        // Only surviving terms get this replacement; phrase and term tokens for FTS keep the
        // character.
        return clean.Replace(BM25Search.SplitMark, ' ');
    }

    /// <summary>
    /// Wraps a stop-word-filtered term back in a quoted-phrase token so it can OR with the
    /// quoted phrases in the BM25 query.
    /// </summary>
    private static string Quote(string text) => BM25Search.QuoteForFts(text);
}
