using Avalonia.Controls;

namespace Sybevel.App.Controls;

/// <summary>
/// A document, a sheet or a slide, drawn on paper. A document's page is ruled for
/// prose, and a dark mark on it is the phrase a card is about.
/// </summary>
public partial class PaperPage : UserControl
{
    /// <summary>
    /// The fixed height a slot gives its thumbnail.
    /// </summary>
    public const double SlotHeight = 100;

    // The widths are fractions of the column, so a line can never exceed it.
    private static readonly double[] LineWidths = [0.92, 0.86, 0.95, 0.70, 0.88, 0.64];
    private const int DocLineCount = 12;
    /// <summary>
    /// The page's inner width: 150, less 12+12 padding and a 1-pixel edge on each side, gives 124.
    /// </summary>
    private const double DocColumn = 124;
    private const double SlideColumn = 132;

    public PaperPage()
    {
        InitializeComponent();
        // DocLines and SlideLines exist only after InitializeComponent, so they are filled here.
        AddLines(DocLines, DocLineCount, DocColumn);
        AddLines(SlideLines, 3, SlideColumn);
    }

    private static void AddLines(StackPanel panel, int count, double column)
    {
        // The widths repeat every six lines, so the seventh line is 0.92 again.
        for (int i = 0; i < count; i++)
        {
            panel.Children.Add(new Border
            {
                Classes = { "line" },
                Width = column * LineWidths[i % LineWidths.Length],
            });
        }
    }
}
