/*
 * Turns a byte count into a short size label for display; converting back is not supported.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Sybevel.App.Converters;

/// <summary>
/// Shows a byte count as KB, MB or GB.
/// </summary>
public sealed class ByteSizeConverter : IValueConverter
{
    private const long Kb = 1024;
    private const long Mb = 1024 * 1024;
    private const long Gb = 1024L * 1024 * 1024;

    public static readonly ByteSizeConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null) return string.Empty;
        // int and long values are used as they are; any other value goes through Convert.ToInt64
        // with the given culture.
        var bytes = value switch
        {
            long l => l,
            int i => i,
            _ => System.Convert.ToInt64(value, culture),
        };
        if (bytes < 0) return string.Empty;
        if (bytes < Kb) return bytes == 0 ? "0 KB" : "< 1 KB";
        // Integer division truncates, so 1,536 bytes reads "1 KB".
        if (bytes < Mb) return $"{bytes / Kb} KB";
        // Megabytes show up to one decimal place, so 1,572,864 bytes reads "1.5 MB".
        if (bytes < Gb) return string.Format(culture, "{0:0.#} MB", bytes / (double)Mb);
        return string.Format(culture, "{0:0.##} GB", bytes / (double)Gb);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
