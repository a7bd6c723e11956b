using CommunityToolkit.Mvvm.ComponentModel;
using Sybevel.App.Services;

namespace Sybevel.App.ViewModels;

// One row of the settings navigation.
public sealed partial class SettingsNavItem : ObservableObject
{
    public SettingsNavItem(SettingsSection section, string title)
    {
        Section = section;
        // Fields are set directly because nothing can be listening yet, so no change is raised.
        _title = title;
        _isVisible = true;
    }

    public SettingsSection Section { get; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _description = "";

    // The value the row is for, "2 folders" or "Quick search on". Empty when
    // there is nothing to show.
    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private bool _hasDot;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private bool _isCurrent;

    // Read by the row template so a screen reader speaks the title and the
    // value together, without reading every line underneath.
    public string AccessibleName => Status.Length > 0 ? $"{Title}, {Status}" : Title;

    /// <summary>
    /// AccessibleName is computed, so it only refreshes because these two hooks raise it. Any new
    /// input to it needs a hook like these.
    /// </summary>
    partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(AccessibleName));

    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(AccessibleName));
}

// The Help group, About and Advanced behind one page with a drawer of its
// own, so a third kind of settings stays outside the Folders / General /
// Updates & license choice.
public sealed class HelpSettingsViewModel
{
    /// <summary>
    /// These are the same instances the settings page holds, so a change made under Help shows in
    /// the other groups too.
    /// </summary>
    public HelpSettingsViewModel(
        AboutSettingsViewModel about,
        AdvancedSettingsViewModel advanced,
        ActivationViewModel license,
        FeedbackViewModel feedback)
    {
        About = about;
        Feedback = feedback;
        Advanced = advanced;
        License = license;
    }

    public AboutSettingsViewModel About { get; }

    public FeedbackViewModel Feedback { get; }

    public AdvancedSettingsViewModel Advanced { get; }

    public ActivationViewModel License { get; }
}
