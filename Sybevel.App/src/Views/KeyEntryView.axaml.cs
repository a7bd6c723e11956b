using Avalonia;
using Avalonia.Controls;

namespace Sybevel.App.Views;

/// <summary>
/// The license key box with its "Activate" button, the activation hint, the
/// status message and the links for getting a trial key or buying Sybevel.
/// </summary>
public partial class KeyEntryView : UserControl
{
    public KeyEntryView()
    {
        // The loaded XAML binds against a KeyEntryViewModel DataContext.
        InitializeComponent();
    }

    /// <summary>
    /// Whether the "Want a trial? Get a key" and "Buy Sybevel" links under the
    /// key box are shown. Defaults to true.
    /// </summary>
    public static readonly StyledProperty<bool> ShowLinksProperty =
        AvaloniaProperty.Register<KeyEntryView, bool>(nameof(ShowLinks), true);

    /// <summary>
    /// The link row's $parent binding in the XAML reads this; false hides both links, whatever
    /// ShowTrialLink and ShowBuyLink say.
    /// </summary>
    public bool ShowLinks
    {
        get => GetValue(ShowLinksProperty);
        set => SetValue(ShowLinksProperty, value);
    }
}
