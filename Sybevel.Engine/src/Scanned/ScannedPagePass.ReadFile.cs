using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;

namespace Sybevel.Engine.Scanned;

public sealed partial class ScannedPagePass
{
    /// <summary>
    /// Reads the pages of one waiting file that still miss their text, saves each page's reading and,
    /// when the readings change what the file is indexed as, indexes it again.
    /// </summary>
    private async Task<FileVerdict> ReadFileAsync(
        WaitingFile file, RunState run, Func<bool> shouldStop, CancellationToken ct)
    {
        var source = _sources.FirstOrDefault(s => s.CanRead(file.Path));
        // No source can render this kind of file: there is nothing more to read.
        if (source is null) return FileVerdict.Done;

        var saved = await _text.GetPagesAsync(file.Hash, ct).ConfigureAwait(false);
        var picture = _mime.ResolveFromPath(file.Path) is { } mime && ScannedPages.IsPicture(mime);
        var pages = picture
            ? await PicturePagesAsync(source, file.Path, saved, ct).ConfigureAwait(false)
            : await PdfPagesAsync(file.Path, saved, ct).ConfigureAwait(false);

        // Readings saved by an earlier pass that was stopped before it could index them count as new.
        var changed = saved.Values.Any(t => t.Trim().Length > 0);
        var failuresInARow = 0;
        ExceptionDispatchInfo? givenUp = null;
        foreach (var page in pages)
        {
            if (shouldStop()) return FileVerdict.Stopped;

            PageText text;
            try
            {
                var image = await source.RenderAsync(file.Path, page, ct).ConfigureAwait(false);
                text = GetReader().Read(image, picture ? MinPictureLines : 0);
            }
            // The reader failing to come up, cancellation and an unreachable file end the file at
            // once; the caller tells them apart.
            catch (Exception e) when (e is not (OperationCanceledException or ReaderFailedException
                                          or IOException or UnauthorizedAccessException))
            {
                // The file is given up, but what was read of it is still indexed below.
                if (++failuresInARow >= MaxPageFailuresInARow) { givenUp = ExceptionDispatchInfo.Capture(e); break; }
                _logger.LogDebug(e, "Scanned page {Page} of {File} could not be read", page, file.Path);
                continue;
            }
            failuresInARow = 0;

            // False: the file left the index while it was being read.
            if (!await _text.SavePageAsync(file.Hash, page, text.Text, whileIndexed: file.Path, ct).ConfigureAwait(false))
                return FileVerdict.Done;
            run.Pages++;
            changed |= text.Text.Trim().Length > 0;
        }

        // A picture gone through to its last page is marked read as a whole, which replaces its sections.
        if (picture && givenUp is null && !saved.ContainsKey(ScannedPages.AllPagesRead))
        {
            if (!await _text.SavePageAsync(file.Hash, ScannedPages.AllPagesRead, "", whileIndexed: file.Path, ct).ConfigureAwait(false))
                return FileVerdict.Done;
            changed = true;
        }

        if (changed) await ReindexAsync(file.Path, ct).ConfigureAwait(false);
        givenUp?.Throw();
        return FileVerdict.Done;
    }
}
