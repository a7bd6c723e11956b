/*
 * Gets a shell-drawn thumbnail of a file as a managed pixel buffer. TryRead binds the path to the
 * shell item's image factory and asks for a square bitmap of the requested size with the
 * thumbnail-only flag. It passes the returned bitmap handle to ReadPixels, which copies the rows
 * into a byte array through a memory device context. TryRead's finally block releases the native
 * bitmap and the COM object after ReadPixels has finished copying, so the returned pixels depend
 * on neither.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Platform;

namespace Sybevel.App.Services.Thumbnails;

/// <summary>
/// Asks the shell for the thumbnail its registered handler draws (IShellItemImageFactory), and
/// only that: a type with no handler gives nothing rather than its icon.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ShellThumbnailReader
{
    private const int SIIGBF_THUMBNAILONLY = 0x08;
    private const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// Must stay equal to the Guid attribute on IShellItemImageFactory below, since it is the
    /// interface ID the shell is asked for.
    /// </summary>
    private static readonly Guid ImageFactoryId = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    /// <summary>Null when the shell has no thumbnail; <paramref name="hr"/> says why.</summary>
    public static ThumbnailPixels? TryRead(string path, int sizePx, out int hr)
    {
        // Copied to a local because a readonly field cannot be passed by ref.
        var iid = ImageFactoryId;
        hr = SHCreateItemFromParsingName(path, 0, ref iid, out var factory);
        // A negative HRESULT is a failure, and hr goes back to the caller unchanged so it can tell
        // why.
        if (hr < 0 || factory is null) return null;

        nint bitmap = 0;
        try
        {
            // ReadPixels takes the width and height from the bitmap that comes back, not from
            // sizePx.
            hr = factory.GetImage(new Size { Width = sizePx, Height = sizePx }, SIIGBF_THUMBNAILONLY, out bitmap);
            return hr < 0 || bitmap == 0 ? null : ReadPixels(bitmap);
        }
        finally
        {
            // The caller owns the bitmap handle GetImage returns, and it is deleted here only
            // after ReadPixels has copied it.
            if (bitmap != 0) DeleteObject(bitmap);
            Marshal.ReleaseComObject(factory);
        }
    }

    /// <summary>
    /// The bitmap's rows as 32-bit top-down BGRA. A handler that drew no alpha at all gets an
    /// opaque image; one that did hands over premultiplied pixels.
    /// </summary>
    private static ThumbnailPixels? ReadPixels(nint bitmap)
    {
        // GetObject returns 0 on failure, and on success only the dimensions are used.
        if (GetObject(bitmap, Marshal.SizeOf<BitmapHeader>(), out var header) == 0) return null;
        // A bitmap's height can be negative for top-down rows, so its magnitude is taken.
        int width = header.Width, height = Math.Abs(header.Height);
        if (width <= 0 || height <= 0) return null;

        var info = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            Height = -height, // negative: top row first
            Planes = 1,
            BitCount = 32,
        };
        // Four bytes per pixel with no row padding, since 32-bit rows are always a multiple of
        // four bytes: 100×80 gives 32,000 bytes.
        var pixels = new byte[width * height * 4];
        // GetDIBits needs a device context, so one compatible with the screen is made and deleted
        // straight after the copy.
        var dc = CreateCompatibleDC(0);
        try
        {
            if (GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref info, DIB_RGB_COLORS) == 0) return null;
        }
        finally
        {
            DeleteDC(dc);
        }

        var hasAlpha = false;
        // Reads every fourth byte from index 3, and the loop ends at the first nonzero one.
        for (var i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
        if (!hasAlpha)
        {
            // An all-zero alpha channel would draw nothing, so it is set to 255: a 2×1 bitmap with
            // alphas 0,0 becomes 255,255 and is tagged Opaque.
            for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        }
        return new ThumbnailPixels(pixels, width, height, hasAlpha ? AlphaFormat.Premul : AlphaFormat.Opaque);
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT instead of throwing, so TryRead can return it through
        /// hr.
        /// </summary>
        [PreserveSig]
        int GetImage(Size size, int flags, out nint bitmap);
    }

    /// <summary>
    /// Field order and types mirror the native SIZE struct this marshals as.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Size
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Laid out as the GDI BITMAP struct that GetObject fills, with sequential fields in that
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapHeader
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        /// <summary>
        /// Compression stays zero, which GDI reads as uncompressed RGB, and the other trailing
        /// fields stay zero too.
        /// </summary>
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    /// <summary>
    /// ExactSpelling binds this exact export name, with no search for an A or W suffix.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);

    [DllImport("gdi32.dll", ExactSpelling = true, EntryPoint = "GetObjectW")]
    private static extern int GetObject(nint handle, int size, out BitmapHeader header);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, [Out] byte[] bits,
        ref BitmapInfoHeader info, uint usage);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint handle);
}
