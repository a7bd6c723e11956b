using Sybevel.App.Services;
using Sybevel.Engine.Search;

namespace Sybevel.App.ViewModels;

/// <summary>
/// One hit in the results list. The view never sees the search service's record
/// alone: it gets what it binds plus the pieces already decided here.
/// </summary>
/// <param name="MarkedName">The file name with its matched words marked for the
/// highlight wherever they appear in it, or the file name untouched when they do
/// not.</param>
public sealed record ResultRow(SearchResult Hit, string MarkedName)
{
    public string Extension => Hit.Extension;
    public string FileName => Hit.FileName;

    /// <summary>
    /// Built from the plain file name, not MarkedName, so the label carries no highlight marks.
    /// </summary>
    public string OpenName => "Open " + Hit.FileName;

    /// <summary>The location, prepared so the control can break its lines at
    /// sensible places instead of mid-word.</summary>
    public string BreakablePath => MatchText.BreakablePath(Hit.FilePath);
}
