using System.IO;
using Sybevel.Engine.Scanned;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Sybevel.App.Services.Scanned;

/// <summary>
/// Renders pages of a PDF with the WinRT <see cref="Windows.Data.Pdf.PdfDocument"/>, so Sybevel
/// reads a machine-made PDF with no new dependency.
/// </summary>
/// <remarks>
/// Each page is rendered to a BMP in memory and decoded by WIC into the same pixel layout as a
/// picture file.
/// </remarks>
public sealed class PdfPageImageSource : IPageImageSource
{
    /// <summary>The resolution a page is rendered at for a model to read.</summary>
    private const double Dpi = 300.0;

    /// <summary>
    /// The longest side a page is rendered to, whatever its physical size — A3 at 300 DPI is 4961 px
    /// on its long side. 3508 is A4 at 300 DPI.
    /// </summary>
    private const int MaxSide = 3508;

    public bool CanRead(string path) =>
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    public async Task<int> CountPagesAsync(string path, CancellationToken ct = default)
    {
        await using var file = Open(path);
        using var stream = file.AsRandomAccessStream();
        var document = await PdfDocument.LoadFromStreamAsync(stream).AsTask(ct).ConfigureAwait(false);
        return (int)document.PageCount;
    }

    public async Task<PageImage> RenderAsync(string path, int pageNumber, CancellationToken ct = default)
    {
        await using var file = Open(path);
        using var stream = file.AsRandomAccessStream();
        var document = await PdfDocument.LoadFromStreamAsync(stream).AsTask(ct).ConfigureAwait(false);
        // Page numbers are 1-based here; the check runs before the page is opened.
        if (pageNumber < 1 || pageNumber > document.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageNumber), $"The PDF has {document.PageCount} page(s).");

        // GetPage is zero-based.
        using var page = document.GetPage((uint)(pageNumber - 1));

        // The page size is in device-independent pixels of 1/96 inch, so 300 DPI is a factor of 300/96, capped by MaxSide.
        var scale = Math.Min(Dpi / 96.0, MaxSide / Math.Max(page.Size.Width, page.Size.Height));
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale)),
            BitmapEncoderId = BitmapEncoder.BmpEncoderId,
        };

        using var output = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(output, options).AsTask(ct).ConfigureAwait(false);
        // Rendering leaves the stream at its end, and the decoder reads from the current position.
        output.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(output).AsTask(ct).ConfigureAwait(false);
        // The rendered BMP has a single frame. MaxSide is passed again so the decode never exceeds
        // the render cap.
        return await WicPixels.DecodeAsync(decoder, 0, MaxSide, ct).ConfigureAwait(false);
    }

    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, useAsync: true);
}

/// <summary>
/// A picture file — TIF, JPEG, PNG — decoded by WIC, the same engine that decoded the PDF. Every
/// frame of a multi-page TIF is a page, which is how a document scanner delivers one; a JPEG or PNG
/// is one page.
/// </summary>
/// <remarks>
/// WIC is the right engine and not a borrowed one: the picture <em>is</em> its format, so the
/// Windows decoder for that format is the one that reads it correctly everywhere. Thus do not
/// reimplement TIFF or JPEG decoders in Sybevel; the platform shipped them and tests them.
/// </remarks>
public sealed class PictureFileSource : IPageImageSource
{
    /// <summary>
    /// The longest side, whatever the picture's size. A model resizes before reading either way, so
    /// decoding at full size buys nothing a reader could use. Decoding scales natively, so the
    /// full-resolution buffer is never built.
    /// </summary>
    private const int MaxSide = 4032;

    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".tif", ".tiff"
    };

    public bool CanRead(string path) => Extensions.Contains(Path.GetExtension(path));

    public async Task<int> CountPagesAsync(string path, CancellationToken ct = default)
    {
        await using var file = Open(path);
        using var stream = file.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct).ConfigureAwait(false);
        // JPEG and PNG report one frame; a multi-page TIF reports one per page.
        return (int)decoder.FrameCount;
    }

    public async Task<PageImage> RenderAsync(string path, int pageNumber, CancellationToken ct = default)
    {
        await using var file = Open(path);
        using var stream = file.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct).ConfigureAwait(false);
        if (pageNumber < 1 || pageNumber > decoder.FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageNumber),
                $"The picture has {decoder.FrameCount} page(s).");
        }
        return await WicPixels.DecodeAsync(decoder, (uint)(pageNumber - 1), MaxSide, ct).ConfigureAwait(false);
    }

    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, useAsync: true);
}

