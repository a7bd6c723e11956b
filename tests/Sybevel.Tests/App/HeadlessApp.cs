using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Sybevel.Tests.App.HeadlessApp))]
// Each test sets up an application of its own: ending a desktop lifetime shuts its dispatcher down.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerTest)]

namespace Sybevel.Tests.App;

/// <summary>The app as Program builds it, on Avalonia's headless platform, drawn by Skia as on a desktop.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        Sybevel.App.Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
