/*
 * Shows a startup failure report and lets the user email it, restart or close the window. The send
 * handler first tries to copy the report to the clipboard, then tries to open a mail link built
 * from the short version and the report. The note it then shows depends on which of those two
 * steps succeeded. The restart button appears only when a restart action was passed in.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Sybevel.App.Services;

namespace Sybevel.App.Views;

public partial class StartupErrorWindow : Window
{
    private readonly string _report;
    private readonly Action? _restartAction;

    /// <summary>
    /// Passes an empty report and no restart action, so the restart button stays hidden.
    /// </summary>
    public StartupErrorWindow() : this(string.Empty, null) { }

    public StartupErrorWindow(string report, Action? restartAction)
    {
        InitializeComponent();
        // A null report becomes empty, so the clipboard and mail steps always get a string.
        _report = report ?? string.Empty;
        _restartAction = restartAction;
        RestartButton.IsVisible = _restartAction is not null;
    }

    private async void OnSendClick(object? sender, RoutedEventArgs e)
    {
        var copied = false;
        try
        {
            var clipboard = GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                var data = new Avalonia.Input.DataTransfer();
                data.Add(Avalonia.Input.DataTransferItem.CreateText(_report));
                await clipboard.SetDataAsync(data);
                copied = true;
            }
        }
        catch { /* clipboard unavailable */ }

        var sent = false;
        try
        {
            var version = CrashReporter.ShortVersion();
            var uri = CrashMail.UriFor(version, _report);
            // With UseShellExecute, the operating system opens the link in its default mail app;
            // if none is set up, the exception is swallowed and sent stays false.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            sent = true;
        }
        catch { /* no mail client */ }

        // A successful mail launch takes priority over the copy; if both fail, the note asks the
        // user to write in without the report.
        SentNote.Text = sent
            ? "Your email should now be open with the report. Press send there when you are ready."
            : copied
                ? "No email app is set up on this PC. The report is copied: paste it into an email to support@helpdesk.example."
                : "No email app is set up on this PC. Please write to support@helpdesk.example and say what you were doing.";
        SentNote.IsVisible = true;
    }

    private void OnRestartClick(object? sender, RoutedEventArgs e)
    {
        // Failures from the restart action are swallowed and the window stays open.
        try { _restartAction?.Invoke(); } catch { /* best effort */ }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        try { Close(); } catch { /* best effort */ }
    }
}
