/*
 * An end-to-end test of scanned pages. Real parsers, page-image sources and the Paddle recognizer
 * are registered, and a PNG and an image-only PDF are indexed. Indexing leaves both files pending
 * without text. The scheduler then reads them one by one and raises Changed with how many files
 * are left. Once none are left, each file is found by a word that only its picture contains.
 */
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Sybevel.App.Services.Scanned;
using Sybevel.Engine.Indexing;
using Sybevel.Engine.Scanned;
using Sybevel.Engine.Scanned.Paddle;
using Sybevel.Engine.Search;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Sybevel.Tests.Engine;

public class ScannedPagesTests
{
    [Fact]
    public async Task Scanned_pdf_and_picture_are_read_after_indexing_and_found_by_their_words()
    {
        await using var host = await EngineHost.StartAsync(services =>
        {
            services.AddSingleton<IFileParser, PdfParser>();
            services.AddSingleton<IFileParser, ImageParser>();
            services.AddSingleton<IPageImageSource, PdfPageImageSource>();
            services.AddSingleton<IPageImageSource, PictureFileSource>();
            services.AddSingleton<ITextRecognizerFactory, PaddleRecognizerFactory>();
            services.AddSingleton<IScannedPagePass, ScannedPagePass>();
        });
        var scans = host.Folder("scans");
        using (var note = Page(1200, 800, "The quarterly invoice for", "marmalade shipments arrived", "late on Tuesday morning."))
        using (var png = File.Create(Path.Combine(scans, "note.png")))
            note.Encode(png, SKEncodedImageFormat.Png, 100);
        // A PDF whose only page is a picture of the words, as a scanner makes one.
        using (var sheet = Page(1240, 1754, "Minutes of the harbour board", "The pelican statue needs repair", "before the summer festival."))
        using (var jpeg = sheet.Encode(SKEncodedImageFormat.Jpeg, 90))
        {
            // Written with PdfPig, so that PDFium (not thread-safe) is only used behind the stand-in's lock.
            var pdf = new PdfDocumentBuilder();
            // The rectangle of 595 by 842 points matches the A4 page, so the JPEG fills the page.
            pdf.AddPage(PageSize.A4).AddJpeg(jpeg.ToArray(), new PdfRectangle(0, 0, 595, 842));
            File.WriteAllBytes(Path.Combine(scans, "minutes.pdf"), pdf.Build());
        }

        // The scheduler wakes when indexing empties the queue, as the app has it.
        await using var scheduler = ActivatorUtilities.CreateInstance<ScannedPageScheduler>(host.Services);
        var filesLeft = new List<int>();
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // scheduler's Changed handler.
        var readAll = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        scheduler.Changed += (_, _) =>
        {
            filesLeft.Add(scheduler.FilesLeft);
            if (scheduler.FilesLeft == 0) readAll.TrySetResult();
        };
        var search = host.Get<ISearchService>();
        await host.AddFolderAsync(scans);
        await host.IndexAsync(scans);
        await readAll.Task.WaitAsync(TimeSpan.FromMinutes(3));

        // One Changed per file is expected: two pending, then one, then none, so the files are
        // read one at a time.
        Assert.Equal([2, 1, 0], filesLeft);
        Assert.Equal("note.png", Assert.Single(await search.SearchAsync("marmalade")).FileName);
        Assert.Equal("minutes.pdf", Assert.Single(await search.SearchAsync("pelican")).FileName);
        // After the scheduler finishes, no file may still be marked as waiting for a scan.
        Assert.Equal(0, await host.ScalarAsync("SELECT COUNT(*) FROM files WHERE scan_pending != 0"));
    }

    /// <summary>Black printed lines on a white page.</summary>
    private static SKBitmap Page(int width, int height, params string[] lines)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.Default, 44);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        for (var i = 0; i < lines.Length; i++)
            canvas.DrawText(lines[i], 80, 200 + i * 90, font, ink);
        return bitmap;
    }
}
