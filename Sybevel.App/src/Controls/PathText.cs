using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Sybevel.App.Controls;

/// <summary>
/// A single-line path label that, when clipped, drops leading segments rather than trailing ones.
/// This control only decides how to display whatever width it is given.
/// </summary>
public sealed class PathText : TextBlock
{
	private const string Ellipsis = "…";

	private double _width = double.PositiveInfinity;

	public PathText() { }

	protected override Type StyleKeyOverride => typeof(TextBlock);

	protected override Size MeasureOverride(Size availableSize)
	{
		_width = availableSize.Width - Padding.Left - Padding.Right;
		return base.MeasureOverride(availableSize);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		// Arrange rewrites the width, so a layout built afterwards fits the final size rather than
		// the measured one.
		_width = finalSize.Width - Padding.Left - Padding.Right;
		return base.ArrangeOverride(finalSize);
	}

	protected override TextLayout CreateTextLayout(string? text)
	{
		var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
		return base.CreateTextLayout(text is null
			? null
			: Fit(text, _width, s =>
			{
				using var layout = new TextLayout(s, typeface, FontSize, null);
				return layout.WidthIncludingTrailingWhitespace;
			}));
	}

	/// <summary>
	/// The longest form of <paramref name="path"/> that fits in <paramref name="width"/>: the whole
	/// path, else leading segments dropped backslash by backslash until one is short enough. The
	/// final backslash never falls.
	/// </summary>
	internal static string Fit(string path, double width, Func<string, double> measure)
	{
		// An infinite width means no constraint, so the path is returned without measuring.
		if (double.IsInfinity(width) || measure(path) <= width) return path;

		var first = path.IndexOf('\\', StringComparison.Ordinal);
		var last = path.LastIndexOf('\\');
		// Only backslashes before the last one are tried here. For "C:\a\b\c.txt", the loop tries
		// "…\a\b\c.txt" and then "…\b\c.txt"; the last segment is left to the fallback.
		for (var at = first; at >= 0 && at < last; at = path.IndexOf('\\', at + 1))
		{
			var fitted = Ellipsis + path[at..];
			if (measure(fitted) <= width) return fitted;
		}

		// The last segment is returned even if it still overflows. A path with no backslash comes
		// back whole and unchanged.
		return last >= 0 ? Ellipsis + path[last..] : path;
	}
}
