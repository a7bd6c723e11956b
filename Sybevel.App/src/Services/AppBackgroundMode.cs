using Avalonia;
using Avalonia.Threading;

namespace Sybevel.App.Services;

public interface IBackgroundMode
{
    /// <summary>Turns running in the background, and so the tray icon, on or off now.</summary>
    void Apply(bool enabled);
}

/// <summary>Hands the setting to the running app, which owns the tray, on its UI thread.</summary>
public sealed class AppBackgroundMode : IBackgroundMode
{
    public void Apply(bool enabled) =>
        Dispatcher.UIThread.Post(() => (Application.Current as App)?.ApplyRunInBackground(enabled));
}