/// <summary>Reads a decoded WIC frame out as tight BGR pixels.</summary>
internal static class WicPixels
{
    public static async Task<PageImage> DecodeAsync(BitmapDecoder decoder, uint frameIndex, int maxSide, CancellationToken ct)
    {
        // GetPixelDataAsync honours JPEG/TIFF orientation tags only when asked to, so the page
        // is upright for the reader — a portrait scan delivered rotated is an easy way to fail cold.
        var frame = await decoder.GetFrameAsync(frameIndex).AsTask(ct).ConfigureAwait(false);
        var nativeW = frame.PixelWidth;
        var nativeH = frame.PixelHeight;
        if (nativeW == 0 || nativeH == 0) throw new InvalidOperationException("The picture has no pixels.");

        // Downscaling in WIC is cheap and exact; reading a large photograph at full size is not.
        var factor = Math.Min(1.0, (double)maxSide / Math.Max(nativeW, nativeH));
        var transform = new BitmapTransform
        {
            ScaledWidth = Math.Max(1, (uint)Math.Round(nativeW * factor)),
            ScaledHeight = Math.Max(1, (uint)Math.Round(nativeH * factor)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };

        var provider = await frame.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, // BGRA8, so the whole chain shares one pixel order.
            BitmapAlphaMode.Straight,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage).AsTask(ct).ConfigureAwait(false);
        var bgra = provider.DetachPixelData();

        // Respecting EXIF orientation rotates the delivered pixels, so the size of those pixels is
        // the transposed scaled size — taking them as written paints a portrait 90 degrees sideways,
        // which misreads cleanly and is the classic cold failure.
        var oriented = frame.OrientedPixelWidth != frame.PixelWidth;
        // An EXIF-rotated 4000 × 3000 frame at factor 1 scales to 4000 × 3000 but is delivered as
        // 3000 × 4000.
        var outputW = (int)(oriented ? transform.ScaledHeight : transform.ScaledWidth);
        var outputH = (int)(oriented ? transform.ScaledWidth : transform.ScaledHeight);

        // This check also guarantees ToBgrOnWhite gets whole 4-byte pixels.
        if (bgra.Length != outputW * outputH * 4)
            throw new InvalidOperationException($"Unexpected pixel data: {bgra.Length} bytes for {outputW}x{outputH}.");

        return new PageImage(outputW, outputH, ToBgrOnWhite(bgra));
    }

    /// <summary>
    /// Straight-alpha BGRA composited over white, then reordered to BGR, so a transparent region
    /// reads as blank paper rather than black.
    /// </summary>
    internal static byte[] ToBgrOnWhite(byte[] bgra)
    {
        var bgr = new byte[(bgra.Length / 4) * 3];
        for (int src = 0, dst = 0; src < bgra.Length; src += 4)
        {
            // Alpha 0 gives 255, which is white. Alpha 255 gives the colour unchanged: (255·255 +
            // 127) / 255 = 255, so the result always fits a byte. A black pixel at alpha 128
            // becomes 127.
            var alpha = bgra[src + 3];
            // (c * a + 255 * (255 - a)) / 255, rounded to nearest.
            for (var i = 0; i < 3; i++)
                bgr[dst + i] = (byte)((bgra[src + i] * alpha + 255 * (255 - alpha) + 127) / 255);
            dst += 3;
        }

        return bgr;
    }
}
