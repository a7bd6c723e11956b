namespace Sybevel.App;

/// <summary>
/// The page the main window shows. None is the value before the first navigation, so the first
/// NavigateTo always announces its screen.
/// </summary>
public enum Screen
{
    None,
    Onboarding,
    Search,
    Settings,
}
