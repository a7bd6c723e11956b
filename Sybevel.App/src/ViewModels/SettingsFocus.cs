namespace Sybevel.App.ViewModels;

/// <summary>Where the settings page puts focus once it is on screen.</summary>
public enum SettingsFocus
{
    Heading,
    SkippedList,
}
