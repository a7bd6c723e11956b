using Sybevel.App.Services.FolderTree;

namespace Sybevel.App.ViewModels;

/// <summary>
/// One folder's segment in the status bar: its name, its count (read of found while it is being
/// read), a thin progress track while live, and its status dot.
/// </summary>
public sealed record StatusFolder(string Label, string CountText, bool IsLive, double ProgressWidth,
    bool IsBusy, bool IsPaused, bool IsFailed, string AccessibleName)
{
    /// <summary>The width of the progress track, in pixels.</summary>
    public const double TrackWidth = 44;

    public static StatusFolder Of(FolderNode node, DateTimeOffset now)
    {
        var live = node.Status == FolderStatus.Indexing && node.Discovered > 0;
        return new StatusFolder(
            node.Name,
            StatusBarText.SegmentCount(node),
            live,
            live ? TrackWidth * Math.Clamp((double)node.Indexed / node.Discovered, 0, 1) : 0,
            node.Status is FolderStatus.Waiting or FolderStatus.Indexing,
            node.Status == FolderStatus.Paused,
            node.Status == FolderStatus.Failed,
            $"{node.Name}, {StatusBarText.SegmentCount(node)} files, {StatusBarText.RowStatus(node, now)}");
    }
}
