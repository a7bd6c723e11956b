using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Sybevel.App.Controls;

/// <summary>
/// A small drawn page for a file type: a sheet with a folded corner and a coloured tag with the
/// extension, <see cref="IconHeight"/> high. <see cref="Extension"/> takes "pdf" or ".pdf".
/// </summary>
public sealed class FileTypeIcon : Control
{
    public static readonly StyledProperty<string?> ExtensionProperty =
        AvaloniaProperty.Register<FileTypeIcon, string?>(nameof(Extension));

    public static readonly StyledProperty<double> IconHeightProperty =
        AvaloniaProperty.Register<FileTypeIcon, double>(nameof(IconHeight), 32);

    private static readonly StyledProperty<IBrush?> PageProperty =
        AvaloniaProperty.Register<FileTypeIcon, IBrush?>("Page");
    private static readonly StyledProperty<IBrush?> EdgeProperty =
        AvaloniaProperty.Register<FileTypeIcon, IBrush?>("Edge");

    static FileTypeIcon()
    {
        AffectsRender<FileTypeIcon>(ExtensionProperty, PageProperty, EdgeProperty);
        AffectsMeasure<FileTypeIcon>(IconHeightProperty);
    }

    public FileTypeIcon()
    {
        this[!PageProperty] = this.GetResourceObservable("App.Brush.Surface").ToBinding();
        this[!EdgeProperty] = this.GetResourceObservable("App.Brush.Rule2").ToBinding();
    }

    public string? Extension { get => GetValue(ExtensionProperty); set => SetValue(ExtensionProperty, value); }
    public double IconHeight { get => GetValue(IconHeightProperty); set => SetValue(IconHeightProperty, value); }

    private static string Label(string? extension) =>
        (extension ?? "").TrimStart('.').ToUpperInvariant();

    private static Color Tint(string label) => label switch
    {
        "PDF" => Color.FromRgb(0xD9, 0x48, 0x3B),
        "DOC" or "DOCX" or "RTF" or "ODT" => Color.FromRgb(0x2F, 0x6B, 0xD8),
        "XLS" or "XLSX" or "CSV" or "ODS" => Color.FromRgb(0x1E, 0x8E, 0x4E),
        "PPT" or "PPTX" or "ODP" => Color.FromRgb(0xD9, 0x72, 0x2B),
        "PNG" or "JPG" or "JPEG" or "GIF" or "BMP" or "TIF" or "TIFF" or "WEBP" => Color.FromRgb(0x8A, 0x5C, 0xD6),
        _ => Color.FromRgb(0x7A, 0x80, 0x8C),
    };

    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Round(IconHeight * 0.8), IconHeight);

    public override void Render(DrawingContext context)
    {
        var h = IconHeight;
        var w = Math.Round(h * 0.8);
        var fold = w * 0.3;
        var page = new StreamGeometry();
        using (var ctx = page.Open())
        {
            ctx.BeginFigure(new Point(0.5, 0.5), true);
            ctx.LineTo(new Point(w - fold, 0.5));
            ctx.LineTo(new Point(w - 0.5, fold));
            ctx.LineTo(new Point(w - 0.5, h - 0.5));
            ctx.LineTo(new Point(0.5, h - 0.5));
            ctx.EndFigure(true);
        }
        var edge = new Pen(GetValue(EdgeProperty) ?? Brushes.Gray, 1);
        context.DrawGeometry(GetValue(PageProperty) ?? Brushes.White, edge, page);
        context.DrawLine(edge, new Point(w - fold, 0.5), new Point(w - fold, fold));
        context.DrawLine(edge, new Point(w - fold, fold), new Point(w - 0.5, fold));

        var label = Label(Extension);
        if (label.Length == 0) return;
        var text = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold),
            Math.Max(5, h * 0.22), Brushes.White);
        var tagHeight = text.Height + h * 0.04;
        var tagWidth = Math.Min(text.Width + h * 0.16, w + h * 0.1);
        var tag = new Rect(Math.Max(0, (w - tagWidth) / 2 - h * 0.08), h * 0.56, tagWidth, tagHeight);
        context.DrawRectangle(new SolidColorBrush(Tint(label)), null, tag, 2, 2);
        context.DrawText(text, new Point(tag.X + (tag.Width - text.Width) / 2, tag.Y + (tagHeight - text.Height) / 2));
    }
}
