using System.Diagnostics;
using System.IO;
using Path = System.IO.Path;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using FenvoLia.App.Desk;
using FenvoLia.App.Platform;
using FenvoLia.App.Player;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Idle;
using FenvoLia.Core.Motion;

namespace FenvoLia.App;

/// <summary>
/// The stage itself: a transparent, borderless, topmost window whose canvas holds the pet's
/// sprite with its shadow, typing tail/head and props layers, stepped from the render loop.
/// With appMode false it is a bare probe window for <c>--clip</c>, <c>--video</c> and <c>--bar</c>.
/// </summary>
public partial class MainWindow
{
    /// <summary>A clip staged behind the one on screen until its first frame is decoded.</summary>
    sealed class PendingClip
    {
        public required MfStackedPlayer Mf { get; init; }
        public required ClipInfo Clip { get; init; }
        public string? SegmentName { get; init; }
        public int SegFrom { get; init; }
        public int SegTo { get; init; }
        public Action? Done { get; set; }
        public double Rate { get; set; }
        public int? StopAtFrame { get; set; }
        public bool? FacingRight { get; init; }
        public bool HidePropsOnCommit { get; init; }
        public InterruptLevel Level { get; init; }
    }

    /// <summary>A jump drawn by its clip; the stage moves the foot from Start to Target by the clip's progress.</summary>
    sealed record GuidedJumpState(
        Point Start,
        Point Target,
        string KindLabel,
        FootTrackInfo? FootTrack,
        bool IsClimbUp,
        int? LiftoffFrame,
        int? TouchdownFrame,
        int TrimStart,
        double ClipEndX,
        double ClipEndY,
        Action? OnTouchdown);

    static readonly nint HwndTopmost = -1;

    readonly PendingCommitDispatcher _commitDispatcher = new();
    string _clipsDir = Path.Combine(AppContext.BaseDirectory, "Clips");
    string _currentSkinId = "builtin.77art";
    int _spritePos = -1, _spriteShownFrame = -1, _lastFrame = -1;
    double _rate = 1.0;
    InterruptLevel _playLevel = InterruptLevel.None;
    /// <summary>Frames of the committed clip before this one count as a plain (None) play.</summary>
    int _interruptibleUntilFrame = -1;
    DateTime _lastStep = DateTime.UtcNow;
    double _lastRenderMs = -1;
    double _walkTarget = double.NaN;
    int _walkLastDxFrame = -1;
    double _walkSpeedDipPerSec = PetSizeDip, _walkTravelGain = WalkGain;
    readonly ScaleTransform _petScale = new(), _petBreath = new(), _petSquash = new(), _scruffBreath = new();
    readonly RotateTransform _petTilt = new(), _scruffTilt = new();
    double _shadowOpacity, _shadowTargetOpacity;
    readonly Random _jumpRng = new();
    string? _guidedSettleClip;
    bool _airLandJ3;
    string _airKindLabel = "";
    IReadOnlyList<DebugPoint> _airArcPoints = Array.Empty<DebugPoint>();
    TypingLayerVisibilityState _typingLayerVisibility = TypingLayerVisibilityState.Hidden;
    readonly Stopwatch _debugClock = Stopwatch.StartNew();
    DateTime _debugLastFrozenLogUtc;
    DispatcherTimer? _stageTick;
    double _lastTickSec = double.NaN;
    readonly Stopwatch _probeClock = new();

    /// <summary>Jump/fall snapshots for the dev panel.</summary>
    public MotionDebugTracker MotionDebug { get; } = new();

    /// <summary>Sitting, away and return detection, ticked once a second in app mode.</summary>
    public SedentaryTracker Tracker { get; } = new();
    public event Action? Ticked;
    public event Action<IdleEvent>? IdleEventRaised;
    /// <summary>True when the session locks, false when it unlocks.</summary>
    public event Action<bool>? AwayChanged;
    public int SedentaryMinutes { get; set; } = SedentaryMinutesForProbe;
    /// <summary>True while the sitting reminder must not fire (pause, sleep hours).</summary>
    public Func<bool>? SuppressSedentary { get; set; }

