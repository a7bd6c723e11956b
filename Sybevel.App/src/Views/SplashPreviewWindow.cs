using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Sybevel.App.Controls;

namespace Sybevel.App.Views;

/// <summary>
/// Harness for reviewing the splash and its brand pieces together.
/// </summary>
public sealed class SplashPreviewWindow : Window
{

	private readonly ContentControl _stage = new ContentControl
	{
		Height = 160,
		HorizontalContentAlignment = HorizontalAlignment.Stretch,
		VerticalContentAlignment = VerticalAlignment.Stretch
	};

	private readonly CompanionFace _face = new()
	{
		Width = 96,
		Height = 96,
		Floats = true,
		FollowsPointer = true
	};

	public SplashPreviewWindow()
	{
		Title = "Sybevel brand preview";
		Width = 760;
		Height = 560;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		// Wrapping the face in a button lets a click poke it.
		var faceButton = new Button { Content = _face, Padding = new Thickness(8) };
		faceButton.Click += (_, _) => _face.Poke();

		var moodRow = Row();
		foreach (var mood in Enum.GetValues<FaceMood>())
			moodRow.Children.Add(Action(mood.ToString(), () =>
			{
				// Force a change so the morph plays on every press.
				_face.Mood = FaceMood.Rest;
				_face.Mood = mood;
			}));
		moodRow.Children.Add(Action("Talk", () => _face.IsTalking = !_face.IsTalking));
		// Cycles the reaction level by integer value through 0, 1 and 2, then back to 0.
		moodRow.Children.Add(Action("Reactions", () =>
			_face.Reactions = (ReactionLevel)(((int)_face.Reactions + 1) % 3)));

		var types = Row();
		// Each extension is shown twice, at default size and 20 high, with the small one aligned
		// to the row's bottom edge.
		foreach (var extension in new[] { "pdf", ".docx", "xlsx", "pptx", "txt", "json" })
		{
			types.Children.Add(new FileTypeIcon { Extension = extension });
			types.Children.Add(new FileTypeIcon
			{
				Extension = extension,
				IconHeight = 20,
				VerticalAlignment = VerticalAlignment.Bottom
			});
		}

		var splashRow = Row();
		// Both splash actions build a fresh SplashView, so a replay starts from the hidden initial
		// frame and the previous view leaves the stage.
		splashRow.Children.Add(Action("Replay splash", PlaySplash));
		splashRow.Children.Add(Action("Final frame", () => ShowSplash().ApplyFinalFrame()));
		splashRow.Children.Add(Action("Toggle theme", ToggleTheme));

		Content = new StackPanel
		{
			Margin = new Thickness(20),
			Spacing = 16,
			Children = { splashRow, _stage, new Wordmark(), Row(faceButton, moodRow), types }
		};

		// Match the shell so a transparent capture of the splash reads over
		// the same ground it appears over in the app, whatever the theme.
		Background = null;
		this[!BackgroundProperty] = this.GetResourceObservable("App.Brush.Ground").ToBinding();

		var captureDir = ReadCaptureDirectory();
		if (captureDir is null)
		{
			PlaySplash();
			return;
		}
		ShowSplash().ApplyFinalFrame();
		// Background priority lets pending layout and render work run first, so Bounds has a size
		// when capture starts.
		Dispatcher.UIThread.Post(() => _ = CaptureAsync(captureDir),
			DispatcherPriority.Background);
	}

	private static StackPanel Row(params Control[] children)
	{
		var panel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			VerticalAlignment = VerticalAlignment.Center
		};
		foreach (var child in children) panel.Children.Add(child);
		return panel;
	}

	private static Button Action(string text, Action onClick)
	{
		var button = new Button { Content = text };
		button.Click += (_, _) => onClick();
		return button;
	}

	private SplashView ShowSplash()
	{
		var view = new SplashView();
		_stage.Content = view;
		return view;
	}

	/// <summary>
	/// The play task is discarded, so nothing waits on it.
	/// </summary>
	private void PlaySplash() => _ = ShowSplash().PlayAsync();

	private static void ToggleTheme()
	{
		if (Application.Current is not { } app) return;
		// ActualThemeVariant is the resolved theme, so the first press flips away from the one on
		// screen even while the request is Default.
		app.RequestedThemeVariant = app.ActualThemeVariant == ThemeVariant.Dark
			? ThemeVariant.Light
			: ThemeVariant.Dark;
	}

	/// <summary>
	/// Returns the capture directory when the process was launched with
	/// <c>--splash-frames &lt;directory&gt;</c>.
	/// </summary>
	private static string? ReadCaptureDirectory()
	{
		var args = Environment.GetCommandLineArgs();
		// Stops one short of the end so the flag needs a following value, and a trailing flag
		// gives null. The first match wins.
		for (var i = 0; i < args.Length - 1; i++)
			if (string.Equals(args[i], "--splash-frames", StringComparison.OrdinalIgnoreCase))
				return args[i + 1];
		return null;
	}

	/// <summary>
	/// Writes one frame per theme, rendering the whole window at 96 DPI so the
	/// PNG ignores the OS scale, then closes the window.
	/// </summary>
	private async Task CaptureAsync(string directory)
	{
		Directory.CreateDirectory(directory);
		foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
		{
			// Without an application the theme is left as it is, and both files show the same
			// theme.
			if (Application.Current is { } app) app.RequestedThemeVariant = variant;
			await Task.Delay(200); // Let the theme dictionaries apply.

			// At 96 DPI one pixel is one DIP, so the 760×560 window gives a 760×560 PNG.
			// Fractional sizes are truncated.
			using var bitmap = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height),
				new Vector(96, 96));
			bitmap.Render(this);
			// The variant keys name the files light.png and dark.png.
			bitmap.Save(Path.Combine(directory, $"{variant.Key.ToString().ToLowerInvariant()}.png"));
		}
		Close();
	}
}
