using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Sybevel.App.Services;

namespace Sybevel.App.Controls
{
    /// <summary>
    /// Sybevel's emblem brought to life: two brows, two eyes, an accent line and a mouth, drawn
    /// in a 24×24 cell with App.Brush.Ink and App.Brush.Accent. It blinks, floats, follows the
    /// pointer, talks, and shows its <see cref="Mood"/> and the anger of a poke.
    ///
    /// <see cref="Reactions"/> sets how much of this it does: Off is a still face, Calm keeps
    /// only the rhythm (blink and float), On adds the reactions.
    /// </summary>
    public sealed class CompanionFace : Control
    {
        // ── properties ────────────────────────────────────────────────────────

        public static readonly StyledProperty<FaceMood> MoodProperty =
            AvaloniaProperty.Register<CompanionFace, FaceMood>(nameof(Mood), FaceMood.Rest);
        public static readonly StyledProperty<bool> IsTalkingProperty =
            AvaloniaProperty.Register<CompanionFace, bool>(nameof(IsTalking));
        public static readonly StyledProperty<bool> IsAnimatedProperty =
            AvaloniaProperty.Register<CompanionFace, bool>(nameof(IsAnimated), defaultValue: true);
        public static readonly StyledProperty<bool> FloatsProperty =
            AvaloniaProperty.Register<CompanionFace, bool>(nameof(Floats));
        public static readonly StyledProperty<bool> FollowsPointerProperty =
            AvaloniaProperty.Register<CompanionFace, bool>(nameof(FollowsPointer));
        public static readonly StyledProperty<ReactionLevel> ReactionsProperty =
            AvaloniaProperty.Register<CompanionFace, ReactionLevel>(nameof(Reactions), ReactionLevel.On);

        public FaceMood Mood { get => GetValue(MoodProperty); set => SetValue(MoodProperty, value); }
        public bool IsTalking { get => GetValue(IsTalkingProperty); set => SetValue(IsTalkingProperty, value); }
        public bool IsAnimated { get => GetValue(IsAnimatedProperty); set => SetValue(IsAnimatedProperty, value); }
        public bool Floats { get => GetValue(FloatsProperty); set => SetValue(FloatsProperty, value); }
        public bool FollowsPointer { get => GetValue(FollowsPointerProperty); set => SetValue(FollowsPointerProperty, value); }

        /// <summary>
        /// How much this face reacts — Off, On or Calm. Unset, a face follows
        /// <see cref="DefaultReactions"/>; set, it keeps its own.
        /// </summary>
        public ReactionLevel Reactions { get => GetValue(ReactionsProperty); set => SetValue(ReactionsProperty, value); }

        // ── brushes ───────────────────────────────────────────────────────────

        private static readonly StyledProperty<IBrush> InkProperty =
            AvaloniaProperty.Register<CompanionFace, IBrush>(nameof(Ink));
        private static readonly StyledProperty<IBrush> AccentProperty =
            AvaloniaProperty.Register<CompanionFace, IBrush>(nameof(Accent));

        private IBrush Ink => GetValue(InkProperty);
        private IBrush Accent => GetValue(AccentProperty);

        // ── tempo ─────────────────────────────────────────────────────────────

