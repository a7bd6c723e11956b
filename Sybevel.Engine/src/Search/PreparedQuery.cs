/*
 * Carries a query's dense text, two FTS query strings and its surviving tokens.
 */
namespace Sybevel.Engine.Search;

public sealed record PreparedQuery(string DenseQuery, string Bm25FtsQuery, string Bm25FtsQueryAnd, IReadOnlyList<string> SurvivingTokens);
