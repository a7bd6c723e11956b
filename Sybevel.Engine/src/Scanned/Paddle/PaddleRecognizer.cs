using System.Runtime.InteropServices;
using RapidOcrNet;
using SkiaSharp;

namespace Sybevel.Engine.Scanned.Paddle;

/// <summary>
/// PaddleOCR-style reading of a page: text lines are found by the detector, turned upright by the
/// orientation classifier and read by the recognizer; the page's text is its lines, top to bottom.
/// </summary>
internal sealed class PaddleRecognizer : ITextRecognizer
{
    private readonly RapidOcr _ocr = new();

    public PaddleRecognizer(RapidOcrModelSet models)
    {
        try
        {
            _ocr.InitModels(models);
        }
        catch
        {
            _ocr.Dispose();
            throw;
        }
    }

    public PageText Read(PageImage page, int minLines = 0)
    {
        ArgumentNullException.ThrowIfNull(page);
        using var bitmap = ToBitmap(page);
        var lines = _ocr.Detect(bitmap, RapidOcrOptions.Default, CancellationToken.None).TextBlocks
            .Select(b => b.Text.Trim())
            .Where(t => t.Length > 0)
            .ToList();

        // A page with fewer lines than asked for does not count as written on.
        if (lines.Count == 0 || lines.Count < minLines) return PageText.Empty;
        return new PageText(string.Join('\n', lines), lines.Count);
    }

    /// <summary>The BGR page as an opaque BGRA bitmap, row by row.</summary>
    private static SKBitmap ToBitmap(PageImage page)
    {
        var bitmap = new SKBitmap(new SKImageInfo(page.Width, page.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var row = new byte[page.Width * 4];
        var pixels = bitmap.GetPixels();
        for (var y = 0; y < page.Height; y++)
        {
            for (int x = 0, src = y * page.Width * 3; x < page.Width; x++, src += 3)
            {
                row[x * 4] = page.Bgr[src];
                row[x * 4 + 1] = page.Bgr[src + 1];
                row[x * 4 + 2] = page.Bgr[src + 2];
                row[x * 4 + 3] = 255;
            }
            Marshal.Copy(row, 0, pixels + y * bitmap.RowBytes, row.Length);
        }
        return bitmap;
    }

    public void Dispose() => _ocr.Dispose();
}
