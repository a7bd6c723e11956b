using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views.Settings;

/// <summary>
/// Help: updates, the send-feedback form, support contact details,
/// index repair tools and the developer-only welcome replay.
/// </summary>
public partial class HelpSection : UserControl
{
    public HelpSection()
    {
        InitializeComponent();
        // Tunnel routing sees the key before the multi-line TextBox would insert a newline.
        FeedbackText?.AddHandler(InputElement.KeyDownEvent, OnFeedbackKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnFeedbackKeyDown(object? sender, KeyEventArgs e)
    {
        if (!FeedbackViewModel.IsSendGesture(e.Key, e.KeyModifiers))
        {
            return;
        }

        if (sender is Control { DataContext: FeedbackViewModel vm } && vm.SendCommand.CanExecute(null))
        {
            vm.SendCommand.Execute(null);
        }

        // Handled even when Send can't run, so the gesture never reaches the text.
        e.Handled = true;
    }
}
