using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Sybevel.App.Views;

namespace Sybevel.App.Services;

/// <summary>The splash that covers the window's first initialisation.</summary>
public static class StartupSplash
{
    /// <summary>
    /// Shows the splash in <paramref name="host"/> for at least its own length and for as long as
    /// <paramref name="work"/> runs, then takes it away. A background start skips it; reduced
    /// motion shows it still.
    /// </summary>
    public static async Task PlayAsync(Panel host, Task work)
    {
        if (Program.SkipSplash) return;

        // On the shell's own ground, so the window behind stays covered until the work is done.
        var splash = new SplashView();
        splash[!TemplatedControl.BackgroundProperty] = host.GetResourceObservable("App.Brush.Ground").ToBinding();
        host.Children.Add(splash);
        try
        {
            if (MotionService.ReduceMotion)
            {
                splash.ApplyFinalFrame();
                await Task.WhenAll(work, Task.Delay(SplashView.Duration));
            }
            else
            {
                await Task.WhenAll(work, splash.PlayAsync());
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Splash ended early");
        }
        finally
        {
            host.Children.Remove(splash);
        }
    }
}
