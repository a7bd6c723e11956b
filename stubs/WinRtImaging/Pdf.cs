// Stands in for the WinRT Windows.Data.Pdf renderer: pages are rendered by PDFium through Docnet.Core
// and written to the stream as a BMP on white paper, as the WinRT renderer does.
using Docnet.Core;
using Docnet.Core.Models;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    /// <summary>PDFium is not thread-safe: every call into it, disposal included, holds this lock.</summary>
    internal static readonly object Pdfium = new();

    private readonly byte[] _data;

    private PdfDocument(byte[] data)
    {
        _data = data;
        lock (Pdfium)
        {
            using var reader = DocLib.Instance.GetDocReader(data, new PageDimensions(1.0));
            PageCount = (uint)reader.GetPageCount();
        }
    }

    public uint PageCount { get; }

    /// <summary>Reads the PDF from the stream's current position to its end.</summary>
    public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream) =>
        Operation<PdfDocument>.Run(() =>
        {
            using var copy = new MemoryStream();
            inputStream.Stream.CopyTo(copy);
            return new PdfDocument(copy.ToArray());
        });

    /// <summary>The page at a zero-based index.</summary>
    public PdfPage GetPage(uint pageIndex)
    {
        if (pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        return new PdfPage(_data, (int)pageIndex);
    }
}

public sealed class PdfPage : IDisposable
{
    /// <summary>Device-independent pixels (1/96 inch) per PDF point (1/72 inch).</summary>
    private const double DipsPerPoint = 96.0 / 72.0;

    private readonly byte[] _data;
    private readonly int _index;

    internal PdfPage(byte[] data, int index)
    {
        _data = data;
        _index = index;
        lock (PdfDocument.Pdfium)
        {
            using var reader = DocLib.Instance.GetDocReader(data, new PageDimensions(DipsPerPoint));
            using var page = reader.GetPageReader(index);
            Size = new Size(page.GetPageWidth(), page.GetPageHeight());
        }
    }

    /// <summary>The page size in device-independent pixels.</summary>
    public Size Size { get; }

    public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) =>
        new AsyncAction(Task.Run(() =>
        {
            // PDFium scales by points; the destination width decides the scale, so the height follows the page.
            var scale = options.DestinationWidth / Size.Width * DipsPerPoint;
            byte[] bgra;
            int width, height;
            lock (PdfDocument.Pdfium)
            {
                using var reader = DocLib.Instance.GetDocReader(_data, new PageDimensions(scale));
                using var page = reader.GetPageReader(_index);
                (bgra, width, height) = (page.GetImage(RenderFlags.RenderAnnotations), page.GetPageWidth(), page.GetPageHeight());
            }
            WriteBmpOnWhite(outputStream.Stream, bgra, width, height);
        }));

    /// <summary>A top-down 24-bit BMP of BGRA pixels laid over white.</summary>
    private static void WriteBmpOnWhite(Stream stream, byte[] bgra, int width, int height)
    {
        var stride = (width * 3 + 3) & ~3;
        using var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        w.Write((byte)'B'); w.Write((byte)'M');
        w.Write(54 + stride * height); w.Write(0); w.Write(54);
        w.Write(40); w.Write(width); w.Write(-height); w.Write((short)1); w.Write((short)24);
        w.Write(0); w.Write(stride * height); w.Write(3780); w.Write(3780); w.Write(0); w.Write(0);

        var row = new byte[stride];
        for (int y = 0, src = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++, src += 4)
            {
                var alpha = bgra[src + 3];
                for (var i = 0; i < 3; i++)
                    row[x * 3 + i] = (byte)((bgra[src + i] * alpha + 255 * (255 - alpha) + 127) / 255);
            }
            w.Write(row);
        }
    }

    public void Dispose() { }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
    /// <summary>Only BMP is written here.</summary>
    public Guid BitmapEncoderId { get; set; }
}
