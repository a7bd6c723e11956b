/*
 * Builds the onboarding view's step and key templates in code instead of markup. Each step item
 * gets a panel that holds two overlapping variants: a finished step is a button that calls the
 * view model's GoToStepCommand with the step's Index, and an unfinished step is a plain border
 * styled with "cur" while IsCurrent is true. Steps sit in a horizontal stack. Each key item
 * renders as a "kbd" border showing the item itself as text.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Lucide.Avalonia;
using Sybevel.App.ViewModels;

namespace Sybevel.App.Views;

public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored and every call builds a new control tree, so one shared
    /// static template can serve every item; the bindings resolve against each item's DataContext.
    /// </summary>
    private static readonly IDataTemplate StepTemplate =
        new FuncDataTemplate<object>((_, _) => BuildStep());

    private static readonly ITemplate<Panel?> StepsPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4d
        });

    private static readonly IDataTemplate KeyTemplate =
        new FuncDataTemplate<object>((_, _) => BuildKey());

    private static Control BuildStep()
    {
        // A Panel places both children in the same cell, and the IsDone and !IsDone bindings keep
        // exactly one of them visible.
        var panel = new Panel();

        var doneButton = new Button();
        doneButton.Classes.Add("ob-st");
        doneButton.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
        // The FindAncestor search reaches the nearest UserControl, so the command comes from that
        // control's DataContext rather than from the step item.
        doneButton.Bind(Button.CommandProperty, new Binding("DataContext.GoToStepCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // The item's Index becomes the command parameter, which tells the command which step to go
        // to.
        doneButton.Bind(Button.CommandParameterProperty, new Binding("Index"));
        doneButton.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var doneContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10d
        };

        var doneBadge = new Border();
        doneBadge.Classes.Add("ob-n");
        doneBadge.Classes.Add("done");

        var checkIcon = new LucideIcon
        {
            Kind = LucideIconKind.Check,
            Size = 11d,
            StrokeWidth = 3d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The resource observable keeps the icon brush in step with App.Brush.Ok if that resource
        // changes.
        checkIcon.Bind(LucideIcon.ForegroundProperty, checkIcon.GetResourceObservable("App.Brush.Ok"));
        doneBadge.Child = checkIcon;
        doneContent.Children.Add(doneBadge);

        var doneTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        doneTitle.Bind(TextBlock.TextProperty, new Binding("Name"));
        doneContent.Children.Add(doneTitle);

        doneButton.Content = doneContent;
        panel.Children.Add(doneButton);

        var pendingStep = new Border();
        pendingStep.Classes.Add("ob-st");
        pendingStep.BindClass("cur", new Binding("IsCurrent"), null);
        // The "!" prefix negates IsDone.
        pendingStep.Bind(Visual.IsVisibleProperty, new Binding("!IsDone"));
        pendingStep.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var pendingContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10d
        };

        var numberBadge = new Border();
        numberBadge.Classes.Add("ob-n");
        var numberText = new TextBlock();
        numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
        numberBadge.Child = numberText;
        pendingContent.Children.Add(numberBadge);

        var pendingTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        pendingTitle.Bind(TextBlock.TextProperty, new Binding("Name"));
        pendingContent.Children.Add(pendingTitle);

        pendingStep.Child = pendingContent;
        panel.Children.Add(pendingStep);

        return panel;
    }

    private static Control BuildKey()
    {
        var key = new Border();
        key.Classes.Add("kbd");

        var keyText = new TextBlock();
        // A binding with no path binds to the whole DataContext, so the item itself becomes the
        // text.
        keyText.Bind(TextBlock.TextProperty, new Binding());
        key.Child = keyText;

        return key;
    }
}
