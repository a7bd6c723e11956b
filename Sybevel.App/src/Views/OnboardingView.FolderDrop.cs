using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class OnboardingView : UserControl
{
    /// <summary>A folder dropped on the view is added to the folder list, like one picked.</summary>
    private void WireFolderDrop()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (DataContext is not OnboardingViewModel vm) { e.DragEffects = DragDropEffects.None; return; }

        // Accept dropping a folder onto the folders step only. None rejects the drag, so only a
        // folder there can reach OnDrop.
        e.DragEffects = vm.IsFoldersStep && DroppedFolder(e) is not null
            ? DragDropEffects.Link
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not OnboardingViewModel vm) return;
        // Repeats the drag-over checks, since the step or the dropped data may differ by the time
        // the drop lands.
        if (!vm.IsFoldersStep || DroppedFolder(e) is not { } path) return;

        Program.Services?.GetService<ILogger<OnboardingView>>()?.LogInformation("[ONBOARD-DEBUG] drag-drop received path={Path}", path);
        vm.AddPickedFolder(path);
        e.Handled = true;
    }

    private static string? DroppedFolder(DragEventArgs e)
    {
        var path = e.DataTransfer.TryGetFile()?.TryGetLocalPath();
        return path is not null && Directory.Exists(path) ? path : null;
    }
}
