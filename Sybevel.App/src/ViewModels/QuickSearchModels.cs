using System.IO;
using Sybevel.Engine.Search;

namespace Sybevel.App.ViewModels;

/// <summary>One quick-search hit as rendered: the engine hit, its marked file name
/// (<see cref="MarkedName"/>), the matched line (<see cref="MatchLine"/>), a "where" prefix
/// (<see cref="WherePrefix"/>), and the file folder (<see cref="Folder"/>).</summary>
public sealed record QuickSearchRow(
    SearchResult Hit,
    string MarkedName,
    string MatchLine,
    string WherePrefix,
    string Folder)
{
    /// <summary>The hit's containing-folder path. Empty when the hit itself has no containing
    /// folder (a root-level hit).</summary>
    public string FolderPath => Path.GetDirectoryName(Hit.FilePath) ?? string.Empty;
}

/// <summary>What quick search hands over when a query is promoted to the full results view:
/// the typed text, the folder it was scoped to, and that scope's label for display.</summary>
public sealed record QuickSearchHandOver(string Query, string? ScopePath, string? ScopeLabel);
