using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Sybevel.Tests.App.HeadlessApp))]

namespace Sybevel.Tests.App;

/// <summary>The app's own Application (styles and resources) on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Sybevel.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
