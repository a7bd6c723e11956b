/*
 * Turns the root folder list into at most one status message. Failures come first, then the folder
 * being read or waiting to be read, then a paused state, and null means there is nothing to show.
 * Progress holds a 0 to 1 fraction only while a folder is being read and its file count is known.
 */
using System.Globalization;
using Sybevel.App.Services.FolderTree;

namespace Sybevel.App.ViewModels;

/// <summary>
/// The sentence shown while the folders are being read, when reading failed, or when it is paused.
/// Built from the engine's progress numbers.
/// </summary>
public sealed record FolderActivity(string Headline, string Detail, double? Progress)
{
    const string SearchMeanwhile = "You can search while Sybevel reads.";

    public static FolderActivity? Of(IReadOnlyList<FolderNode> roots)
    {
        // Failures are checked before anything else, so one failed folder hides the reading
        // progress of every other folder.
        var failures = roots.Where(r => r.Status == FolderStatus.Failed).ToList();
        if (failures.Count == 1)
        {
            return new FolderActivity(
                "Could not read " + failures[0].Name,
                string.IsNullOrEmpty(failures[0].ErrorText)
                    ? "Check that the folder is still there and that you can open it."
                    : failures[0].ErrorText,
                null);
        }

        if (failures.Count > 1)
        {
            return new FolderActivity(
                $"Could not read {failures.Count.ToString(CultureInfo.CurrentCulture)} folders",
                "Each one says why in the list below.",
                null);
        }

        // A waiting folder counts as busy only when it is queued, and every busy folder besides
        // the one shown becomes part of the "more folders" tally.
        var busy = roots.Where(r => r.Status == FolderStatus.Indexing
                                 || (r is { Status: FolderStatus.Waiting, IsQueued: true })).ToList();
        if (busy.Count > 0)
        {
            // The folder being indexed is preferred, else the first queued one; for example, one
            // indexing plus two queued gives queued = 2 and "2 more folders after this one."
            var current = busy.FirstOrDefault(r => r.Status == FolderStatus.Indexing) ?? busy[0];
            var queued = busy.Count - 1;
            var then = queued switch
            {
                1 => " 1 more folder after this one.",
                > 1 => $" {queued.ToString(CultureInfo.CurrentCulture)} more folders after this one.",
                _ => "",
            };

            if (current.Status == FolderStatus.Waiting)
                return new FolderActivity(
                    "Getting ready to read " + current.Name,
                    SearchMeanwhile + then,
                    null);

            // Without a discovered count no fraction can be formed, which also keeps the division
            // below from using zero.
            if (current.Discovered <= 0)
                return new FolderActivity(
                    "Still reading " + current.Name,
                    "Counting its files first. " + SearchMeanwhile + then,
                    null);

            // Clamping keeps the count and fraction in range, so 120 indexed of 100 discovered
            // shows "100 of 100" and progress 1.0.
            var read = Math.Clamp(current.Indexed, 0, current.Discovered);
            return new FolderActivity(
                "Still reading " + current.Name,
                $"{StatusBarText.Count(read)} of {StatusBarText.Count(current.Discovered)} files read. {SearchMeanwhile}{then}",
                (double)read / current.Discovered);
        }

        // Paused is reported only when nothing failed and nothing is busy.
        return roots.Any(r => r.Status == FolderStatus.Paused)
            ? new FolderActivity("Reading is paused", "Search works on what Sybevel has read so far.", null)
            : null;
    }
}