        /// <summary>A blink's cycle.</summary>
        private const double BlinkPeriod = 5.4;   // s
        private const double BlinkStart = 0.93;   // fraction of the cycle where the eyes start to close
        private const double BlinkLow = 0.955;    // fraction of the cycle where the eyes are shut
        private const double BlinkScale = 0.12;   // the closed eye
        private const double WinkLength = 0.22;   // s
        private const double FloatPeriod = 4.6;
        private const double FloatLift = 5.0;     // px, full-size grid
        private const double LookLift = 1.1;       // px, full-size grid
        private const double DashBounce = 0.3;     // s — each dash out and back
        private const double FoundLength = 0.4;    // s
        private const double FoundLift = 1.4;      // px, full-size grid
        private const double NoneLength = 0.9;     // s
        private const double WorryTilt = 15;       // °
        private const double AngryTilt = 18;       // °
        private const double AngryDrop = 0.7;      // px, full-size grid
        private const double AngryEase = 0.12;     // s
        private const double ShakeBeat = 0.32;     // s
        private const double ShakeDip = 2;         // px, full-size grid
        private const double ShakeTilt = 3;        // °
        private const double TalkHalf = 0.34;      // s — one way of the chatter
        private const double GazeX = 1.1;          // px, full-size grid
        private const double GazeY = 0.8;          // px
        private const double GazeReachDip = 220;   // px from her rest point to full lean
        private const double GazeEase = 0.08;      // s — the eased retarget of the gaze

        /// <summary>The wake period of a floating face, about 30 fps.</summary>
        internal static readonly TimeSpan FloatStep = TimeSpan.FromMilliseconds(33);

