// Stands in for the WinRT Windows.Graphics.Imaging decoder (WIC): pictures are decoded by SkiaSharp
// (JPEG, PNG, BMP) and by LibTiff.NET (TIFF, one frame a page); EXIF / TIFF orientation is applied
// when the caller asks for it, and scaling follows the BitmapTransform as WIC's does.
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public static class BitmapEncoder
{
    public static Guid BmpEncoderId { get; } = new("69be8bb4-d66d-47c8-865a-ed1589433782");
}

public enum BitmapPixelFormat { Bgra8 = 87 }

public enum BitmapAlphaMode { Straight = 1 }

public enum ExifOrientationMode { RespectExifOrientation = 1 }

public enum ColorManagementMode { DoNotColorManage = 0 }

public enum BitmapInterpolationMode { Fant = 3 }

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }
}

public sealed class PixelDataProvider(byte[] pixels)
{
    public byte[] DetachPixelData() => pixels;
}

public sealed class BitmapDecoder
{
    private readonly byte[] _data;
    private readonly bool _tiff;

    private BitmapDecoder(byte[] data)
    {
        _data = data;
        // "II*\0" or "MM\0*".
        _tiff = data.Length >= 4 && (data[0] == 'I' && data[1] == 'I' && data[2] == 42 && data[3] == 0
                                  || data[0] == 'M' && data[1] == 'M' && data[2] == 0 && data[3] == 42);
        if (_tiff)
        {
            using var tif = OpenTiff();
            FrameCount = (uint)tif.NumberOfDirectories();
        }
        else
        {
            using var codec = OpenCodec();
            // Every picture that is not a TIFF counts as one frame here, so an animated GIF gives
            // a single frame, unlike WIC, which reports each of its frames.
            FrameCount = 1;
        }
    }

    public uint FrameCount { get; }

    /// <summary>Reads the picture from the stream's current position to its end.</summary>
    public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
        Operation<BitmapDecoder>.Run(() =>
        {
            using var copy = new MemoryStream();
            stream.Stream.CopyTo(copy);
            return new BitmapDecoder(copy.ToArray());
        });

    public IAsyncOperation<BitmapFrame> GetFrameAsync(uint frameIndex) =>
        Operation<BitmapFrame>.Run(() =>
        {
            if (frameIndex >= FrameCount) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            if (!_tiff)
            {
                using var codec = OpenCodec();
                return new BitmapFrame(this, frameIndex, codec.Info.Width, codec.Info.Height, codec.EncodedOrigin);
            }
            using var tif = OpenTiff(frameIndex);
            return new BitmapFrame(this, frameIndex,
                tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt(),
                (SKEncodedOrigin)(tif.GetField(TiffTag.ORIENTATION)?[0].ToInt() ?? 1));
        });

    /// <summary>The frame's pixels as they are stored, before any orientation.</summary>
    internal SKBitmap Decode(uint frameIndex, int width, int height)
    {
        if (!_tiff)
        {
            using var codec = OpenCodec();
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888,
                codec.Info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
            var bitmap = new SKBitmap(info);
            var result = codec.GetPixels(info, bitmap.GetPixels());
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                bitmap.Dispose();
                throw new InvalidDataException($"The picture could not be decoded ({result}).");
            }
            return bitmap;
        }

        using var tif = OpenTiff(frameIndex);
        // Read as stored: the orientation is applied by the caller's request, not by LibTiff.
        tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
        var raster = new int[width * height];
        if (!tif.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
            throw new InvalidDataException("The TIFF page could not be decoded.");
        // LibTiff packs each pixel as R, G, B, A bytes.
        var rgba = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        Marshal.Copy(raster, 0, rgba.GetPixels(), raster.Length);
        return rgba;
    }

    private SKCodec OpenCodec() =>
        SKCodec.Create(SKData.CreateCopy(_data)) ?? throw new InvalidDataException("Not a picture that can be decoded.");

    private Tiff OpenTiff(uint frameIndex = 0)
    {
        var tif = Tiff.ClientOpen("picture", "r", new MemoryStream(_data, writable: false), new TiffStream())
                  ?? throw new InvalidDataException("Not a TIFF that can be decoded.");
        if (frameIndex > 0 && !tif.SetDirectory((short)frameIndex))
        {
            tif.Dispose();
            throw new InvalidDataException($"The TIFF has no page {frameIndex + 1}.");
        }
        return tif;
    }
}

public sealed class BitmapFrame
{
    private readonly BitmapDecoder _decoder;
    private readonly uint _index;
    private readonly SKEncodedOrigin _origin;

    internal BitmapFrame(BitmapDecoder decoder, uint index, int width, int height, SKEncodedOrigin origin)
    {
        _decoder = decoder;
        _index = index;
        _origin = origin is >= SKEncodedOrigin.TopLeft and <= SKEncodedOrigin.LeftBottom ? origin : SKEncodedOrigin.TopLeft;
        PixelWidth = (uint)width;
        PixelHeight = (uint)height;
    }

    public uint PixelWidth { get; }
    public uint PixelHeight { get; }

    /// <summary>The width once the EXIF orientation is applied.</summary>
    public uint OrientedPixelWidth => Transposes(_origin) ? PixelHeight : PixelWidth;

    /// <summary>
    /// BGRA pixels, row by row: scaled to the transform's size first, then turned upright when
    /// asked, so a turned frame is delivered with its sides swapped.
    /// </summary>
    public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(
        BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform,
        ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) =>
        Operation<PixelDataProvider>.Run(() =>
        {
            // The pixelFormat, alphaMode and colorManagementMode arguments are ignored in this
            // stub, which always returns straight-alpha BGRA, unlike WinRT, which delivers the
            // pixel format and alpha mode asked for.
            var origin = exifOrientationMode == ExifOrientationMode.RespectExifOrientation ? _origin : SKEncodedOrigin.TopLeft;
            int w = (int)transform.ScaledWidth, h = (int)transform.ScaledHeight;
            int outW = Transposes(origin) ? h : w, outH = Transposes(origin) ? w : h;

            using var stored = _decoder.Decode(_index, (int)PixelWidth, (int)PixelHeight);
            using var image = SKImage.FromBitmap(stored);
            using var target = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(target))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.SetMatrix(Upright(origin, w, h));
                // The transform's InterpolationMode is ignored here and scaling is always linear
                // with mipmaps, unlike WIC, which scales with the mode asked for, such as Fant.
                canvas.DrawImage(image, new SKRect(0, 0, w, h), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }

            // Straight alpha, as asked.
            using var straight = new SKBitmap(new SKImageInfo(outW, outH, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            target.PeekPixels().ReadPixels(straight.PeekPixels());
            return new PixelDataProvider(straight.Bytes);
        });

    private static bool Transposes(SKEncodedOrigin origin) => origin >= SKEncodedOrigin.LeftTop;

    /// <summary>Maps a stored w × h frame onto its upright place.</summary>
    private static SKMatrix Upright(SKEncodedOrigin origin, float w, float h) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        _ => SKMatrix.Identity,
    };
}
