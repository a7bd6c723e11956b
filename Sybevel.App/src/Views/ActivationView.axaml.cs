using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Event handlers must return void, so any exception from the refresh has to be caught here.
    /// </summary>
    private async void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Refresh the trial status whenever a view model is attached
        try
        {
            // A null or other data context skips the refresh.
            if (DataContext is ActivationViewModel vm)
            {
                await vm.RefreshAsync();
            }
        }
        catch
        {
            // Page still works with whatever was already shown
        }
    }
}
