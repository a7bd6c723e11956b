using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Sybevel.App.Controls.Rail;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

/// <summary>
/// The folder rail: open, the folders by name (arrow keys walk, open and close them); closed, a
/// strip of marks with the peek lens showing their names beside it.
/// </summary>
public partial class FolderRailView : UserControl
{
    /// <summary>True while keyboard focus, not the pointer, holds the lens open.</summary>
    private bool _heldByFocus;

    public FolderRailView()
    {
        InitializeComponent();
        RowList.AddHandler(KeyDownEvent, OnRowKeyDown, RoutingStrategies.Tunnel);

        Strip.PointerMoved += (_, e) => Peek(e.GetPosition(Strip).Y);
        Strip.PointerExited += (_, _) => { if (!_heldByFocus) Lens.Hide(Strip); };
        Strip.GotFocus += (_, e) =>
        {
            _heldByFocus = PeekMath.FocusHoldsPeek(e.NavigationMethod);
            if (_heldByFocus && IndexOf(Strip, e.Source) is var i and >= 0) Peek(PeekMath.CentreOf(i));
        };
        Strip.LostFocus += (_, _) =>
        {
            _heldByFocus = false;
            Lens.Hide(Strip);
        };
    }

    private FolderRailViewModel? Vm => DataContext as FolderRailViewModel;

    private void Peek(double y) => Lens.Show(y, Strip, new Point(Strip.Bounds.Width, 0));

    // Up and Down step over the group labels; Left closes a folder or goes to its parent; Right
    // opens a folder or goes to its first sub-folder.
    private void OnRowKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm || IndexOf(RowList, e.Source) is not (var at and >= 0)) return;
        var next = e.Key switch
        {
            Key.Down => vm.Step(at, 1),
            Key.Up => vm.Step(at, -1),
            Key.Left => vm.Collapse(at),
            Key.Right => vm.Expand(at),
            _ => -1,
        };
        if (next < 0) return;
        e.Handled = true;
        // A rebuild may have replaced the containers, so focus waits for the new layout.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            (RowList.ContainerFromIndex(next)?.FindDescendantOfType<Button>())?.Focus(NavigationMethod.Directional),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The index of the row whose container holds <paramref name="source"/>, or -1.</summary>
    private static int IndexOf(ItemsControl list, object? source)
    {
        for (var v = source as Visual; v is not null && v != list; v = v.GetVisualParent())
            if (v is Control c && list.IndexFromContainer(c) is var i and >= 0) return i;
        return -1;
    }
}
