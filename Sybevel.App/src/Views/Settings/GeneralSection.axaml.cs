using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views.Settings;

public partial class GeneralSection : UserControl
{
    public GeneralSection()
    {
        // Markup must load first; RecordButton does not exist before this.
        AvaloniaXamlLoader.Load(this);

        // Moving focus away from the record button cancels an in-progress
        // shortcut capture.
        var recordButton = this.FindControl<Button>("RecordButton");
        // DataContext is read on each focus loss, so a later swap still applies.
        if (recordButton is not null)
            recordButton.LostFocus += (_, _) =>
                (DataContext as GeneralSettingsViewModel)?.CancelRecording();
    }
}
