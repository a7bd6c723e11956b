using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sybevel.App.ViewModels;
using Sybevel.App.ViewModels.Views;

namespace Sybevel.App.Views;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        // PickFolderRequested wired by MainWindow since OnboardingViewModel
        // is surfaced via DataTemplate + MainViewModel.OnboardingChanged.
    }

    /// <summary>Bind the handler that opens a native folder picker. MainWindow calls this once
    /// when the OnboardingViewModel becomes active.</summary>
    public void BindPicker(Func<bool, string?> picker)
    {
        // If DataContext is not yet an OnboardingViewModel, the picker is silently not bound, so
        // this must run after the view model is set.
        if (DataContext is OnboardingViewModel vm)
        {
            vm.PickFolderRequested = picker;
            WireCheckboxes(vm);
        }
    }

    private void WireCheckboxes(OnboardingViewModel vm)
    {
        // Each CheckBox is bound to OnboardingFolderOption.IsSelected via the template's x:DataType.
        // No explicit event handlers needed — RelayCommand + binding are enough.
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (DataContext is not OnboardingViewModel vm) { e.DragEffects = DragDropEffects.None; return; }
        if (e.Data is not IDataObject data) { e.DragEffects = DragDropEffects.None; return; }

        if (vm.State == OnboardingState.AskRoot || vm.State == OnboardingState.ConfirmFolders)
        {
            // Accept dropping a folder onto either the root-picker panel (AskRoot) or the
            // empty-state panel (ConfirmFolders with no folders detected).
            var isFolder = data.GetFileNames() is { } names
                            && Directory.Exists(System.Linq.Enumerable.FirstOrDefault(names));
            // None rejects the drag, so only a folder in AskRoot or ConfirmFolders can reach
            // OnDrop.
            e.DragEffects = isFolder ? DragDropEffects.Link : DragDropEffects.None;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not OnboardingViewModel vm) return;
        if (e.Data is not IDataObject data) return;
        // Repeats the drag-over checks, since State or the dropped data may differ by the time the
        // drop lands.
        if (vm.State != OnboardingState.AskRoot && vm.State != OnboardingState.ConfirmFolders) return;

        var names = data.GetFileNames();
        var path = names is null ? null : System.Linq.Enumerable.FirstOrDefault(names);
        if (path is null || !Directory.Exists(path)) return;

        var logger = ((App)global::Avalonia.Application.Current!).Services.GetRequiredService<ILogger<OnboardingView>>();
        logger.LogInformation("[ONBOARD-DEBUG] drag-drop received path={Path}", path);
        // Queued rather than awaited, so the event is marked handled before LoadRoot runs.
        Dispatcher.UIThread.InvokeAsync(() => vm.LoadRoot(path));
        e.Handled = true;
    }
}