        /// <summary>The level a face without its own follows — the app-wide setting, live.</summary>
        public static ReactionLevel DefaultReactions
        {
            get => s_defaultReactions;
            set
            {
                // Listeners fire only on a real change.
                if (s_defaultReactions == value) return;
                s_defaultReactions = value;
                DefaultReactionsChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        private static ReactionLevel s_defaultReactions = ReactionLevel.On;
        private static event EventHandler? DefaultReactionsChanged;

        /// <summary>The anger clock, shared by all faces.</summary>
        private static readonly long s_angerClock0 = Stopwatch.GetTimestamp();

        static CompanionFace()
        {
            AffectsRender<CompanionFace>(InkProperty, AccentProperty);
        }

        // ── pose ──────────────────────────────────────────────────────────────

        private struct Pose
        {
            public double BrowDy, BrowTilt;    // − lifts the brows
            public double EyeScale;            // the eyes' aperture: 1 open, 0 shut
            public double MouthX, MouthY;      // the mouth's squash
            public double FloatY;              // + is down
            public double ShakeX;              // angry's small shake
            public double ShakeTilt;
            public double? LookSince;          // look's mouth dashes bounce from here
        }

        /// <summary>
        /// Used only until the face is attached to a top level, where the shared tracker replaces
        /// it.
        /// </summary>
        private AngerTracker _anger = new();
        private readonly long _t0 = Stopwatch.GetTimestamp();
        private TopLevel? _top;
        private bool _frameRequested;
        private double _moodAt;
        private double _talkAt;
        private double _winkAt = double.NegativeInfinity;
        private double _lastFrame;
        private Vector _gaze;              // drawn, pixels in the grid
        private Vector _gazeTarget;        // what the pointer asks for, eased into
        private List<Visual> _ancestors = new();  // watched for visibility, minimize and activation
        private readonly DispatcherTimer _wake = new();

        public CompanionFace()
        {
            AutomationProperties.SetName(this, "Sybevel");
            // These are bound to resources so a theme change updates the brushes, and
            // AffectsRender redraws the face.
            this[!InkProperty] = this.GetResourceObservable("App.Brush.Ink").ToBinding();
            this[!AccentProperty] = this.GetResourceObservable("App.Brush.Accent").ToBinding();

            // A still face sleeps between poses; the wake timer fires at the next one.
            _wake.Tick += (_, _) =>
            {
                // The timer is stopped so it fires only once; Kick sets a new interval if one is
                // needed.
                _wake.Stop();
                Kick();
            };
        }

        /// <summary>Raised when the face turns angry and back.</summary>
        public event EventHandler<bool>? AngerChanged;

        /// <summary>
        /// Each face counts from its own construction, so faces made at different times blink out
        /// of step.
        /// </summary>
        private double Now => Stopwatch.GetElapsedTime(_t0).TotalSeconds;

        private static TimeSpan AngerNow => Stopwatch.GetElapsedTime(s_angerClock0);

        /// <summary>Seconds since the face turned angry, or NaN when it is not angry.</summary>
        private double AngerAge()
        {
            var now = AngerNow;
            if (!_anger.IsAngry(now)) return double.NaN;
            return (now - _anger.AngrySince).TotalSeconds;
        }

        /// <summary>See <see cref="DefaultReactions"/>.</summary>
        public ReactionLevel EffectiveReactions
            => EffectiveLevel(IsSet(ReactionsProperty), Reactions, DefaultReactions);

        /// <summary>Whether her time is allowed to move her.</summary>
        private bool Moves => Allows(IsAnimated, EffectiveReactions, MotionService.ReduceMotion).moves;

        /// <summary>Whether she may react rather than only keep her rhythm.</summary>
        private bool Reacts => Allows(IsAnimated, EffectiveReactions, MotionService.ReduceMotion).reacts;

        /// <summary>
        /// IsSet distinguishes a locally set On from an unset value that follows the app-wide
        /// level.
        /// </summary>
        internal static ReactionLevel EffectiveLevel(bool setLocally, ReactionLevel local, ReactionLevel appWide)
            => setLocally ? local : appWide;

        /// <summary>
        /// Whether she moves and whether she reacts. Not animated, Off or reduced motion: still.
        /// Otherwise she moves, and only On reacts — Calm stops at the rhythm.
        /// </summary>
        internal static (bool moves, bool reacts) Allows(bool isAnimated, ReactionLevel level, bool reduceMotion)
        {
            // Reduced motion overrides every level, including a level set locally.
            var moves = isAnimated && level != ReactionLevel.Off && !reduceMotion;
            return (moves, moves && level == ReactionLevel.On);
        }

        /// <summary>
        /// A click on the face. At Off, or while already angry, nothing happens. A click the
        /// tracker counts toward anger turns her angry for <see cref="AngerTracker.AngerLength"/>;
        /// any other click makes her wink.
        /// </summary>
        public void Poke()
        {
            if (EffectiveReactions == ReactionLevel.Off) return;
            var now = AngerNow;
            // Pokes while angry are ignored, so they neither wink nor count toward the next anger.
            if (_anger.IsAngry(now)) return;
            if (_anger.Click(now))
            {
                // The tracker is captured so the timed reset reaches the tracker that turned
                // angry, even if this face moves to another top level and _anger is replaced.
                var tracker = _anger;
                tracker.Announce(true);
                DispatcherTimer.RunOnce(() => tracker.Announce(false),
                    AngerTracker.AngerLength);
            }
            else
            {
                _winkAt = Now;
                Kick();
            }
        }

        private void OnAngerAnnounced(object? sender, bool angry)
        {
            Kick();
            AngerChanged?.Invoke(this, angry);
        }

        protected override Size MeasureOverride(Size availableSize) => new(24, 24);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsVisibleProperty)
            {
                // The value lands before the tree settles — wait a message, then kick.
                KickAfterVisibilitySettles();
                return;
            }

            // Each pose measures the mood's or the chatter's age from these start times.
            if (change.Property == MoodProperty) _moodAt = Now;
            else if (change.Property == IsTalkingProperty) _talkAt = Now;
            else if (change.Property != IsAnimatedProperty
                && change.Property != FloatsProperty
                && change.Property != FollowsPointerProperty
                && change.Property != ReactionsProperty)
                return;
            Kick();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _top = TopLevel.GetTopLevel(this);
            // Faces in the same top level share one anger tracker.
            if (_top is not null) _anger = AngerTracker.For(_top);
            // Subscribed only after the shared tracker is chosen, so detach unsubscribes from the
            // same instance.
            _anger.Changed += OnAngerAnnounced;

            // Tunnel routing with handledEventsToo on the top level sees every pointer move in the
            // window, including moves that other controls handle.
            _top?.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            MotionService.Changed += OnMotionChanged;
            DefaultReactionsChanged += OnMotionChanged;

            // Watch every ancestor, so a hidden, minimized or inactive window stops her clock.
            _ancestors = [.. this.GetVisualAncestors()];
            foreach (var v in _ancestors) v.PropertyChanged += OnAncestorPropertyChanged;

            Kick();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _top?.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
            _top = null;
            _anger.Changed -= OnAngerAnnounced;
            MotionService.Changed -= OnMotionChanged;
            DefaultReactionsChanged -= OnMotionChanged;
            foreach (var v in _ancestors) v.PropertyChanged -= OnAncestorPropertyChanged;
            // Emptied so a later attach starts fresh and the old ancestors are no longer
            // referenced.
            _ancestors = [];
            _wake.Stop();
            base.OnDetachedFromVisualTree(e);
        }

