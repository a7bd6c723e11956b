/*
 * Builds a search screen whose result list, fact list and passage list get their panels and item
 * templates from code. Each template creates its controls and binds them by property path, so a
 * row takes its values from whatever item it displays. The view tracks the current
 * SearchViewModel, sends it key presses from the query box and the face control's anger state, and
 * moves focus and the caret back to the box when the view model replaces the query.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Sybevel.App.Controls;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class SearchView : UserControl
{
    /// <summary>The height of a result's file-type icon.</summary>
    private const double ResultIconHeight = 32;

    /// <summary>
    /// The view model now in DataContext, or null when DataContext is something else; the key
    /// handler does nothing while it is null.
    /// </summary>
    private SearchViewModel? _vm;

    public SearchView()
    {
        InitializeComponent();
        // Each template ignores its arguments and builds fresh controls whose bindings resolve
        // against the row's item.
        ResultsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateResultsPanel());
        ResultsList.ItemTemplate = new FuncDataTemplate<ResultRow>((_, _) => CreateResultHeader());
        FactsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateFactsPanel());
        FactsList.ItemTemplate = new FuncDataTemplate<PaneFact>((_, _) => CreateFactRow());
        PassagesList.ItemTemplate = new FuncDataTemplate<Passage>((_, _) => CreateResultDetail());

        FaceButton.Click += (_, _) => Face.Poke();
        Face.AngerChanged += (_, angry) => { if (_vm is not null) _vm.IsAngry = angry; };
        // Registered for the tunnel phase so these keys reach the handler before the text box's
        // own key handling, such as caret movement on Up and Down.
        QueryBox.AddHandler(KeyDownEvent, OnBoxKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing from the old view model first keeps it from calling this view after a
            // switch, and keeps the handler from being added twice.
            if (_vm is not null) _vm.QueryReplaced -= OnQueryReplaced;
            _vm = DataContext as SearchViewModel;
            if (_vm is not null) _vm.QueryReplaced += OnQueryReplaced;
        };
        AttachedToVisualTree += (_, _) => QueryBox.Focus();
    }

    private void OnQueryReplaced(object? sender, EventArgs e)
    {
        QueryBox.Focus();
        // Puts the caret after the last character, or at 0 when Text is null.
        QueryBox.CaretIndex = QueryBox.Text?.Length ?? 0;
    }

    // Up and Down walk the results from the box, Esc clears, Backspace in an empty box leaves the
    // folder scope.
    private void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        switch (e.Key)
        {
            case Key.Down: _vm.MoveSelection(1); e.Handled = true; break;
            case Key.Up: _vm.MoveSelection(-1); e.Handled = true; break;
            // Handled takes the view model's answer, so when it returns false the key goes on to
            // the text box as usual; for Backspace that means normal deletion.
            case Key.Escape: e.Handled = _vm.Escape(); break;
            case Key.Back: e.Handled = _vm.BackspaceInEmptyBox(); break;
        }
    }
    private static Control CreateResultsPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateResultHeader()
    {
        // Auto width for the icon, with the title taking all remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1d, GridUnitType.Star),
            },
            ColumnSpacing = 14d,
        };

        var icon = new FileTypeIcon();
        grid.Children.Add(icon);
        icon.Bind(FileTypeIcon.ExtensionProperty, new Binding("Extension"));
        icon.IconHeight = ResultIconHeight;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var title = new MarkedText();
        grid.Children.Add(title);
        Grid.SetColumn(title, 1);
        title.Bind(MarkedText.MarkupProperty, new Binding("MarkedName"));
        title.FontSize = 14.5d;
        title.FontWeight = FontWeight.Medium;
        // With the title limited to the star column, long names end in an ellipsis, and the full
        // path stays available in the tooltip.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Bind(ToolTip.TipProperty, new Binding("Hit.FilePath"));

        return grid;
    }

    private static Control CreateFactRow()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0d, 0d, 0d, 4d),
        };
        // Label columns in a shared size group get one common width across rows in the same size
        // scope, so values line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "FactLabel" });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });

        var label = new TextBlock();
        grid.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 13d;
        label.Margin = new Thickness(0d, 0d, 14d, 0d);
        // Binding to the resource observable lets the brush follow later changes to that resource
        // instead of taking one value at creation.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("App.Brush.Ink3"));

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.FontSize = 13d;
        value.TextWrapping = TextWrapping.Wrap;
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("App.Brush.Ink"));

        return grid;
    }

    private static Control CreateFactsPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateResultDetail()
    {
        var border = new Border
        {
            Padding = new Thickness(0d, 10d, 0d, 0d),
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("App.Brush.Rule"));
        // Only the top edge is drawn, giving a rule line above each passage, with 10 of padding
        // beneath it.
        border.BorderThickness = new Thickness(0d, 1d, 0d, 0d);

        var stack = new StackPanel();
        border.Child = stack;
        stack.Spacing = 3d;

        // Hidden when HasWhere is false, so a passage without a location takes no space.
        var where = new TextBlock();
        stack.Children.Add(where);
        where.Classes.Add("mono");
        where.Bind(TextBlock.TextProperty, new Binding("Where"));
        where.FontSize = 11.5d;
        where.Bind(TextBlock.ForegroundProperty, where.GetResourceObservable("App.Brush.Ink3"));
        where.TextWrapping = TextWrapping.Wrap;
        where.Bind(Visual.IsVisibleProperty, new Binding("HasWhere"));

        var snippet = new MarkedText();
        stack.Children.Add(snippet);
        snippet.Bind(MarkedText.MarkupProperty, new Binding("Text"));
        snippet.FontSize = 14d;
        snippet.LineHeight = 21d;
        snippet.TextWrapping = TextWrapping.Wrap;
        snippet.Bind(TextBlock.ForegroundProperty, snippet.GetResourceObservable("App.Brush.Ink"));
        // Marked spans in the snippet are painted with this resource brush as their background.
        snippet.Bind(MarkedText.MarkBackgroundProperty, snippet.GetResourceObservable("App.Brush.Hl"));

        return border;
    }
}
