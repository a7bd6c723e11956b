using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Sybevel.App.ViewModels;

public sealed partial class OnboardingFolderOption : ObservableObject
{
    public OnboardingFolderOption(string name, string path, bool isChecked, bool isCloud, bool isRecommended)
    {
        Name = name;
        Path = path;
        IsChecked = isChecked;
        IsCloud = isCloud;
        IsRecommended = isRecommended;
    }

    public string Name { get; }
    public string Path { get; }
    public bool IsCloud { get; }
    public bool IsRecommended { get; }

    /// <summary>
    /// Only the checked state can change after construction, so only it raises change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}

/// <summary>
/// One step in the onboarding stepper (zero-based index, name, and whether it is the
/// step currently shown or already done).
/// </summary>
public sealed record OnboardingStepItem(int Index, string Name, bool IsCurrent, bool IsDone)
{
    /// <summary>
    /// Index is zero-based, so it shows one higher: Index 0 gives "1". Invariant culture keeps the
    /// digits the same under any locale.
    /// </summary>
    public string Number => (Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Done wins over current if both are set; any other step is read by its name alone.
    /// </summary>
    public string AccessibleName =>
        IsDone ? $"{Name}, done. Go back to this step"
        : IsCurrent ? $"{Name}, current step"
        : Name;
}
