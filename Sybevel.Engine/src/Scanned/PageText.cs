namespace Sybevel.Engine.Scanned;

/// <summary>
/// Running text of one scanned page plus the number of lines the OCR engine
/// identified on it.
/// </summary>
public sealed record PageText(string Text, int LineCount)
{
    public static readonly PageText Empty = new("", 0);
}

/// <summary>One rendered page as BGR888: three bytes per pixel, row by row.
/// The buffer length must match the page size exactly.</summary>
public sealed class PageImage
{
    public PageImage(int width, int height, byte[] bgr)
    {
        ArgumentNullException.ThrowIfNull(bgr);
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "A page needs at least one pixel.");
        }

        // Multiplying as long stops a huge page from overflowing int: 40000 x 40000 x 3 is 4.8
        // billion, which would wrap and might match a wrong length.
        if (bgr.Length != (long)width * height * 3)
        {
            throw new ArgumentException($"Expected {width}x{height}x3 bytes, got {bgr.Length}.", nameof(bgr));
        }

        Width = width;
        Height = height;
        // The caller's array is kept, not copied.
        Bgr = bgr;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgr { get; }
}
