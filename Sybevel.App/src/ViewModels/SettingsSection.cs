namespace Sybevel.App.ViewModels;

/// <summary>The groups of the settings page, one navigation row each.</summary>
public enum SettingsSection
{
    Update,
    License,
    Folders,
    General,
    Help,
}
