using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Sybevel.App.ViewModels;

/// <summary>
/// A question asked in place, above the action it guards: Open shows it, Keep puts it away, and
/// Confirm puts it away and then runs the action. The action settles its own errors.
/// </summary>
public sealed partial class InlineConfirm : ObservableObject
{
    private readonly Func<Task> _confirm;

    public InlineConfirm(string confirmLabel, Func<Task> confirm)
    {
        ConfirmLabel = confirmLabel;
        _confirm = confirm;
    }

    /// <summary>The confirm button's words, "Delete index".</summary>
    public string ConfirmLabel { get; }

    [ObservableProperty] private bool _isOpen;

    [ObservableProperty] private string _message = "";

    public void Open(string message)
    {
        Message = message;
        IsOpen = true;
    }

    [RelayCommand]
    public void Keep() => IsOpen = false;

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Closed first, so the question is gone while the action runs.
        IsOpen = false;
        await _confirm();
    }
}
