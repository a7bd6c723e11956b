/*
 * Builds, in code, the visual tree for one folder row of the status bar's list. FolderRowTemplate
 * calls BuildFolderRow for each item, and the row binds its texts and dot classes to that item's
 * properties. Font sizes and brushes come from resources looked up from the control. The first
 * three grid columns use shared size groups, so names, counts and statuses line up across the rows
 * of one size scope. Both action buttons come from CreateActionButton.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace Sybevel.App.Views;

public partial class StatusBarView : UserControl
{
    /// <summary>
    /// One row per folder: name, file count, a status dot with its text, and the
    /// "Read again" / "Open" actions, which run the status bar's commands.
    /// </summary>
    internal static readonly IDataTemplate FolderRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildFolderRow());

    /// <summary>
    /// Each call builds a new tree, so no controls are shared between rows.
    /// </summary>
    private static Control BuildFolderRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        var grid = new Grid();
        // Auto columns in the same SharedSizeGroup all widen to the widest cell in the scope, and
        // MinWidth keeps this one at 150 even when every name is short.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "Name", MinWidth = 150 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "Files", MinWidth = 64 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "Status", MinWidth = 150 });
        // The star column takes whatever width is left, and the right-aligned actions sit at its
        // far edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        row.Child = grid;

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Bindings without a source resolve against the row's DataContext, which is the folder
        // item.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.FontSizeProperty, "App.Size.Body");
        BindResource(name, TextBlock.ForegroundProperty, "App.Brush.Ink");
        grid.Children.Add(name);

        var files = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0),
        };
        Grid.SetColumn(files, 1);
        files.Classes.Add("mono");
        files.Bind(TextBlock.TextProperty, new Binding("FilesText"));
        BindResource(files, TextBlock.FontSizeProperty, "App.Size.Body");
        BindResource(files, TextBlock.ForegroundProperty, "App.Brush.Ink");
        grid.Children.Add(files);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);

        var dot = new Ellipse();
        dot.Classes.Add("dot");
        // BindClass adds the class while the bound value is true and removes it when false; if
        // several flags are true at once, the dot carries all of those classes.
        dot.BindClass("busy", new Binding("IsBusy"), null);
        dot.BindClass("paused", new Binding("IsPaused"), null);
        dot.BindClass("failed", new Binding("IsFailed"), null);
        status.Children.Add(dot);

        var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        BindResource(statusText, TextBlock.FontSizeProperty, "App.Size.Body");
        BindResource(statusText, TextBlock.ForegroundProperty, "App.Brush.Ink2");
        status.Children.Add(statusText);
        grid.Children.Add(status);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 0, 0),
        };
        Grid.SetColumn(actions, 3);

        var readAgainHost = new Panel();
        // Disabling the host panel disables the button inside it, so IsFailed and the
        // command's own CanExecute must both allow a click.
        readAgainHost.Bind(InputElement.IsEnabledProperty, new Binding("IsFailed"));
        readAgainHost.Children.Add(CreateActionButton("ReadAgainName", "ReadAgainCommand", "Read again"));
        actions.Children.Add(readAgainHost);

        var separator = new TextBlock
        {
            Text = "·",
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Raw keeps the decorative separator out of the tree that screen readers read.
        AutomationProperties.SetAccessibilityView(separator, AccessibilityView.Raw);
        BindResource(separator, TextBlock.ForegroundProperty, "App.Brush.Ink3");
        actions.Children.Add(separator);

        actions.Children.Add(CreateActionButton("OpenName", "OpenCommand", "Open"));
        grid.Children.Add(actions);

        return row;
    }

    /// <summary>
    /// accessibleNamePath names a folder property used as the accessible name, because the visible
    /// text is the same in every row.
    /// </summary>
    private static Button CreateActionButton(string accessibleNamePath, string commandName, string text)
    {
        var button = new Button { Content = new TextBlock { Text = text } };
        button.Classes.Add("crumb");
        button.Bind(AutomationProperties.NameProperty, new Binding(accessibleNamePath));
        // The row's DataContext is the folder, so the command is taken from the enclosing
        // ItemsControl's DataContext, and the folder's Path is passed as the parameter so one shared
        // command knows which row was clicked.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // Path is read from the row's folder, not from the ItemsControl's DataContext that
        // supplies the command.
        button.Bind(Button.CommandParameterProperty, new Binding("Path"));
        return button;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The observable pushes the resource's current value and pushes it again whenever the
        // resource changes. The lookup goes through the control's ancestors, so the value resolves
        // once the row is attached to a tree.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
