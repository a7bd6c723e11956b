/*
 * Code-behind for an onboarding view that shows one step at a time and replays an entrance
 * animation whenever the view model's StepIndex changes. When the view is attached, and after each
 * StepIndex change, ShowStep resets the scroll position and animates the step host and the current
 * question bubble, unless reduced motion is on. It then moves focus to that question. Tunnelling
 * key handling maps Alt+Left to Back and Enter to the primary command.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Sybevel.App.Services;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;

namespace Sybevel.App.Views;

public partial class OnboardingView : UserControl
{
    private static readonly Easing Ease = new SplineEasing(0.23, 1, 0.32, 1);
    private static readonly TimeSpan StepIn = TimeSpan.FromSeconds(0.2);
    private static readonly TimeSpan BubbleIn = TimeSpan.FromSeconds(0.18);
    /// <summary>
    /// The bubble starts 0.06s after the step host and runs 0.18s, so it finishes at 0.24s, just
    /// after the host's 0.2s slide.
    /// </summary>
    private static readonly TimeSpan BubbleDelay = TimeSpan.FromSeconds(0.06);
    private OnboardingViewModel? _vm;

    public OnboardingView()
    {
        InitializeComponent();
        HeroFace.Click += (_, _) => HeroFaceMark.Poke();
        FoldersFace.Click += (_, _) => FoldersFaceMark.Poke();
        ShortcutFace.Click += (_, _) => ShortcutFaceMark.Poke();
        KeyFace.Click += (_, _) => KeyFaceMark.Poke();
        StepList.ItemTemplate = StepTemplate;
        KeyList.ItemTemplate = KeyTemplate;
        WireFolderDrop();
        // Tunnel routing lets the view see keys before child controls can handle them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;
        // Animates the first step on attach, when StepIndex may not have changed yet.
        AttachedToVisualTree += (_, _) => ShowStep();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing the old view model stops a replaced DataContext from still triggering
        // ShowStep.
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as OnboardingViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingViewModel.StepIndex)) ShowStep();
    }

    /// <summary>
    /// A null view model or an unmatched StepIndex falls back to Q1.
    /// </summary>
    private Control CurrentQuestion => _vm?.StepIndex switch
    {
        OnboardingViewModel.FoldersStep => Q2, OnboardingViewModel.ShortcutStep => Q3, OnboardingViewModel.KeyStep => Q4, _ => Q1
    };

    private void ShowStep()
    {
        Control question = CurrentQuestion;
        Scroller.Offset = default;  // per-step scroll resets
        if (!MotionService.ReduceMotion)
        {
            Play(StepHost, "translateY(6px)", StepIn, TimeSpan.Zero);
            Play(question, "scale(0.96)", BubbleIn, BubbleDelay);
        }
        // Loaded priority runs the focus call after pending layout, once the question is arranged.
        Dispatcher.UIThread.Post(() => question.Focus(), DispatcherPriority.Loaded);
    }

    private static void Play(Control target, string from, TimeSpan duration, TimeSpan delay)
    {
        // Detach any running transition from the previous step first (new instances below), then
        // set the From values directly.
        target.Transitions = null;
        target.Opacity = 0;
        target.RenderTransform = TransformOperations.Parse(from);
        target.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty, Duration = duration, Delay = delay, Easing = Ease
            },
            new TransformOperationsTransition
            {
                Property = RenderTransformProperty, Duration = duration, Delay = delay, Easing = Ease
            }
        };
        // Render priority lets the start values apply first, so the change to full opacity and the
        // identity transform is what the transitions animate.
        Dispatcher.UIThread.Post(() =>
        {
            target.Opacity = 1;
            target.RenderTransform = TransformOperations.Identity;
        }, DispatcherPriority.Render);
    }

    // Alt+Left goes back; Enter runs the primary action unless a text box or a plain button has it.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        if (e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Alt)
        {
            if (_vm.BackCommand.CanExecute(null)) _vm.BackCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        // Enter inside a text box stays with the text box.
        if (e.Source is Visual v && v.FindAncestorOfType<TextBox>(true) is not null) return;
        // Other buttons handle Enter themselves, but a toggle button still lets Enter reach the
        // primary action.
        if (e.Source is Visual v2 && v2.FindAncestorOfType<Button>(true) is { } b && b is not Avalonia.Controls.Primitives.ToggleButton) return;
        e.Handled = true;
        // The returned task isn't awaited, so the handler returns at once.
        if (_vm.PrimaryCommand.CanExecute(null)) _vm.PrimaryCommand.ExecuteAsync(null);
    }
}
