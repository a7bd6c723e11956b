using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;
using Sybevel.Engine.Scanned;

namespace Sybevel.App.Services.Thumbnails;

public interface IPdfPageRenderer
{
    /// <summary>The first page, its long side <paramref name="sizePx"/>; null when it cannot be drawn.</summary>
    Task<IImage?> RenderFirstPageAsync(string path, int sizePx, CancellationToken ct);
}

/// <summary>
/// Draws a PDF's first page with the same page source the scanned-page reader uses, so a PDF
/// the shell has no thumbnail for still shows its page.
/// </summary>
public sealed class PdfPageRenderer : IPdfPageRenderer
{
    private readonly IReadOnlyList<IPageImageSource> _sources;
    private readonly ILogger<PdfPageRenderer> _logger;

    public PdfPageRenderer(IEnumerable<IPageImageSource> sources, ILogger<PdfPageRenderer> logger)
    {
        _sources = sources.ToList();
        _logger = logger;
    }

    public async Task<IImage?> RenderFirstPageAsync(string path, int sizePx, CancellationToken ct)
    {
        if (_sources.FirstOrDefault(s => s.CanRead(path)) is not { } source || sizePx <= 0) return null;
        try
        {
            var page = await source.RenderAsync(path, 1, ct).ConfigureAwait(false);
            return Scale(page, sizePx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not draw the first page of a PDF");
            return null;
        }
    }

    /// <summary>The page's BGR pixels made opaque BGRA, then scaled down to the size asked for.</summary>
    private static Bitmap Scale(PageImage page, int sizePx)
    {
        var bgra = new byte[page.Width * page.Height * 4];
        for (int src = 0, dst = 0; src < page.Bgr.Length; src += 3, dst += 4)
        {
            bgra[dst] = page.Bgr[src];
            bgra[dst + 1] = page.Bgr[src + 1];
            bgra[dst + 2] = page.Bgr[src + 2];
            bgra[dst + 3] = 255;
        }

        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            using var full = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque, pin.AddrOfPinnedObject(),
                new PixelSize(page.Width, page.Height), new Vector(96, 96), page.Width * 4);
            var factor = Math.Min(1.0, (double)sizePx / Math.Max(page.Width, page.Height));
            return full.CreateScaledBitmap(new PixelSize(
                Math.Max(1, (int)Math.Round(page.Width * factor)),
                Math.Max(1, (int)Math.Round(page.Height * factor))));
        }
        finally
        {
            pin.Free();
        }
    }
}