        private void OnMotionChanged(object? sender, EventArgs e) => Kick();

        /// <summary>
        /// Visibility, window state or activation changing anywhere above her.
        /// </summary>
        private void OnAncestorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == IsVisibleProperty
                || e.Property == Window.WindowStateProperty
                || e.Property == WindowBase.IsActiveProperty)
                KickAfterVisibilitySettles();
        }

        /// <summary>
        /// Whether she should be ticking: effectively visible, not minimized, and in the
        /// active window.
        /// </summary>
        private bool Shown
        {
            get
            {
                var visible = IsEffectivelyVisible;
                // A top level that isn't a Window counts as neither minimized nor inactive.
                var minimized = _top is Window w && w.WindowState == WindowState.Minimized;
                var unfocused = _top is Window w2 && !w2.IsActive;
                return IsAwake(visible, minimized, !unfocused);
            }
        }

        internal static bool IsAwake(bool effectivelyVisible, bool minimized, bool windowActive)
            => effectivelyVisible && !minimized && windowActive;

        /// <summary>
        /// Defers a kick until the dispatcher has handled what is pending, so the visibility
        /// change has settled.
        /// </summary>
        private void KickAfterVisibilitySettles()
        {
            Dispatcher.UIThread.Post(Kick);
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!FollowsPointer || !Reacts || !Shown) return;
            var side = Math.Min(Bounds.Width, Bounds.Height);
            if (side <= 0) return;
            var p = e.GetPosition(this);
            // From her rest point, a tenth of the side above the centre.
            var dx = p.X - Bounds.Width / 2;
            var dy = p.Y - (Bounds.Height / 2 - side * 0.1);
            // Floored at 1 so a pointer on the rest point doesn't divide by zero. A pointer 110 px
            // to the right gives reach 0.5 and a target of (0.55, 0); from 220 px on, the lean is
            // the full 1.1.
            var length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1);
            var reach = Math.Min(1.0, length / GazeReachDip);
            _gazeTarget = new Vector(dx / length * GazeX * reach, dy / length * GazeY * reach);
            // Frames run only while the drawn gaze has to travel.
            if (_gazeTarget != _gaze) RequestFrame();
        }

        /// <summary>
        /// Redraws her and schedules what comes next: animation frames while something is
        /// moving, otherwise a wake at her next pose.
        /// </summary>
        private void Kick()
        {
            if (_top is null) return;
            // When she stops following, the gaze snaps home instead of staying stuck in the last
            // lean.
            if (!Reacts || !FollowsPointer) _gaze = _gazeTarget = default;
            InvalidateVisual();
            var now = Now;
            if (NeedsFrames(now)) RequestFrame();
            else
            {
                _wake.Stop();
                // A face that doesn't move or isn't shown sets no timer and sleeps until a
                // property, ancestor, motion or default-level change kicks it.
                if (Moves && Shown)
                {
                    _wake.Interval = WakeAfter(now, Floats && Reacts);
                    _wake.Start();
                }
            }
        }

        /// <summary>
        /// The delay from <paramref name="now"/> to the next blink's start; a floating face
        /// wakes at least every <see cref="FloatStep"/>.
        /// </summary>
        internal static TimeSpan WakeAfter(double now, bool floating)
        {
            // 5.022 is BlinkStart × BlinkPeriod (0.93 × 5.4 s), the point in each cycle where the
            // blink starts. At now = 2.0 s the cycle is at 2.0 s, so the wake comes after 3.022 s.
            var cycleUntil = 5.022 - Frac(now / BlinkPeriod) * BlinkPeriod;
            // At or past the blink start, the next blink is a full cycle away.
            if (cycleUntil <= 0) cycleUntil += BlinkPeriod;
            var wake = TimeSpan.FromSeconds(cycleUntil);
            // A floating face can't sleep to the blink; it is woken every 33 ms so the drift stays
            // smooth.
            return floating && wake > FloatStep ? FloatStep : wake;
        }

        private void RequestFrame()
        {
            // Several kicks within one frame queue a single callback; the frame loop replaces the
            // wake timer.
            if (_frameRequested || _top is null) return;
            _frameRequested = true;
            _wake.Stop();
            _top.RequestAnimationFrame(OnFrame);
        }

        private void OnFrame(TimeSpan _)
        {
            _frameRequested = false;
            if (_top is null) return;
            // Seconds since the last frame, capped, so a long sleep doesn't jump the gaze.
            var now = Now;
            // The upper cap means the first frame after a sleep moves the gaze at most 1 −
            // e^(−0.05/0.08) ≈ 46% of the way.
            var dt = Math.Clamp(now - _lastFrame, 0, 0.05);
            _lastFrame = now;
            // This exponential ease doesn't depend on frame rate: at 60 fps (dt ≈ 0.0167 s) each
            // frame closes about 19% of the gap.
            _gaze += (_gazeTarget - _gaze) * (1 - Math.Exp(-dt / GazeEase));
            // The gaze snaps to the target below 0.005 px so the two become equal and the frames
            // stop.
            if ((_gazeTarget - _gaze).Length < 0.005) _gaze = _gazeTarget;
            Kick();
        }

        private bool NeedsFrames(double now)
        {
            if (!Moves || !Shown) return false;
            // The blink at the end of each cycle.
            if (Frac(now / BlinkPeriod) >= BlinkStart) return true;
            if (!Reacts) return false;
            var moodAge = now - _moodAt;
            return IsTalking
                || _gaze != _gazeTarget
                || Mood == FaceMood.Look
                || (Mood == FaceMood.Found && moodAge < FoundLength)
                || (Mood == FaceMood.None && moodAge < NoneLength)
                || (Mood == FaceMood.Angry && moodAge < 2 * ShakeBeat)
                || AngerAge() < 2 * ShakeBeat
                || now - _winkAt < WinkLength;
        }

        public override void Render(DrawingContext context)
        {
            var side = Math.Min(Bounds.Width, Bounds.Height);
            if (side <= 0) return;

            var pose = PoseAt(Now);
            var x = (Bounds.Width - side) / 2;
            var y = (Bounds.Height - side) / 2 + pose.FloatY;

            // The 24-unit grid is scaled to the side and then moved into place. FloatY is added
            // after centring, in control pixels.
            var transform = Matrix.CreateScale(side / 24, side / 24) * Matrix.CreateTranslation(x, y);
            if (pose.ShakeX != 0 || pose.ShakeTilt != 0)
            {
                // The shake turns the whole face about its drawn centre.
                var cx = Bounds.Width / 2;
                var cy = y + side / 2;
                // The face is rotated about its drawn centre, and the shake offset is added when
                // it is moved back.
                transform *= Matrix.CreateTranslation(-cx, -cy)
                    * Matrix.CreateRotation(Rad(pose.ShakeTilt))
                    * Matrix.CreateTranslation(cx + pose.ShakeX, cy);
            }

            using (context.PushTransform(transform))
            {
                var ink = Ink;
                // The brows follow the gaze at 45% horizontally and 35% vertically, while the eyes
                // take the full shift.
                var gaze = new Vector(_gaze.X * 0.45, _gaze.Y * 0.35 + pose.BrowDy);

                // Brows, eyes, the accent line.
                Part(context, ink, new Rect(2, 3, 5, 3), 1.0, +pose.BrowTilt, 1, 1, gaze);
                Part(context, ink, new Rect(17, 3, 5, 3), 1.0, -pose.BrowTilt, 1, 1, gaze);
                Part(context, ink, new Rect(2, 8, 5, 3), 1.0, 0, 1, pose.EyeScale, _gaze);
                Part(context, ink, new Rect(17, 8, 5, 3), 1.0, 0, 1, pose.EyeScale, _gaze);
                Part(context, Accent, new Rect(2, 13, 20, 3), 1.0, 0, 1, 1);

                // The mouth: one line, or three bouncing dashes while looking.
                switch (pose.LookSince)
                {
                    case { } since:
                    {
                        for (var i = 0; i < 3; i++)
                        {
                            // Each dash starts 0.05 s after the one before it; a dash waits flat
                            // until its own start.
                            var t = since - i * 0.05;
                            var lift = t > 0 ? Hump(Frac(t / DashBounce)) : 0.0;
                            Part(context, ink, new Rect(5 + 5.3 * i, 18, 3.4, 3), 1.5, 0, 1, 1 - 0.45 * lift);
                        }

                        break;
                    }
                    default:
                        Part(context, ink, new Rect(5, 18, 14, 3), 1.5, 0, pose.MouthX, pose.MouthY);
                        break;
                }
            }
        }

        private Pose PoseAt(double now)
        {
            var pose = new Pose { EyeScale = 1, MouthX = 1, MouthY = 1 };
            if (!Moves || !Shown) return pose;

            var cycle = Frac(now / BlinkPeriod);
            // The eyes close to 0.12 over 0.135 s (0.93 to 0.955 of the cycle), then reopen over
            // 0.243 s.
            if (cycle >= BlinkLow)
                pose.EyeScale = Lerp(BlinkScale, 1, (cycle - BlinkLow) / (1 - BlinkLow));
            else if (cycle >= BlinkStart)
                pose.EyeScale = Lerp(1, BlinkScale, (cycle - BlinkStart) / (BlinkLow - BlinkStart));
            if (!Reacts) return pose;   // the rhythm only

            // _winkAt starts at −∞, which makes since +∞ and fails the range check. Min keeps a
            // wink that overlaps a blink from opening the eyes wider than the blink does.
            if (now - _winkAt is { } since && since >= 0 && since < WinkLength)
                pose.EyeScale = Math.Min(pose.EyeScale, 1 - 0.88 * Hump(since / WinkLength));
            // The lift peaks at the middle of each 4.6 s cycle; a negative FloatY moves her up.
            if (Floats) pose.FloatY = -FloatLift * Hump(Frac(now / FloatPeriod));

            var moodAge = now - _moodAt;
            switch (Mood)
            {
                case FaceMood.Look:
                    pose.BrowDy = -LookLift * InOut(Clamp01(moodAge / 0.18));
                    // The dashes start 0.072 s after the brows begin to rise.
                    if (moodAge >= 0.072) pose.LookSince = moodAge - 0.072;   // the dashes begin after the rise
                    break;
                case FaceMood.Found when moodAge < FoundLength:
                {
                    var t = moodAge / FoundLength;
                    pose.BrowDy = -FoundLift * (t < 0.4 ? Out(t / 0.4) : 1 - Out((t - 0.4) / 0.6));
                    break;
                }
                // A quick lift with the brows worrying inward, held, then eased back.
                case FaceMood.None when moodAge < NoneLength:
                {
                    var t = moodAge / NoneLength;
                    // Over the 0.9 s the brows rise for 0.27 s, hold for 0.36 s, then ease back
                    // for 0.27 s.
                    var amount = t < 0.3 ? InOut(t / 0.3)
                        : t < 0.7 ? 1.0
                        : 1 - InOut((t - 0.7) / 0.3);
                    pose.BrowDy = -0.3 * amount;
                    pose.BrowTilt = -WorryTilt * amount;
                    break;
                }
            }

            // Anger: the brows drop and tilt, the eyes half close, the mouth narrows, and for
            // two beats the whole face shakes.
            var angerAge = Mood == FaceMood.Angry ? moodAge : AngerAge();
            if (!double.IsNaN(angerAge))
            {
                // Anger reaches its full pose 0.12 s after it starts.
                var reached = Clamp01(angerAge / AngryEase);
                pose.BrowDy = AngryDrop * reached;
                pose.BrowTilt = AngryTilt * reached;
                pose.MouthX = 1 - 0.45 * reached;
                pose.EyeScale = 0.6;
                // Anger removes the dashes, which lets the talking squash below apply again.
                pose.LookSince = null;          // the mouth levels while angry
                if (angerAge < 2 * ShakeBeat)
                {
                    var phase = Frac(angerAge / ShakeBeat);
                    // The wave goes 0 → −1 over the first quarter, −1 → +1 by three quarters, then
                    // back to 0. Two beats make a 0.64 s shake of up to 2 px and 3°.
                    var wave = phase < 0.25 ? -InOut(phase / 0.25)
                        : phase < 0.75 ? -1 + 2 * InOut((phase - 0.25) / 0.5)
                        : 1 - InOut((phase - 0.75) / 0.25);
                    pose.ShakeX = ShakeDip * wave;
                    pose.ShakeTilt = ShakeTilt * wave;
                }
            }

            // While looking, the dashes replace the mouth, so the squash is skipped.
            if (IsTalking && pose.LookSince is null)
            {
                // The mouth squashes back and forth while talking.
                var t = InOut(PingPong((now - _talkAt) / TalkHalf));
                // At each turn the mouth is 62% as wide and 55% as tall. PingPong spans two units,
                // so one back-and-forth takes 0.68 s.
                pose.MouthX *= 1 - 0.38 * t;
                pose.MouthY *= 1 - 0.45 * t;
            }

            return pose;
        }

        private static void Part(DrawingContext context, IBrush? brush, Rect rect, double radius,
            double tiltDeg, double scaleX, double scaleY, Vector shift = default)
        {
            // While a brush resource is unresolved, the part is simply not drawn.
            if (brush is null) return;
            var centre = rect.Center;
            // Scale and tilt are applied about the part's own centre, so neither moves it; the
            // shift comes last.
            var t = Matrix.CreateTranslation(-centre.X, -centre.Y)
                * Matrix.CreateScale(scaleX, scaleY)
                * Matrix.CreateRotation(Rad(tiltDeg))
                * Matrix.CreateTranslation(centre.X + shift.X, centre.Y + shift.Y);
            using (context.PushTransform(t))
            {
                context.DrawRectangle(brush, null, rect, radius, radius);
            }
        }

        private static double InOut(double t) => 0.5 - 0.5 * Math.Cos(Math.PI * t);
        private static double Out(double t) => 1 - Math.Pow(1 - t, 3);
        private static double Hump(double t) => InOut(t < 0.5 ? 2 * t : 2 - 2 * t);
        /// <summary>A triangle wave: 0 to 1 and back every two units.</summary>
        private static double PingPong(double t) => Frac(t / 2) < 0.5 ? 2 * Frac(t / 2) : 2 - 2 * Frac(t / 2);

        private static double Frac(double x) => x - Math.Floor(x);
        private static double Clamp01(double t) => Math.Clamp(t, 0, 1);
        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        private static double Rad(double deg) => deg * Math.PI / 180;
    }
}
