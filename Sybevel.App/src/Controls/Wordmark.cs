using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Sybevel.App.Views;

namespace Sybevel.App.Controls;

/// <summary>
/// The window brand lockup: the companion's face (the canvas mark, static) before the
/// "Sybevel" text. Built in code so the text can hold an
/// <see cref="InlineUIContainer"/>; font and foreground are bound to the app's resources.
/// </summary>
public sealed class Wordmark : Decorator
{
	private const double UnitDip = 0.9;

	public Wordmark()
	{
		AutomationProperties.SetName(this, "Sybevel");

		// The face is larger than its canvas and offset up and left, so it overflows the canvas
		// rather than being clipped.
		var face = new CompanionFace
		{
			IsAnimated = false,
			Width = UnitDip * 24,
			Height = UnitDip * 24,
		};
		// Raw hides the face and the label, so assistive tech reports only the "Sybevel" name set on
		// the Wordmark.
		AutomationProperties.SetAccessibilityView(face, AccessibilityView.Raw);
		// The face is 21.6 DIP square on an 18 × 16.2 canvas. Offset by −1.8 and −2.7, it reaches
		// 19.8 wide and 18.9 tall.
		Canvas.SetLeft(face, -UnitDip * 2);
		Canvas.SetTop(face, -UnitDip * 3);

		var host = new Canvas
		{
			Width = UnitDip * 20,
			Height = UnitDip * 18,
			Margin = new Thickness(0, 0, 1.5, 0),
			RenderTransform = new TranslateTransform(0, 0.5),
			Children = { face },
		};

		var label = new TextBlock
		{
			FontSize = 22,
			LineHeight = 22,
			ClipToBounds = false,
			FontWeight = FontWeight.Bold,
			LetterSpacing = 0.2,
			Inlines = new InlineCollection { new InlineUIContainer(host), new Run("Sybevel") },
		};
		AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
		// Resource observables keep font and ink following resource changes after construction.
		label[!TextBlock.FontFamilyProperty] = label.GetResourceObservable("App.Font.Ui").ToBinding();
		label[!TextBlock.ForegroundProperty] = label.GetResourceObservable("App.Brush.Ink").ToBinding();
		Child = label;
	}
}
