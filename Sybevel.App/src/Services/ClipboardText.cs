/*
 * Copies a string to the clipboard of the desktop app's main window as a single text item.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls.ApplicationLifetimes;

namespace Sybevel.App.Services;

/// <summary>Writes plain text to the system clipboard via the top-level window.</summary>
public static class ClipboardText
{
    public static async Task SetAsync(string text)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a classic desktop lifetime, a main window or a clipboard, this throws rather
        // than doing nothing.
        if (window?.Clipboard is not { } clipboard)
            throw new InvalidOperationException("No clipboard.");

        var dt = new DataTransfer();
        dt.Add(DataTransferItem.CreateText(text));

        await clipboard.SetDataAsync(dt).ConfigureAwait(true);
    }
}