    /// <summary>Set by a scripted walk that must reach the screen edge: the work-area guard lets it through.</summary>
    public bool Blocked;

    public bool UserHidden => _userHidden;
    public bool Dodging => _dodging;
    public PetVisibilityState VisibilityState => new(_petVisible, _dodging, _userHidden);
    public bool HiddenByAny => VisibilityState.HiddenByAny;
    public bool IsInterrupting => _interruptingLevel != null;

    /// <summary>Facing that keeps her heading the way she looks (front) or turns her round (back).</summary>
    public bool? ApproachFront => FacingRight;
    public bool? ApproachBack => !FacingRight;

    public MainWindow(bool appMode)
    {
        _appMode = appMode;
        Title = "FenvoLia";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Manual;
        Width = Height = PetSizeDip * 1.5;

        Placeholder = new Ellipse { Width = 24, Height = 24, Fill = Brushes.Gray, Visibility = appMode ? Visibility.Collapsed : Visibility.Visible };
        Bar = new Rectangle { Width = 40, Height = 80, Fill = Brushes.White };
        BarStage = new Canvas { Background = Brushes.Black, Visibility = Visibility.Collapsed };
        BarStage.Children.Add(Bar);
        Video = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform };
        MfFrame = new Image { Stretch = Stretch.Uniform, Effect = new StackedAlphaEffect() };
        VideoStage = new Grid { Visibility = Visibility.Collapsed };
        VideoStage.ColumnDefinitions.Add(new ColumnDefinition());
        VideoStage.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(MfFrame, 1);
        VideoStage.Children.Add(Video);
        VideoStage.Children.Add(MfFrame);
        // Shadow under everything, the tail behind the body, the head and props in front, the
        // pick photo on top.
        PetShadow = new Ellipse
        {
            Width = PetSizeDip * 0.62, Height = PetSizeDip * 0.14, Opacity = 0, Visibility = Visibility.Collapsed,
            Fill = new RadialGradientBrush(Color.FromArgb(90, 0, 0, 0), Color.FromArgb(0, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        TypingTailImage = new Image { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        PetImage = new Image { Stretch = Stretch.Fill };
        TypingHeadImage = new Image { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        PropsImage = new Image { Visibility = Visibility.Collapsed, Opacity = 0, IsHitTestVisible = false };
        ScruffImage = new Image { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        PetCanvas = new Canvas { Visibility = appMode ? Visibility.Visible : Visibility.Collapsed };
        foreach (UIElement layer in new UIElement[] { PetShadow, TypingTailImage, PetImage, TypingHeadImage, PropsImage, ScruffImage })
            PetCanvas.Children.Add(layer);
        Frame = new Image { Stretch = Stretch.None, Visibility = Visibility.Collapsed };
        var root = new Grid();
        foreach (UIElement layer in new UIElement[] { Placeholder, BarStage, VideoStage, PetCanvas, Frame })
            root.Children.Add(layer);
        Content = root;
        RenderOptions.SetBitmapScalingMode(PetImage, BitmapScalingMode.HighQuality);

        PetImage.MouseLeftButtonDown += OnPetMouseDown;
        PetImage.MouseMove += OnPetMouseMove;
        PetImage.MouseLeftButtonUp += OnPetMouseUp;
        PetImage.MouseRightButtonUp += (_, e) => { e.Handled = true; PetRightClicked?.Invoke(); };

        if (!appMode)
        {
            StartProbeMode(Environment.GetCommandLineArgs());
            return;
        }
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _stageTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stageTick.Tick += (_, _) => OnStageTick();
        _stageTick.Start();
    }

    // ---- render loop ----

    [DllImport("dwmapi.dll")]
    static extern int DwmFlush();

    /// <summary>CompositionTarget.Rendering: one stage step per composed frame.</summary>
    void OnRendering(object? sender, EventArgs e)
    {
        var time = e is RenderingEventArgs re ? re.RenderingTime : _debugClock.Elapsed;
        // WPF can raise Rendering more than once for the same frame; only a new frame time steps.
        if (_hasLastRenderingTime && time == _lastRenderingTime) return;
        _hasLastRenderingTime = true;
        _lastRenderingTime = time;
        double ms = time.TotalMilliseconds;
        double? dt = _lastRenderMs >= 0 ? Math.Clamp((ms - _lastRenderMs) / 1000.0, 0, 0.05) : null;
        _lastRenderMs = ms;
        // A suspended session or a hidden pet steps nothing; showing her again re-hooks the loop.
        if (_suspended || (_appMode && HiddenByAny))
        {
            CompositionTarget.Rendering -= OnRendering;
            _renderingHooked = false;
            _hasLastRenderingTime = false;
            _lastRenderMs = -1;
            return;
        }
        if (!_appMode)
            StepProbe(dt ?? 0);
        StepStage(dt);
        if (_useDwm) DwmFlush();
    }

    // ---- visibility ----

    /// <summary>Show the window when the pet is shown and nothing hides her; hide it otherwise.</summary>
    void UpdatePetVisibility()
    {
        if (_petVisible && !HiddenByAny)
        {
            if (Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Visible;
                _hasLastWinPhys = false;
            }
            PlaceWindow();
            EnsureRendering();
        }
        else if (Visibility == Visibility.Visible)
        {
            Visibility = Visibility.Hidden;
        }
        UpdatePetShadow();
        SyncLivingBreath();
    }

    public void SetUserHidden(bool hidden)
    {
        _userHidden = hidden;
        if (hidden) AbortDrag();
        UpdatePetVisibility();
    }

    /// <summary>Hide while a fullscreen app or a presentation is up.</summary>
    public void SetDodging(bool dodging)
    {
        _dodging = dodging;
        if (dodging) AbortDrag();
        UpdatePetVisibility();
    }

    /// <summary>Screen bounds of the drawn body (DIP), or null when she is not on screen.</summary>
    public Rect? VisiblePetBoundsDip()
    {
        if (!_petVisible || HiddenByAny || _clip == null) return null;
        double d = Dip, sx = Math.Abs(_petScale.ScaleX), sy = _petScale.ScaleY;
        // Mirroring flips the body about the anchor, so the anchor's distance from the left edge
        // becomes its distance from the right edge.
        double ax = _petScale.ScaleX < 0 ? _clip.Width - _clip.AnchorX : _clip.AnchorX;
        return new Rect(FootX - ax * d * sx, FootY - _landingLiftDip - _clip.FootY * d * sy,
            _clip.Width * d * sx, _clip.Height * d * sy);
    }

    /// <summary>Fade to <paramref name="ghostOpacity"/> and let clicks through while the cursor is over her.</summary>
    public void SetGhostPassThrough(bool ghost, double ghostOpacity = 0.08)
    {
        if (_ghostPassThrough == ghost) return;
        _ghostPassThrough = ghost;
        BeginAnimation(OpacityProperty, new DoubleAnimation(ghost ? ghostOpacity : 1.0, TimeSpan.FromMilliseconds(ghost ? 140 : 180)));
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == 0) return;
        int ex = GhostGetWindowLong(hwnd, GhostGwlExStyle);
        int want = ghost ? ex | GhostWsExTransparent : ex & ~GhostWsExTransparent;
        if (want != ex) GhostSetWindowLong(hwnd, GhostGwlExStyle, want);
    }

    /// <summary>Turn toward <paramref name="x"/> when <paramref name="turn"/> holds.</summary>
    public void FaceTowards(bool turn, double x)
    {
        if (turn) Face(x > FootX);
    }

    public void StartCompositeTrack(string id) => WarmWholeClip(id);

    // ---- ticks: sitting, away, heartbeat ----

    void OnStageTick()
    {
        double now = MonotonicSeconds();
        double elapsed = double.IsNaN(_lastTickSec) ? 0 : now - _lastTickSec;
        _lastTickSec = now;
        int? target = SuppressSedentary?.Invoke() == true ? null : SedentaryMinutes;
        // Sleep hours reach the stage only inside SuppressSedentary, so a suppressed target stands for them.
        var sample = new IdleSample(elapsed, Win32Signals.IdleSeconds(), !_sessionLocked && !_suspended,
            Win32Signals.IsFullscreenOrPresenting(), target, target == null);
        foreach (var ev in Tracker.Tick(sample))
        {
            ProbeLog.Write($"idle event {ev} sedentary={Tracker.SedentarySeconds / 60:0}m");
            IdleEventRaised?.Invoke(ev);
        }
        Ticked?.Invoke();
    }

    /// <summary>Last input (Unix ms) and an activity score for the presence heartbeat: 0 away, 1 around, 2 busy at the screen.</summary>
    public (long LastInput, int Score) ActivityForHeartbeat()
    {
        double idle = Win32Signals.IdleSeconds() ?? Tracker.IdleSeconds;
        long last = DateTimeOffset.UtcNow.AddSeconds(-idle).ToUnixTimeMilliseconds();
        int score = _sessionLocked || !Tracker.ScreenAvailable || idle >= SedentaryTracker.AwayResetThreshold ? 0
            : Tracker.IsSeriouslyUsing ? 2 : 1;
        return (last, score);
    }

    void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        bool? away = e.Reason switch
        {
            SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect => true,
            SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect => false,
            _ => null,
        };
        if (away is not { } a || a == _sessionLocked) return;
        Dispatcher.InvokeAsync(() =>
        {
            _sessionLocked = a;
            ProbeLog.Write($"session {(a ? "locked" : "unlocked")}");
            AwayChanged?.Invoke(a);
        });
    }

    void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode is not (PowerModes.Suspend or PowerModes.Resume)) return;
        Dispatcher.InvokeAsync(() =>
        {
            _suspended = e.Mode == PowerModes.Suspend;
            ProbeLog.Write($"power {e.Mode}");
            if (!_suspended && _petVisible) EnsureRendering();
        });
    }

    // ---- interrupt completions ----

    /// <summary>The interrupted motion reached its exit; a newer interrupt or motion makes this one stale.</summary>
    void GotoExitDone(int gen, Action onExit)
    {
        if (gen != _interruptGen) return;
        _interruptingLevel = null;
        onExit();
    }

    /// <summary>An interrupted walk has sat down.</summary>
    void SitThenExit(int gen, Action onExit) => GotoExitDone(gen, onExit);

    /// <summary>A reversed posture transition is back at its source pose.</summary>
    void RewindDone(Action<bool> onSettled, PlaybackSlice pb, int activeStart, int gen)
    {
        if (gen != _interruptGen) return;
        _interruptingLevel = null;
        ProbeLog.Write($"posture reversal {pb.ClipId} rewound {pb.CurrentFrame} -> {CurrentFrame}");
        onSettled(CurrentFrame <= activeStart + 1.5);
    }

    /// <summary>A posture transition that could not rewind has played on to its end pose.</summary>
    void FwdDone(Action<bool> onSettled, PlaybackSlice pb, int activeEnd, int gen)
    {
        if (gen != _interruptGen) return;
        _interruptingLevel = null;
        ProbeLog.Write($"posture reversal {pb.ClipId} finished forward {pb.CurrentFrame} -> {activeEnd}");
        onSettled(false);
    }

    // ---- walking ----

    void StartWalk(ClipInfo? walkOut, ClipInfo? runInfo, string defaultWalkId, string runClipId, double targetX,
        Action? done, bool sitAtEnd, bool? endFacingRight, double? targetY)
    {
        // A RetargetWalk while she stood up replaces the whole arrival, as it does mid-walk.
        if (_pendingStandWalkTarget is { } pendingX && (pendingX != targetX || _pendingStandWalkDone != done))
            (targetX, done, sitAtEnd, endFacingRight) = (pendingX, _pendingStandWalkDone, false, null);
        _pendingStandWalkTarget = null;
        _pendingStandWalkDone = null;
        double distance = Math.Abs(targetX - FootX);
        bool right = distance > 0.5 ? targetX > FootX : FacingRight;
        void Arrive()
        {
            if (sitAtEnd) { PlaySitDown(done, right, endFacingRight); return; }
            if (endFacingRight is { } end) Face(end);
            done?.Invoke();
        }
        // Same tier as RetargetWalk: a run from 2.5 bodies away.
        var clip = runInfo != null && distance >= PetSizeDip * 2.5 ? runInfo : walkOut ?? Clips[defaultWalkId];
        double rate = 1.0;
        if (clip?.Walk is { } walk)
        {
            var (cycleMult, gain) = TypingSpot.ResolveWalkGait(clip.Id);
            int cycleFrames = walk.CycleFrames(clip.Frames);
            rate = TypingSpot.WalkRateForDistance(distance, cycleMult, Dip, walk.Cycle, cycleFrames, clip.Fps, gain);
            double speed = TypingSpot.WalkSpeedDipPerSec(rate, Dip, walk.Cycle, cycleFrames, clip.Fps, gain);
            if (speed > 0) _walkSpeedDipPerSec = speed;
            _walkTravelGain = gain;
        }
        _walkStartY = FootY;
        _walkTargetY = targetY ?? FootY;
        // A change of height is ramped over the last body length of the walk, however short.
        _walkRampDist = Math.Abs(_walkTargetY - FootY) > 0.5 ? Math.Clamp(distance, 0.5, PetSizeDip) : 0;
        _walkLastDxFrame = -1;
        _walkDone = Arrive;
        _walkTarget = targetX;
        ProbeLog.Write($"walk {clip?.Id ?? defaultWalkId} {FootX:F0}->{targetX:F0} rate={rate:0.00}{(sitAtEnd ? " sit" : "")}");
        Play(clip?.Id ?? defaultWalkId, null, rate, right);
        EnsureRendering();
    }

    // ---- jumps and falls ----

    /// <summary>Procedural leap from the foot to the jump target set by JumpToCore, after an optional crouch.</summary>
    void Jump(double riseBodies, JumpPlan plan, bool midAir, bool toWindow, bool preferSmallHop, bool isFlatHop, bool fastHop)
    {
        string label = $"{plan.Kind}{(isFlatHop ? " flat" : "")}{(toWindow ? " window" : "")}{(preferSmallHop ? " tier" : "")} rise={riseBodies:0.00}";
        double clearance = Math.Max(0, plan.ApexAboveHigher) * PetSizeDip;
        double air = fastHop ? Math.Min(plan.Air, 0.45) : plan.Air;
        bool apexPose = plan.Kind == JumpKind.Big && !midAir && !isFlatHop && HasClip("j2");
        void Launch()
        {
            if (apexPose) Play("j2", null, 1.0);
            LaunchArc(label, clearance, air, fastHop ? 0 : plan.LandSettle);
        }
        if (!plan.Crouch || midAir || fastHop)
        {
            Launch();
            return;
        }
        double lo = Math.Min(MotionParams.JumpAnticipationMinSeconds, MotionParams.JumpAnticipationMaxSeconds);
        double hi = Math.Max(MotionParams.JumpAnticipationMinSeconds, MotionParams.JumpAnticipationMaxSeconds);
        Wait(lo + (hi - lo) * _jumpRng.NextDouble(), Launch, p => Squash(p));
    }

    /// <summary>After the j1 aim clip: leap to the target on a ballistic arc a small hop high, landing with j3 when set.</summary>
    void LandGoodJump()
    {
        double clearance = MotionParams.JumpSmallApexBodies * PetSizeDip;
        double apex = Math.Min(FootY, _airTo.Y) - clearance;
        // Time up to the apex plus time down from it under the stage's gravity.
        double air = Math.Sqrt(2 * (FootY - apex) / Gravity) + Math.Sqrt(2 * (_airTo.Y - apex) / Gravity);
        LaunchArc("aim j1", clearance, air, 0);
    }

    /// <summary>
    /// Fly the arc from the foot to <c>_airTo</c>; the touchdown callback fires on landing, then a
    /// j3 landing clip or a squash settle, then idle (or the request deferred while airborne) and done.
    /// </summary>
    void LaunchArc(string label, double clearanceDip, double airSeconds, double settleSeconds)
    {
        Squash(0);
        var done = _airDone;
        var touchdown = _airTouchdown;
        _airTouchdown = null;
        _airFrom = new Point(FootX, FootY);
        _airArcHeight = JumpGeometry.ArcHeight(_airFrom.Y, _airTo.Y, clearanceDip);
        _airApex = Math.Min(_airFrom.Y, _airTo.Y) - clearanceDip;
        _airDur = Math.Max(0.1, airSeconds);
        _airT = 0;
        _airFall = false;
        _airKindLabel = label;
        _airArcPoints = MotionDebugTracker.SampleArcPoints(_airFrom.X, _airFrom.Y, _airTo.X, _airTo.Y, _airArcHeight);
        void Settled()
        {
            if (!TryConsumeDeferredAfterLand()) Idle();
            done?.Invoke();
        }
        _airDone = () =>
        {
            touchdown?.Invoke();
            if (_airLandJ3 && HasClip("j3"))
            {
                _airLandJ3 = false;
                Play("j3", Settled);
                return;
            }
            if (settleSeconds > 0)
            {
                Squash(1);
                Wait(settleSeconds, () => { Squash(0); Settled(); }, p => Squash(1 - p));
                return;
            }
            Settled();
        };
        _air = true;
        _lastStep = DateTime.UtcNow;
        UpdatePetShadow();
        EnsureRendering();
        StageVisualChanged?.Invoke();
    }

    /// <summary>Jump with a clip that draws the leap itself; the stage carries the foot to the target by the clip's progress.</summary>
    void PlayGuidedJump(ClipInfo clip, bool cleanSit, double rate = 1.0, double? desiredArcSeconds = null)
    {
        bool up = _airTo.Y < FootY;
        bool right = JumpGeometry.ResolveLeapFacingRight(FacingRight, _airTo.X - FootX);
        double endX = JumpGeometry.EffectiveClipEndOffsetX(clip, right, Dip);
        double rise = clip.ClipRisePx is { } rp and > 0 ? rp * Dip : Math.Abs((clip.FullEndOffsetY ?? 0) * Dip);
        var done = _airDone;
        _airDone = null;
        int gen = ++_guidedGen;
        _guidedTouchdownFired = false;
        _guided = new GuidedJumpState(new Point(FootX, FootY), _airTo, (up ? "guided up " : "guided down ") + clip.Id,
            clip.FootTrack, up, clip.LiftoffFrame, clip.TouchdownFrame, clip.TrimStart, endX, up ? -rise : rise, _airTouchdown);
        _airTouchdown = null;
        // A desired arc time sets the rate that plays liftoff..touchdown in that time.
        if (desiredArcSeconds is { } arc && arc > 0 && clip.Fps > 0)
        {
            int span = (clip.TouchdownFrame ?? Math.Max(0, clip.Frames - 18)) - (clip.LiftoffFrame ?? 0);
            if (span > 0) rate = Math.Clamp(span / (clip.Fps * arc), 0.5, 2.5);
        }
        ProbeLog.Write($"guided jump {clip.Id} to=({_airTo.X:F0},{_airTo.Y:F0}) rate={rate:0.00}");
        Play(clip.Id, () =>
        {
            if (gen != _guidedGen || _guided is not { } g) return;
            if (!_guidedTouchdownFired)
            {
                _guidedTouchdownFired = true;
                g.OnTouchdown?.Invoke();
            }
            _guided = null;
            MoveFoot(g.Target.X, g.Target.Y);
            string? settle = _guidedSettleClip;
            _guidedSettleClip = null;
            void Finish()
            {
                if (!TryConsumeDeferredAfterLand() && cleanSit) Idle();
                done?.Invoke();
            }
            if (settle != null) Play(settle, Finish);
            else Finish();
        }, rate, right);
        UpdatePetShadow();
    }

    /// <summary>Landed from a fall: the landing clip (or a standing pose), then done, or idle without one.</summary>
    void DismountWithStand(Action? done)
    {
        Squash(0);
        Tilt(0);
        var land = Clips.ResolveV5("fall.land", "fallland", ProbeLog.Write);
        if (land != null)
        {
            Play(land.Id, () => { if (done != null) done(); else Idle(); },
                land.IsV5 ? land.EffectiveV5Rate : 1.0, level: InterruptLevel.Physical);
            return;
        }
        string stand = ResolveV5ClipId("tr.sitToStandR", "sittostand") ?? "sittostand";
        if (done == null || !HasClip(stand))
        {
            Idle();
            done?.Invoke();
            return;
        }
        HoldLastFrameOf(stand, InterruptLevel.Physical);
        done();
    }

    // ---- pointer ----

    Point PointToScreenDip(MouseEventArgs e)
    {
        var px = PointToScreen(e.GetPosition(this));
        double scale = Screens.Scale(this);
        return new Point(px.X / scale, px.Y / scale);
    }

    void OnPetMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressAt is not { } press || e.LeftButton != MouseButtonState.Pressed) return;
        var at = PointToScreenDip(e);
        if (!_dragging)
        {
            if ((at - press).Length < DragThreshold || HiddenByAny || CanPick?.Invoke() == false) return;
            _dragging = true;
            StopMotion();
            _clipDone = null;
            if (!ShowScruffPhotoIfAvailable() && HasClip("j06f"))
            {
                int hold = Clips["j06f"]?.HoldFrame ?? 228;
                PlayRange("j06f", hold, hold, () => { }, level: InterruptLevel.Physical);
            }
            ProbeLog.Write($"picked at ({FootX:F0},{FootY:F0})");
            PetPicked?.Invoke();
        }
        // The dangling photo swings against the drag's horizontal speed.
        long now = Stopwatch.GetTimestamp();
        double sec = (now - _lastDragTicks) / (double)Stopwatch.Frequency;
        if (sec > 0.001)
            _scruffDragTilt = Math.Clamp(_scruffDragTilt - (at.X - _lastDragX) / sec * 0.012, -16, 16);
        _lastDragX = at.X;
        _lastDragTicks = now;
        _pressAt = at;
        MoveFoot(FootX + (at.X - press.X), FootY + (at.Y - press.Y));
        e.Handled = true;
    }

    void OnPetMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_appMode) return;
        bool dragged = _dragging;
        bool pressed = _pressAt != null;
        _pressAt = null;
        _dragging = false;
        if (PetImage.IsMouseCaptured) PetImage.ReleaseMouseCapture();
        e.Handled = true;
        if (dragged)
        {
            HideScruffPhoto();
            Tilt(0);
            UpdatePetShadow();
            ProbeLog.Write($"dropped at ({FootX:F0},{FootY:F0})");
            if (PetDropped != null) PetDropped();
            return;
        }
        if (!pressed) return;
        // The head is the upper half of the body above the foot line.
        bool head = _clip != null && e.GetPosition(PetImage).Y < _clip.FootY * Dip * 0.5;
        PetTapped?.Invoke(head);
    }

    // ---- probe modes: --clip, --video, --bar ----

    void StartProbeMode(string[] args)
    {
        string? After(string flag)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
        }
        _useDwm = args.Contains("--dwm");
        var work = Screens.Primary(Screens.Scale(this));
        Left = work.Left + work.Width * 0.25;
        Top = work.Top + work.Height * 0.25;
        if (args.Contains("--bar"))
        {
            Width = work.Width * 0.5;
            Height = 120;
            BarStage.Visibility = Visibility.Visible;
            Placeholder.Visibility = Visibility.Collapsed;
        }
        else if (After("--video") is { } video && File.Exists(video))
        {
            Width = work.Width * 0.5;
            Height = work.Height * 0.5;
            VideoStage.Visibility = Visibility.Visible;
            Placeholder.Visibility = Visibility.Collapsed;
            Video.Source = new Uri(Path.GetFullPath(video));
            Video.MediaEnded += (_, _) => { Video.Position = TimeSpan.Zero; Video.Play(); };
            Video.Play();
            // Beside the raw file, the same file decoded as a stacked-alpha clip.
            _mf = new MfStackedPlayer(Path.GetFullPath(video), true, 0, int.MaxValue, false);
        }
        else if (After("--clip") is { } clip)
        {
            if (Directory.Exists(clip))
            {
                // A folder of PNG frames: the frame-player throughput probe.
                var rest = args.SkipWhile(a => a != clip).Skip(1).ToArray();
                string mode = rest.Length > 0 && !rest[0].StartsWith("--", StringComparison.Ordinal) ? rest[0] : "decoded";
                double fps = rest.Length > 1 && double.TryParse(rest[1], out var f) && f > 0 ? f : 60;
                _player = new FramePlayerProbe(clip, mode, fps);
                Width = _player.PixelWidth;
                Height = _player.PixelHeight;
                Frame.Visibility = Visibility.Visible;
                Placeholder.Visibility = Visibility.Collapsed;
                ProbeLog.Write($"probe {mode} {_player.FrameCount} frames {_player.PixelWidth}x{_player.PixelHeight} resident={_player.ResidentBytes}");
            }
            else
            {
                // A clip id from the bundled clips, shown as the stage shows it.
                _petVisible = true;
                FootX = work.Left + work.Width * 0.5;
                FootY = work.Bottom;
                Play(clip);
                UpdatePetVisibility();
            }
        }
        _probeClock.Start();
        EnsureRendering();
    }

    /// <summary>One probe frame: move the bar, present the frame player, step the stacked decoder.</summary>
    void StepProbe(double dt)
    {
        _ticks++;
        if (BarStage.Visibility == Visibility.Visible)
        {
            // One bar width per 60 Hz frame makes judder easy to see.
            _barX = (_barX + Bar.Width * 60 * dt) % Math.Max(1, BarStage.ActualWidth);
            Canvas.SetLeft(Bar, _barX);
            Canvas.SetTop(Bar, (BarStage.ActualHeight - Bar.Height) / 2);
        }
        if (_player?.NextFrame() is { } frame)
            Frame.Source = frame;
        if (_clip == null && _mf != null)
        {
            if (MfFrame.Source == null && _mf.TryPresentFirstFrame(null, null))
                MfFrame.Source = _mf.Bitmap;
            else if (MfFrame.Source != null)
                _mf.Present(dt * 60);
        }
        if (_probeClock.Elapsed.TotalSeconds >= 5)
        {
            string frames = _player != null ? $" shown={_player.FramesShown} skipped={_player.FramesSkipped}" : "";
            ProbeLog.Write($"probe {_ticks / _probeClock.Elapsed.TotalSeconds:0.0} fps{(_useDwm ? " dwm" : "")}{frames}");
            _ticks = 0;
            _probeClock.Restart();
        }
    }
}
