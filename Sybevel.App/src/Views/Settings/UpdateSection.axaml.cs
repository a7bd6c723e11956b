using Avalonia.Controls;

namespace Sybevel.App.Views.Settings;

/// <summary>The Updates part of Settings: the update status, buttons to install or check, and hints.
/// Data comes from UpdatesSettingsViewModel.</summary>
public partial class UpdateSection : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML, whose compiled bindings expect an UpdatesSettingsViewModel DataContext.
    /// </summary>
    public UpdateSection() { InitializeComponent(); }
}
