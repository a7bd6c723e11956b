using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Serilog;
using Sybevel.App.Services;
using Sybevel.App.ViewModels;
using Sybevel.App.Views;

namespace Sybevel.App;

/// <summary>Main window. The view model arrives through the constructor.</summary>
public partial class MainWindow : Window
{
    /// <summary>Spins the settings gear when it is clicked.</summary>
    private readonly SpinTween _gearSpin;

    private readonly MainWindowViewModel? _viewModel;
    private Task? _initTask;
    private bool _openedOnce;
    private Version? _pendingWhatsNew;

    public MainWindow()
    {
        InitializeComponent();

        Services.MotionService.Apply(this);

        // The search view is created once and reused, so returning to Search
        // shows the same view.
        SearchView? search = null;
        // Inserted at index 0, this template is matched before the XAML ones. The captured view is
        // built on first use and handed back every time after that.
        DataTemplates.Insert(0, new FuncDataTemplate<SearchViewModel>(
            (_, _) => search ??= new SearchView(), supportsRecycling: false));

        // The spin drives this RotateTransform's Angle directly. The gear icon's hover rotation
        // lives on a separate element, so the two stack.
        _gearSpin = new SpinTween(this, (RotateTransform)GearSpin.RenderTransform!);
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Bubble);
    }

    public MainWindow(MainWindowViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        PaintThemeIcon(animate: false);
        viewModel.PropertyChanged += OnViewModelChanged;

        // Regaining focus re-checks the license.
        Activated += (_, _) =>
        {
            viewModel.RefreshLicense(false);
        };

        var poll = new DispatcherTimer { Interval = MainWindowViewModel.LicenseRefreshInterval };
        poll.Tick += (_, _) => viewModel.RefreshLicense(false);
        poll.Start();

        viewModel.Updates.JustUpdated += (_, version) =>
        {
            _pendingWhatsNew = version;   // the window may not be on screen yet; Opened shows it then
            if (IsVisible) ShowPendingWhatsNew();
        };

        // Initialization starts the first time the window opens, with the
        // splash covering the wait.
        Opened += async (_, _) =>
        {
            // This runs on every open, before the once-only check, so a window reopened from the
            // background still shows pending release notes.
            ShowPendingWhatsNew();
            if (_openedOnce) return;   // later opens skip: init ran once
            _openedOnce = true;
            Task splashWork = EnsureInitializedAsync();

            // The splash is not awaited. It plays alongside splashWork, which never faults because
            // InitializeSafelyAsync catches startup errors.
            Services.StartupSplash.PlayAsync(SplashHost, splashWork);
            await splashWork;
        };

        Closing += (_, e) =>
        {
            // Only a close started from the window itself is turned into a hide. Other close
            // reasons, such as application shutdown, go through.
            if (e.CloseReason != WindowCloseReason.WindowClosing) return;
            if (Avalonia.Application.Current is not App { RunInBackground: true, IsQuitting: false })
                return;

            e.Cancel = true;
            Hide();
            Log.Information("Main window hidden; Sybevel keeps running in the background");
        };
    }

    /// <summary>What's New on screen at most once per update, and only when the
    /// release notes have lines to show.</summary>
    private void ShowPendingWhatsNew()
    {
        if (_pendingWhatsNew is not { } version) return;
        // The version is cleared before the empty-notes check, so an update with no note lines is
        // never offered again.
        _pendingWhatsNew = null;
        if (WhatsNewWindow.LinesOf(Services.Update.ReleaseNotes.Current).Count == 0) return;

        new WhatsNewWindow(version, Services.Update.ReleaseNotes.Current).ShowDialog(this);
    }

    /// <summary>Memoized kicker for initialization. Repeated calls return the
    /// same task.
    /// </summary>
    internal Task EnsureInitializedAsync()
        => _initTask ??= _viewModel is null ? Task.CompletedTask : InitializeSafelyAsync(_viewModel);

    private static async Task InitializeSafelyAsync(MainWindowViewModel viewModel)
    {
        try
        {
            await viewModel.InitializeAsync();
        }
        catch (Exception ex)
        {
            // A startup fault must never strand the window on the splash, and
            // raised inside the memoized task it would leave every later call
            // awaiting the same fault. Search is the fallback destination.
            Log.Error(ex, "Startup initialization failed; falling back to the Search screen");
            viewModel.NavigateToSearchFallback();
        }
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The theme icon follows the view model's theme.
        if (e.PropertyName == nameof(MainWindowViewModel.IsDarkTheme)) PaintThemeIcon(animate: true);
    }

    /// <summary>
    /// Esc leaves Settings. The handled-check yields to any control that
    /// consumed Escape first.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is not null
            && EscLeavesSettings(e.Handled, e.Key, e.KeyModifiers, _viewModel.IsSettingsOpen))
        {
            _viewModel.CloseSettingsCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The Escape predicate behind the window shortcut. Plain Esc only: a chord
    /// like Ctrl+Esc never leaves Settings.
    /// </summary>
    internal static bool EscLeavesSettings(bool handled, Key key, KeyModifiers modifiers, bool settingsOpen)
        => !handled && key == Key.Escape && modifiers == KeyModifiers.None && settingsOpen;

    /// <summary>
    /// The gear answers the click with a spin; the navigation itself runs
    /// through the button's command.
    /// </summary>
    private void OnSettingsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _gearSpin.Start();

    /// <summary>
    /// Swaps the sun and moon icons on a theme change: the outgoing icon turns
    /// out, the incoming one turns in.
    ///
    /// Called from the constructor for the first paint, where `animate` is
    /// false: a turn on first paint would play before the user did anything.
    /// </summary>
    private void PaintThemeIcon(bool animate)
    {
        // This is null when the window was built with the parameterless constructor.
        if (_viewModel is null) return;

        // The icon the next theme brings is the one shown.
        var (show, hide) = _viewModel.IsDarkTheme
            ? (SunIcon, MoonIcon) : (MoonIcon, SunIcon);

        static void Set(Avalonia.Controls.Control icon, double opacity, TransformOperations pose)
        {
            icon.Opacity = opacity;
            icon.RenderTransform = pose;
        }

        if (!animate || MotionService.ReduceMotion)
        {
            // Both icons clear their transitions before they are set, so the
            // change lands at once.
            hide.Transitions = null;
            show.Transitions = null;
            Set(show, opacity: 1, IconRest);
            Set(hide, opacity: 0, IconOut);
            return;
        }

        // The outgoing icon exits; the incoming one waits it out, then turns in.
        // Each icon gets its own duration and delay.
        hide.Transitions = IconTransitions(TimeSpan.FromMilliseconds(200), delay: TimeSpan.Zero);
        Set(hide, opacity: 0, IconOut);

        // Clear the incoming icon's transitions, set the wait pose, then give it
        // its own transition to the rest pose.
        show.Transitions = null;
        Set(show, opacity: 0, IconWait);
        // The 60 ms delay lets the incoming icon start while the outgoing one is still in its 200
        // ms exit. The incoming icon finishes at 380 ms.
        show.Transitions = IconTransitions(TimeSpan.FromMilliseconds(320), delay: TimeSpan.FromMilliseconds(60));
        Set(show, opacity: 1, IconRest);
    }

    private static Transitions IconTransitions(TimeSpan duration, TimeSpan delay) =>
        new()
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = duration,
                Delay = delay,
                Easing = IconEase,
            },
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = duration,
                Delay = delay,
                Easing = IconEase,
            },
        };

    private static readonly TransformOperations IconRest = TransformOperations.Parse("rotate(0deg) scale(1)");
    private static readonly TransformOperations IconOut = TransformOperations.Parse("rotate(75deg) scale(0.6)");
    private static readonly TransformOperations IconWait = TransformOperations.Parse("rotate(-75deg) scale(0.6)");
    /// <summary>
    /// These are the same spline values as the XAML hover transitions.
    /// </summary>
    private static readonly SplineEasing IconEase = new(0.215, 0.61, 0.355, 1);   // ease-out

    /// <summary>
    /// The gear's spin on click: an eased run of just over a full turn, then a
    /// short settle back to exactly one turn.
    /// </summary>
    internal sealed class SpinTween
    {
        /// <summary>The main turn: 372 degrees on an ease-in-out curve.</summary>
        internal static readonly TimeSpan Run = TimeSpan.FromMilliseconds(540);

        /// <summary>The settle: eases back the last 12 degrees.</summary>
        internal static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(160);

        // The settle starts as soon as the run ends.

        private static readonly SplineEasing RunEase = new(0.645, 0.045, 0.355, 1);
        private static readonly SplineEasing SettleEase = new(0.37, 0, 0.63, 1);   // symmetric

        private readonly TopLevel _topLevel;
        private readonly RotateTransform _rotation;
        private double _from;
        private TimeSpan? _start;
        private bool _running;

        public SpinTween(TopLevel topLevel, RotateTransform rotation)
        {
            _topLevel = topLevel;
            _rotation = rotation;
        }

        /// <summary>
        /// Presses during a run restart from wherever the icon stands.
        /// </summary>
        public void Start()
        {
            if (MotionService.ReduceMotion) return;

            // A press mid-run restarts from the current angle. Taking it modulo 360 keeps the
            // angle inside one turn, so repeated presses never let it grow. For example, 500
            // becomes 140.
            _from = _rotation.Angle % 360;
            // Clearing the start makes the next frame restart the clock, whether the loop is new
            // or already running.
            _start = null;

            // A running loop reads the new _from and _start on its next frame. Requesting another
            // frame here would run two loops at once.
            if (_running) return;
            _running = true;
            _topLevel.RequestAnimationFrame(OnFrame);
        }

        private void OnFrame(TimeSpan now)
        {
            _start ??= now;
            TimeSpan elapsed = now - _start.Value;

            // Turning on reduced motion mid-run ends the spin at once, at its resting angle.
            if (elapsed >= Run + Settle || MotionService.ReduceMotion)
            {
                // The run ends at _from mod 360. That looks the same as _from + 360, and the
                // stored angle stays below one turn.
                _rotation.Angle = _from % 360;
                _running = false;
                return;
            }

            _rotation.Angle = _from + Angle(elapsed);
            _topLevel.RequestAnimationFrame(OnFrame);
        }

        /// <summary>One full turn, overshooting by 12 degrees before settling.</summary>
        internal static double Angle(TimeSpan elapsed)
        {
            // A zero or negative elapsed time gives no turn.
            if (elapsed <= TimeSpan.Zero) return 0;

            // The two parts meet without a jump. At elapsed = Run the run gives 372 and the settle
            // starts from 372 - 12·0 = 372. It ends at 372 - 12 = 360.
            if (elapsed < Run)
                return 372 * RunEase.Ease(elapsed / Run);

            if (elapsed < Run + Settle)
                return 372 - 12 * SettleEase.Ease((elapsed - Run) / Settle);

            return 360;
        }
    }
}
