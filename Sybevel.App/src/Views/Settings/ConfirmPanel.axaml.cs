using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views.Settings;

/// <summary>
/// Inline confirmation shelf rendered directly above its triggering action. Its
/// focus intent differs from a modal: it focuses Keep while open and restores
/// the opening control when dismissed.
/// </summary>
public partial class ConfirmPanel : UserControl
{
    private InlineConfirm? _confirm;
    private IInputElement? _opener;

    public ConfirmPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Watch(DataContext as InlineConfirm);
        // Unsubscribing on detach stops the view model from holding this panel through its
        // handlers; reattaching subscribes again.
        DetachedFromVisualTree += (_, _) => Watch(null);
        AttachedToVisualTree += (_, _) =>
        {
            Watch(DataContext as InlineConfirm);
            // A panel re-added to the tree while already open puts focus back on Keep.
            if (_confirm is { IsOpen: true })
            {
                FocusKeep();
            }
        };
    }

    private void Watch(InlineConfirm? confirm)
    {
        // Same instance: skip, so handlers are never attached twice.
        if (ReferenceEquals(confirm, _confirm))
        {
            return;
        }

        if (_confirm is not null)
        {
            _confirm.PropertyChanging -= OnConfirmChanging;
            _confirm.PropertyChanged -= OnConfirmChanged;
        }

        _confirm = confirm;
        if (_confirm is not null)
        {
            _confirm.PropertyChanging += OnConfirmChanging;
            _confirm.PropertyChanged += OnConfirmChanged;
        }
    }

    private void OnConfirmChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
    {
        // PropertyChanging fires before IsOpen flips, so the opener is captured while it still
        // holds focus, before Keep takes it.
        if (e.PropertyName == nameof(InlineConfirm.IsOpen) && _confirm is { IsOpen: false })
        {
            _opener = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        }
    }

    private void OnConfirmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InlineConfirm.IsOpen) || _confirm is null)
        {
            return;
        }

        var focus = TopLevel.GetTopLevel(this)?.FocusManager;
        if (_confirm.IsOpen)
        {
            FocusKeep();
            return;
        }

        // WCAG 2.4.3/3.2.1: restore to the opener only if focus has not already
        // moved away; never steal focus from the new location.
        if (_opener is Visual opener && opener.IsAttachedToVisualTree() && IsFocusInsideOrLost(focus))
        {
            (opener as IInputElement)?.Focus();
            _opener = null;
        }
    }

    private bool IsFocusInsideOrLost(IFocusManager? focus)
    {
        // No focused element, or one removed from the tree, both count as lost focus.
        if (focus?.GetFocusedElement() is not Visual current || !current.IsAttachedToVisualTree())
        {
            return true; // focus already lost — restore to opener
        }

        return this.IsVisualAncestorOf(current); // still inside the shelf
    }

    private void FocusKeep()
    {
        // Keep stays hidden until the IsVisible binding updates, so focusing it waits for a later,
        // lower-priority dispatcher pass.
        Dispatcher.UIThread.Post(
            () => (this.FindControl<Button>("KeepButton"))?.Focus(NavigationMethod.Tab),
            DispatcherPriority.Background);
    }
}
