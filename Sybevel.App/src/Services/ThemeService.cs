using Avalonia;
using Avalonia.Styling;

namespace Sybevel.App.Services;

public enum ThemeMode
{
    System,
    Light,
    Dark,
}

/// <summary>
/// Light, dark, or whatever the operating system shows. The choice is kept in the settings table
/// and applied to the whole application.
/// </summary>
public sealed class ThemeService
{
    private readonly AppStateService _state;
    private bool _listening;

    public ThemeService(AppStateService state) => _state = state;

    public ThemeMode Mode { get; private set; } = ThemeMode.System;

    /// <summary>What is on screen now, which in System mode is the operating system's choice.</summary>
    public bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>Raised on the UI thread whenever the variant on screen changes, the OS flipping it included.</summary>
    public event EventHandler<ThemeVariant>? ThemeChanged;

    /// <summary>
    /// Reads the stored choice and applies it. The app waits on this from the UI thread before
    /// any window exists, so the read runs on the pool and the theme is applied on the caller's
    /// thread.
    /// </summary>
    public Task InitializeAsync()
    {
        var stored = Task.Run(() => _state.GetThemeAsync()).GetAwaiter().GetResult();
        Mode = Enum.TryParse<ThemeMode>(stored, ignoreCase: true, out var mode) ? mode : ThemeMode.System;
        Apply();
        return Task.CompletedTask;
    }

    /// <summary>Applies the mode at once, then saves it.</summary>
    public async Task SetModeAsync(ThemeMode mode)
    {
        Mode = mode;
        Apply();
        await _state.SetThemeAsync(mode.ToString()).ConfigureAwait(false);
    }

    /// <summary>The header button: the opposite of what is on screen, kept as an explicit choice.</summary>
    public Task ToggleAsync() => SetModeAsync(IsDark ? ThemeMode.Light : ThemeMode.Dark);

    private void Apply()
    {
        if (Application.Current is not { } app) return;
        if (!_listening)
        {
            _listening = true;
            app.ActualThemeVariantChanged += (_, _) => ThemeChanged?.Invoke(this, app.ActualThemeVariant);
        }

        app.RequestedThemeVariant = Mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
