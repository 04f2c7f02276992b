/*
 * Runs the pet's self-started play and the cursor-chase wand on top of the stage window and the
 * desk companion. The constructor hands the desk a set of delegates (autonomous pick, landing,
 * typing holds, cleanup, wand state) and subscribes to stage, furniture, hook and timer events, so
 * most control enters through those callbacks rather than through direct calls. Autonomous() picks
 * a behaviour from one random roll, and only while the Free gate holds. The hang-exit,
 * module-cancel and wand start/stop paths share the perch-hang state, its epoch counter and the
 * Esc hotkey field. Hide or exit runs the cleanup path, and closing the stage window runs Dispose,
 * which stops the wand and releases the hotkey.
 */
using System;
using FenvoLia.App.Platform;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoLia.Core.Motion;
using FenvoLia.Core.Reminders;

namespace FenvoLia.App.Desk;

/// <summary>
/// Idle "ecosystem": fires on its own after a stretch of no interaction.
/// Strolls along the desk floor, hops between tree perches, visits the den,
/// jumps up onto a window, pushes a desktop icon, hops along nearby UI text
/// lines, or plays with the tree ball when it sits on the mid-tier branch.
/// Also hosts the cursor-chase wand, which the pet menu can toggle on for a
/// few seconds and Escape stops.
/// </summary>
internal sealed partial class Playground
{
    private readonly MainWindow _stage;
    private readonly DeskCompanion _desk;
    private readonly Furniture _f;
    private readonly Func<bool> _isPro;
    private readonly Func<IReadOnlyCollection<string>> _ownedItems;

    /// <summary>
    /// Read by NeedsPerchRenderTick to keep frames coming while the window tracks the pet; the
    /// hang-exit and climb paths below clear it before snapping the foot to the perch top.
    /// </summary>
    private bool _perchFollowActive;
    private double _perchTargetOffsetX;
    private int _diagPerchDragCount;
    private bool _typingGatedAirborneLogged;

    // Mochi Wand — cursor plaything spawned beside the cat.
    private readonly Window _wand;
    private readonly TextLineHopper _lineHopper;
    private readonly DesktopIconPusher _iconPusher;
    private readonly ProgressBarWatcher _progressWatcher;
    private readonly TaskbarAlertWatcher _taskbarWatcher;
    private uint _followLastInputTick;
    private double _lastAudioPollAt;
    private bool _audioSwayActive;
    private bool _audioStartleTiltActive;
    // Minimize-pause: holistic play-pausing (MotionParams §Minimize-pause).
    private bool _minimizePauseActive;
    private int _minimizePauseGen;
    private DispatcherTimer? _minimizePauseTimer;
    private bool _treeBallPlayActive;
    private int _treeBallPlayEpoch;
    private Surfaces.Spot? _perch;
    private Rect _perchBounds;
    private DateTime _perchSince;
    private bool _perchSlept;
    /// <summary>
    /// Free and FreeForCompanion both require Perched, so Hanging or Climbing blocks every
    /// autonomous pick until a hang exit resets it.
    /// </summary>
    private PerchHangState _perchHang;
    /// <summary>
    /// Each hang or climb completion callback captures this value and does nothing if it has
    /// changed by the time the clip ends, so a newer hang transition silently cancels an older
    /// one's follow-up.
    /// </summary>
    private int _perchHangEpoch;
    private double _perchHangStartedAt;
    private double _perchLastMoveAt;
    private double _perchLastPollAt;
    private double _perchDragAccum;
    private Point _perchClimbOrigin;
    private HotKey? _wandEscHotKey;
    /// <summary>
    /// Hotkey id paired with VkEscape and a zero modifier mask when the Esc hotkey is built in
    /// RegisterWandEscape.
    /// </summary>
    private const int HotKeyIdWandEsc = 0x5159;
    private const uint VkEscape = 0x1B;
    private bool _wandOn;
    private bool _wandSuppressedByShortcut;
    private uint _wandArmLastInputTick;
    private readonly CursorPlayGate _cursorGate;
    private Playground.CursorPhase _cp;
    private int _cpEpoch;
    private int _chaseLeft;
    private double _stareUntil;
    private Point _stareAt;
    private bool _cpForced;
    private readonly bool _devCommands;
    // Reactive typing (CatCode): see CompanionPlan.md and the Typing* fields.
    private bool _typingLayeredActive;
    private bool _typingLayersFallbackLogged;
    private bool _typingTailFadeActive;
    private (string TailClipId, double Rate, int QuietLimit, int ForkEvery, bool Snap, double StepMoveTime, int PauseFrame, Action? OnComplete)? _typingNoTailPlayback;
    private uint _typingPrevLayerKeyTick;
    private bool _typingForced;
    private Nudge? _deferredNudge;
    private Nudge? _nudgeAfterLeave;
    private bool _typingPawsOn;
    private bool _typingBlinking;
    private int _typingBlinkEpoch;
    private bool _typingWaking;
    private bool _typingPreempting;
    private int _typingPreemptEpoch;
    private bool _typingRaised;
    private double? _typingFloorRestoreY;
    private bool _typingWrapping;
    private InterruptLevel _typingWrapLevel;
    private Action? _typingWrapOnReleased;
    // Dequeue order when blink overlay finishes: (clip, retreatClip, rewindFrom).
    private (string Clip, string? RetreatClip, int RewindFrom)? _typingAfterBlink;
    private TypingEvent? _typingSwitchAfterPawsOn;
    private MouseScrubTracker _mouseScrub;
    private double _typingLoopCursorFrame;
    private bool _typingOnLoopSegment;
    private bool _typingScrubbing;
    private bool _typingScrubReturning;
    private Action? _typingScrubReturnDone;
    private int _typingScrubReturnEpoch;
    private int _typingEpoch;
    private int _typingPawCount;
    private string? _lastForcedBlockReason;
    private int _quietTimeBlockedCount;
    private bool _lastTypingMouseDown;
    private bool _diagWaitFirstScrub;
    private int _diagFrameCount;
    private string? _lastPersonaKey;
    private string? _forcedPersonaKey;
    private const double TypingStrikeRightRate = 1.8;
    private const double TypingStrikeRightFastRate = 2.2;
    private const double TypingStrikeLeftRate = 2.2;
    private const double TypingStrikeLeftFastRate = 2.5;
    private const double TypingPawsRate = 2.5;
    private const double TypingSwitchRate = 2.5;
    private const double TypingMouseClickRate = 2.5;
    private const double TypingTapKeyRate = 2.5;
    // Perch stand-up grace — applies to wand chase lifting off a perch ledge too.
    private DateTime _wandStandGraceUntil = DateTime.MinValue;
    private const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11;
    /// <summary>
    /// Win32 extended-window-style index and flags that are ORed onto the wand window once its
    /// handle exists.
    /// </summary>
    private const int WandGwlExStyle = -20;
    private const int WandWsExTransparent = 0x00000020, WandWsExToolWindow = 0x00000080, WandWsExNoActivate = 0x08000000;
    private readonly Image _wandImage;

    private readonly WebElementScanner _webScanner = new();
    private readonly WebPlayOverlay _webOverlay = new();
    private readonly WebPlayScheduler _webScheduler = new();
    private bool _webPlayActive;
    private bool _webPlayInWaitingOrHolding;
    private int _webPlayGen;
    private DispatcherTimer? _webPlayTimer;
    private WebPlayPlan? _webActivePlan;
    private WebElementScanner.ScanResult? _webActiveScan;
    private AutomationElement? _webActiveTargetElement;
    private bool _webSessionProbeInFlight;
    private double _webLastSessionProbeAt;
    private double _webLastFullScanAt = -1e9;
    private double _webLastReactivePollAt = -1e9;
    private WebElementRect? _webLastSelection;
    private double _webLastScrollChangedAt = -1e9;
    private double _webSelectionStableSince;
    private WebElementRect? _webPerchedLine;
    private bool _webReactiveProbeInFlight;
    private double? _webLastScrollPercent;
    private double _webRecentScrollDeltaY;
    private double _webLastClickAt = -1e9;
    private WebGeoPoint? _webLastClickDip;
    private double? _webScrollOnlyReadingSince;
    private bool _webLastMouseLeftDown;

    private readonly PerchFollowSpring _perchSpring = new(0.018, 0.055);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);
    private const int QunsAcceptsNotifications = 5;
    private readonly double[] _diagPerchDragMs = new double[300];
    private double _diagPerchDragWindowStart = double.NaN;
    private IntPtr _devSceneWindowHwnd = IntPtr.Zero;
    /// <summary>
    /// Reflects only the visible wand flag; the desk's IsWandActive delegate, set in the
    /// constructor, also counts a running manual session.
    /// </summary>
    public bool WandActive => _wandOn;   // cursor-chase wand, or a Mochi Wand prop play

    // Self-driving: two timers — perch removal, and the wand if it ever strays on screen.
    private readonly Random _rng = new();
    /// <summary>
    /// Polls every 220 ms; unlike the wand, typing and ambient timers, the constructor does not
    /// start it.
    /// </summary>
    private readonly DispatcherTimer _perchWatch = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private readonly WindowLocationHook _perchHook = new();
    /// <summary>
    /// Runs at 50 ms, about 20 ticks per second, and is started in the constructor.
    /// </summary>
    private readonly DispatcherTimer _wandPoll = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly SystemAudioMeter _audioMeter = new();
    private readonly AudioReactionPlanner _audioPlanner = new();
    private readonly WatchWritingPlanner _watchWritingPlanner = new();
    private readonly PureKeyboardTickTracker _watchKeyTracker = new();
    // Per-tick scratch — sized to the stripped probe list, never the platform pool.
    private readonly (int Vk, bool IsDown, bool IsToggle)[] _watchKeyScratch =
        new (int, bool, bool)[WatchKeyboardProbeVks.Length];
    private readonly FollowWindowPlanner _followWindowPlanner = new();
    private readonly WindowShakeDetector _perchShake = new();
    private readonly DispatcherTimer _ambientPoll = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly TreeBallHitTracker _ballHits = new(null);
    private TimeSpan _perchMax = PerchMax;
    private DateTime _nextPaw = DateTime.MinValue;
    private DateTime _modsSince = DateTime.MaxValue;  // MaxValue = no off-tree modifier held
    /// <summary>
    /// Start and Stop report whether the session state actually changed; StopManualWand and
    /// CleanupForHideOrExit use Stop's result to decide whether to raise ManualWandStateChanged.
    /// </summary>
    private readonly TimedWandSession _manualWand = new();
    private DateTime _wandOffAt = DateTime.MinValue;  // wand hides this long after leaving (handoff to chase)
    private DateTime _lastPounce = DateTime.MinValue;

    /// <summary>
    /// Single session clock: every "now" value in this class is seconds since construction, and the
    /// cursor gate reads its starting point from it.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CursorWatcher _cursor = new(MainWindow.PetSizeDip);
    private readonly TypingCompanion _typing = new();
    private readonly TypingLayerClocks _typingLayerClocks = new(null, 8607638311524001537UL);
    private double _typingTailFadeStart = double.NaN;
    private double _typingTailFadeDur = 0.25;
    private double _typingHoverWaitStartedAt = double.NaN;
    private TypingLoopPhase _typingPrevLoopPhase = TypingLoopPhase.HoverWait;
    private double _typingSessionStartedAt = double.NaN;
    /// <summary>
    /// Interval is one second divided by the watch rate; a rate of 20 would give a 50 ms tick.
    /// </summary>
    private readonly DispatcherTimer _typingPoll = new() { Interval = TimeSpan.FromMilliseconds(1000.0 / MotionParams.TypingWatchHz) };
    private bool _typingOn = true;
    private readonly Queue<(string ClipId, InterruptLevel Level, Action? OnReleased)> _typingWrapQueue = new();
    /// <summary>
    /// Starts at positive infinity, so any "now has reached the next blink" comparison is false
    /// until a real time is stored.
    /// </summary>
    private double _nextTypingBlinkAt = double.PositiveInfinity;
    private double _lastScrubStepAt = double.NaN;

    // Movement realism (CompanionPlan §4.3) diagnostics:
    // -Ins ι gait/switch matrix, -Ins θ wake roll-stand / cooldown, -Ins κ dash shunt.
    private double _lastScrubCursorX = double.NaN;
    private double _lastWakeRollStreak = double.NaN;
    private double _lastCooldownLogStreak = double.NaN;
    // Quiet-time defer diag: throttle per-blocked-event log to once per second.
    private double _lastQuietBlockedLogAt = double.NegativeInfinity;
    private double _lastTypingCursorX = double.NaN;
    private double _lastTypingCursorY = double.NaN;
    private double _diagSwitchStart = double.NaN;
    private double _diagModeEnteredAt = double.NaN;
    private readonly double[] _diagFrameMs = new double[300];
    private double _diagWindowStart = double.NaN;
    private string _activePersonaKey = "o";
    private string _activeKeysClip = "k1";
    // Typing-persona clip pair: keyboard clip and mouse clip.
    private string _activeMouseClip = "k5";
    /// <summary>
    /// Wand window size in DIPs; StartManualWand uses it together with _wandPendant to place the
    /// window around the cursor.
    /// </summary>
    private Size _wandSize = new(112, 74);
    /// <summary>
    /// Fractions of the wand's width and height marking the point that sits under the cursor; with
    /// 112 x 74 DIPs that point is 26.88 DIPs in from the left and 29.6 DIPs down from the top.
    /// </summary>
    private Point _wandPendant = new(0.24, 0.40);
    private double _lastBallBrushAutoPlaySeconds = double.NegativeInfinity;

    public Playground(MainWindow stage, DeskCompanion desk, Furniture f, bool devCommands = false, Func<bool>? isPro = null, Func<IReadOnlyCollection<string>>? ownedItems = null)
    {
        _stage = stage;
        _desk = desk;
        _f = f;
        _devCommands = devCommands;
        // Missing providers default to "not Pro" and "owns nothing", which makes the text-line-hop
        // upgrade check in Autonomous see no entitlement.
        _isPro = isPro ?? (static () => false);
        _ownedItems = ownedItems ?? (static () => Array.Empty<string>());
        // From here on the desk calls back into this class for its autonomous pick, landings,
        // perch queries and typing holds, so these assignments must run before the desk can
        // trigger any of them.
        _desk.Playground = Autonomous;
        _desk.Landed = OnLanded;
        _desk.PerchedOnWindow = IsPerchedOnWindowForSceneManifest;
        _desk.IsInteractingWithPerchedWindow = IsPerchMoveImmune;
        _desk.IsPerchedWindowDragging = () => _wandDraggingPerch;
        _f.BallClicked += OnTreeBallClicked;
        _f.BallBrushed += OnTreeBallBrushed;
        // §Cursor-play chance gate: wired to the shared cadence Rng (seeded by
        // scene randomization) and the same session clock CursorWatcher uses,
        // so the whole gate path is deterministic per seed — no fresh DateTime.Now.
        _cursorGate = new CursorPlayGate(_rng, _clock.Elapsed.TotalSeconds);
        // When the hopper loses a row perch, ClearPerch runs, so a window perch and a row perch
        // are not left tracked together.
        _lineHopper = new TextLineHopper(_stage, _desk, _rng,
            GetLineHopScale,
            OnLanded)
        {
            OwnTreeRectProvider = () => _f.MidTreeRectPhysical,
            OnRowPerchLost = reason => ClearPerch(),
        };
        // The icon pusher can hand off to a text-line hop through TryTextLineHop when it bridges
        // onto a window.
        _iconPusher = new DesktopIconPusher(_stage, _desk, _rng,
            GetIconPushScale,
            () => _stage.StopMotion(),
            onBridgeToWindow: TryTextLineHop);
        _progressWatcher = new ProgressBarWatcher(
            _stage, _desk, _rng,
            () => Scale,
            () => _desk.SetCooldownSeconds(MotionParams.CooldownSeconds));
        _taskbarWatcher = new TaskbarAlertWatcher(
            _stage, _desk, _rng,
            () => Scale,
            () => _desk.SetCooldownSeconds(MotionParams.CooldownSeconds));
        _taskbarWatcher.AttachShellHook(_stage);
        // Esc is marked handled only when StopManualWand reports that a manual wand was actually
        // running, so other Esc handlers still see the key otherwise.
        _stage.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && StopManualWand("esc")) e.Handled = true;
        };
        // Dispose is subscribed before OnQuit, and multicast events invoke handlers in
        // subscription order, so the wand and hotkey are released before OnQuit runs.
        _stage.Closed += (_, _) => Dispose();
        _stage.Closed += OnQuit;
        // Picking the pet up clears the slept flag, the shake detector and the hang state, so
        // after a drop it starts as an awake, non-hanging pet.
        _stage.PetPicked += () => { _perchSlept = false; _perchShake.Reset(); ResetPerchHang(); };
        _perchHook.LocationChanged += OnPerchLocationChanged;
        _perchWatch.Tick += OnPerchWatchTick;
        _wandPoll.Tick += OnWandPollTick;
        _typingPoll.Tick += OnTypingPollTick;
        _ambientPoll.Tick += OnAmbientPollTick;
        // The stage keeps its per-frame tick only while typing is on, a wand is visible, the pet
        // is waking, the line hopper needs cycling sprites, or a perch still needs following.
        _stage.NeedsRenderTick = () => _typingOn || _wandOn || _typingWaking || _lineHopper.WantsCyclingSpriteTick || NeedsPerchRenderTick;
        _stage.RenderTick += OnRenderTick;
        _desk.InterruptTyping = m => InterruptTyping(m);
        _desk.GracefulInterruptTyping = BeginGracefulTypingInterrupt;
        _desk.CleanupPlayground = CleanupForHideOrExit;
        _desk.CancelDesktopPlay = CancelDesktopPlayModules;
        // The desk treats the stage as held while a typing wrap or preempt is running, or while
        // the typing stage itself is held.
        _desk.TypingHold = () => _typingWrapping || _typingPreempting || IsTypingHoldingStage();
        _desk.TypingQuietHold = () => _typing.IsInTypingQuietWindow(_clock.Elapsed.TotalSeconds);
        _desk.OnAutonomousStarted = LogTypingNextAction;
        _desk.DeferNudge = DeferTypingNudge;
        // Counts both a running manual session and a visible wand, so an autonomous wand and a
        // menu-started wand both report active.
        _desk.IsWandActive = () => _manualWand.IsActive || _wandOn;
        _wandImage = new Image
        {
            Source = TrayIconRenderer.LoadPropImage("wand3.png"),
            Width = _wandSize.Width,
            Height = _wandSize.Height,
            IsHitTestVisible = false,
            Stretch = Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(_wandImage, BitmapScalingMode.HighQuality);
        _wand = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            Width = _wandSize.Width, Height = _wandSize.Height,
            IsHitTestVisible = false, Content = _wandImage,
        };
        // The native handle exists only from SourceInitialized onward, so the extended styles are
        // applied here: tool window keeps it off the taskbar and Alt-Tab, no-activate keeps focus
        // where it is, and transparent lets clicks pass through.
        _wand.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_wand).Handle;
            int ex = GetWindowLong(h, WandGwlExStyle);
            SetWindowLong(h, WandGwlExStyle, ex | WandWsExToolWindow | WandWsExNoActivate | WandWsExTransparent);
        };
        // The wand, typing and ambient polls run from construction; the perch watch and hook are
        // driven separately.
        _wandPoll.Start();
        _typingPoll.Start();
        _ambientPoll.Start();
        _desk.DevPlay = TryRunDevPlayCommand;
    }

    // ----- the stage everything's measured against -----
    private double Scale => Screens.Scale(_stage);

    /// <summary>
    /// Gate for autonomous play: the pet is visible, idle, not dragged, awake, sitting (not
    /// hanging), and no desktop module, web play or minimize pause owns it.
    /// </summary>
    private bool Free =>
        _stage.PetShown && !_stage.HiddenByAny && !_stage.Busy && !_desk.InSequence && !_stage.Dragging
        && !_desk.Sleeping && _perchHang == PerchHangState.Perched
        && !_lineHopper.IsRowPerched
        && !_iconPusher.IsActive && !_progressWatcher.IsActive && !_taskbarWatcher.IsActive
        && !_webPlayActive && !_minimizePauseActive;
    /// <summary>
    /// Same as Free except that a text-line row perch does not block it, so companion behaviour can
    /// still run while the pet sits on a UI text line.
    /// </summary>
    private bool FreeForCompanion =>
        _stage.PetShown && !_stage.HiddenByAny && !_stage.Busy && !_desk.InSequence && !_stage.Dragging
        && !_desk.Sleeping && _perchHang == PerchHangState.Perched
        && !_iconPusher.IsActive && !_progressWatcher.IsActive && !_taskbarWatcher.IsActive
        && !_webPlayActive && !_minimizePauseActive;

    // A perch needs the window to track a pet that may be mid-animation, which a
    // frozen render tick can't do. Keeps the render tick (and its per-frame
    // window-follow pass) alive only while there's actually a perch to follow.
    private bool NeedsPerchRenderTick =>
        _perch is not null
        && (_perchFollowActive || !_perchSpring.IsSettled || (_perchLastMoveAt > 0
            && (_clock.Elapsed.TotalSeconds - _perchLastMoveAt) <= 0.35));

    /// <summary>
    /// Cancel every desktop-stealing playground module. Physical interrupt:
    /// stop playing now (user keyboard/mouse). Non-physical: retract or wind
    /// down where a specialized policy applies (web-play Normal).
    /// </summary>
    private void CancelDesktopPlayModules()
        => CancelDesktopPlayModules(physical: false);

    /// <summary>
    /// Physical interrupts are reported to web play as a scruff or drop, and every other call as a
    /// wand or call interrupt; the parameterless overload always takes the non-physical path.
    /// </summary>
    private void CancelDesktopPlayModules(bool physical)
    {
        // Captured before the flags are cleared below, so the tilt reset at the end runs only if
        // something had actually tilted or paused the pet.
        bool pausedAudio = _minimizePauseActive || _audioSwayActive || _audioStartleTiltActive;
        // The generation is bumped and the pause timer is dropped, so an earlier minimize pause no
        // longer counts as current.
        _minimizePauseGen++;
        _minimizePauseActive = false;
        _minimizePauseTimer?.Stop();
        _minimizePauseTimer = null;
        _lineHopper.Cancel(true);
        _iconPusher.Cancel();
        _progressWatcher.Cancel();
        _taskbarWatcher.Cancel();
        var interrupt = physical
            ? WebPlayInterruptReason.ScruffOrDrop
            : WebPlayInterruptReason.UserWandOrCall;
        CancelWebPlay(interrupt);
        _audioSwayActive = false;
        _audioStartleTiltActive = false;
        // Levels the pet only when it is sitting and not dragged, leaving a hang or drag pose
        // untouched.
        if (pausedAudio && _perchHang == PerchHangState.Perched && !_stage.Dragging)
            _stage.Tilt(0);
    }

    // Hang clips: the pack's "hang.*" clip when it has one, else the wh/wc poses.
    private string ActiveHangLoopClipId() => _stage.ResolveV5ClipId("hang.loop", "wh");
    private string ActiveHangClimbClipId() => _stage.ResolveV5ClipId("hang.climb", "wc");

    /// <summary>Fast-exit the upload hang onto the perch top, then run <paramref name="onSettled"/>.</summary>
    private void SettlePerchHangForTyping(string reason, Action onSettled)
    {
        // The planner chooses from the hang state, whether the climb clip exists, and whether
        // there is room above the perch for a pet-sized climb on the current screen.
        var clip = ActiveHangClimbClipId();
        bool hasClimbClip = _stage.HasClip(clip);
        bool canClimb = _perch is not null
            && WandChasePlanner.HasClimbHeadroom(_perchBounds.Top, Screens.At(_stage.FootX, Scale).Top, MainWindow.PetSizeDip);
        var exit = WandChasePlanner.PlanPerchHangExitForTyping(_perchHang == PerchHangState.Hanging, _perchHang == PerchHangState.Climbing, hasClimbClip, canClimb);
        switch (exit)
        {
            // Already sitting: the caller's continuation runs at once.
            case WandChasePlanner.PerchHangTypingExit.AlreadyPerched:
                onSettled();
                break;

            case WandChasePlanner.PerchHangTypingExit.FinishClimbingWc:
                // ContinueUntilFrame is a no-op without a stepping playback —
                // treat as settle rather than wedging InteractionBusy.
                if (_stage.ActiveClipId is "wc" or "hang.climb" &&
                    _stage.CurrentPlayback() is { } pb)
                {
                    // If another hang transition bumps the epoch before the climb finishes, the
                    // callback returns early and onSettled never runs for this request.
                    int hangEpoch = ++_perchHangEpoch;
                    // Fixed fast finish speed — never retract-wait.
                    double finishRate = Math.Min(2.5, MotionParams.InterruptRetractRate);
                    ProbeLog.Write($"perch climb -> fast-finish before {reason} ({_stage.ActiveClipId} @ {finishRate:0.00}x)");
                    _stage.ContinueUntilFrame(pb.ToFrame, finishRate, () =>
                    {
                        if (_perchHangEpoch != hangEpoch) return;
                        FinishExitPerchHangToSit(reason);
                        onSettled();
                    });
                }
                else
                {
                    FinishExitPerchHangToSit(reason);
                    onSettled();
                }
                break;

            case WandChasePlanner.PerchHangTypingExit.ClimbUpViaWc:
                // Following stops and the foot snaps to the perch top before the climb clip, so
                // the climb starts from the ledge rather than from the hanging position.
                _perchFollowActive = false;
                _stage.Tilt(0);
                if (_perch is not null)
                {
                    _perchSpring.SnapTo(_stage.FootX, _perchBounds.Top);
                    _stage.MoveFoot(_stage.FootX, _perchBounds.Top);
                }
                // Marked Climbing with the perch's top-left as origin before the clip starts, so
                // Free stays false until FinishExitPerchHangToSit resets the hang.
                _perchHang = PerchHangState.Climbing;
                _perchClimbOrigin = new Point(_perchBounds.Left, _perchBounds.Top);
                int climbEpoch = ++_perchHangEpoch;
                // Fixed fast climb to the perch top — never a retract pause.
                double climbRate = Math.Min(2.5, MotionParams.InterruptRetractRate);
                ProbeLog.Write($"perch hang -> climb up before {reason} ({clip} @ {climbRate:0.00}x)");
                _stage.Play(clip, () =>
                {
                    if (_perchHangEpoch != climbEpoch) return;
                    FinishExitPerchHangToSit(reason);
                    onSettled();
                }, rate: climbRate);
                break;

            // Any other plan result skips the animation and sits the pet down immediately.
            default:
                FinishExitPerchHangToSit(reason);
                onSettled();
                break;
        }
    }

    private void FinishExitPerchHangToSit(string reason)
    {
        // Idempotent: a second call after the hang has already reset does nothing, so the
        // epoch-guarded callbacks can call it without double snapping.
        if (_perchHang == PerchHangState.Perched) return;
        ProbeLog.Write($"perch hang -> perched ({reason}, was={_perchHang})");
        _perchFollowActive = false;
        // Snaps both the spring and the foot to the perch top so the follow pass does not ease the
        // pet back toward the hang position.
        if (_perch is not null)
        {
            _perchSpring.SnapTo(_stage.FootX, _perchBounds.Top);
            _stage.MoveFoot(_stage.FootX, _perchBounds.Top);
        }
        ResetPerchHang();
        // Motion is stopped and the pet idled only if a hang clip is still playing; any other clip
        // keeps running.
        bool hangClip = _stage.ActiveClipId is "wh" or "wc"
            or "hang.loop" or "hang.climb" or "hang.drop";
        if (hangClip)
        {
            _stage.StopMotion();
            _stage.Idle();
        }
    }

    /// <summary>Physical user stop — cancel modules first so the window can settle.</summary>
    private void PrepareManualDesktopPlay(string why)
    {
        // Wakes the pet and cancels the autonomous pick first, then clears the perch and modules,
        // and stops cursor play and typing last, so nothing scheduled can restart while the user
        // takes over.
        _desk.Wake();
        _desk.CancelAutonomous();
        ClearPerch();
        CancelDesktopPlayModules();
        _treeBallPlayActive = false;
        StopCursorPlay(why);
        InterruptTyping(why);
    }

    private void RegisterWandEscape()
    {
        // Registers at most once; it stays unregistered if the stage has no native handle yet or
        // no HwndSource, and a hotkey that fails to register is disposed rather than kept.
        if (_wandEscHotKey is not null) return;
        try
        {
            var h = new WindowInteropHelper(_stage).Handle;
            if (h == IntPtr.Zero) return;
            var src = HwndSource.FromHwnd(h);
            if (src is null) return;
            var hk = new HotKey(src, HotKeyIdWandEsc, 0, VkEscape, () => StopManualWand("esc-hotkey"));
            if (hk.Registered) _wandEscHotKey = hk;
            else hk.Dispose();
        }
        catch (Exception ex)
        {
            // Registration errors are logged and swallowed, so the wand still starts without the
            // global Esc; the stage's own PreviewKeyDown Esc handler still works.
            ProbeLog.Write("wand esc hotkey register error: " + ex.Message);
        }
    }

    private void UnregisterWandEscape()
    {
        // The field is cleared before disposing, so a re-entrant call sees null and returns;
        // dispose errors are ignored.
        var hk = _wandEscHotKey;
        _wandEscHotKey = null;
        if (hk is null) return;
        try { hk.Dispose(); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Stops the wand first so StopManualWand's hide path runs, then releases the hotkey and
        // the window-location hook.
        StopManualWand("dispose");
        UnregisterWandEscape();
        _perchHook.Dispose();
    }

    public event Action? ManualWandStateChanged;
    public event Action<double, double>? WindowShaken;
    public bool ManualWandActive => _manualWand.IsActive;

    /// <summary>Pet-menu toggle — cursor-chase wand for <paramref name="seconds"/> (default 10s).</summary>
    public bool ToggleManualWand(double seconds = 10)
    {
        // Returns the new state: false after stopping, and otherwise whether the session is
        // running after the start attempt.
        if (_manualWand.IsActive)
        {
            StopManualWand("toggle");
            return false;
        }

        StartManualWand(seconds);
        return _manualWand.IsActive;
    }

    public bool StopManualWand(string reason = "manual")
    {
        // The hotkey is released even when no session was running, and the method returns false in
        // that case without touching the wand.
        bool wasActive = _manualWand.Stop();
        UnregisterWandEscape();
        if (!wasActive) return false;
        ProbeLog.Write($"manual wand stopped ({reason})");
        // Preserve a Shift+Ctrl autonomous hold; Esc / second menu stop always hides.
        bool ctrlShiftHeld = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0
            && (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
        // Holding Ctrl and Shift together at stop time leaves the wand visible for the autonomous
        // hold; otherwise it is hidden.
        if (_wandOn && !ctrlShiftHeld)
            WandOff();
        ManualWandStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Starts the cursor-chase wand for <paramref name="seconds"/> (default 10s),
    /// placing it at the cursor and arming Esc to stop it.
    /// </summary>
    public void StartManualWand(double seconds = 10)
    {
        // Refuses while the pet is hidden, in a system sequence or being dragged, and nothing else
        // changes in that case.
        if (!_stage.PetShown || _stage.HiddenByAny || _desk.InSystemSequence || _stage.Dragging) return;
        bool started = _manualWand.Start(_clock.Elapsed.TotalSeconds, seconds);
        RegisterWandEscape();
        if (GetCursorPos(out var p))
        {
            // The cursor comes in physical pixels and is divided by the stage scale to get DIPs:
            // (1000, 500) px at scale 1.25 is (800, 400), so the wand's Left is 773.12 and its Top
            // is 370.4.
            var phys = new Point(p.X / Scale, p.Y / Scale);
            _wand.Left = phys.X - _wandPendant.X * _wandSize.Width;
            _wand.Top = phys.Y - _wandPendant.Y * _wandSize.Height;
        }
        // Shows the wand only if it is not already up, and raises the change event only when the
        // session actually began.
        if (!_wandOn) WandOn();
        if (started) ManualWandStateChanged?.Invoke();
    }

    private void CleanupForHideOrExit()
    {
        // Clears the perch and modules and stops cursor play first, then ends the manual session
        // and hides the wand.
        ClearPerch();
        CancelDesktopPlayModules();
        _treeBallPlayActive = false;
        StopCursorPlay("cleanup");
        bool stoppedWand = _manualWand.Stop();
        UnregisterWandEscape();
        _wandOffAt = DateTime.MinValue;
        if (_wandOn)
        {
            // The wand off-delay is reset as well, so a later show starts with no pending hide.
            _wandOn = false;
            // Direct hide — the playground timers don't run while gated off.
            _wand.Hide();
        }
        if (stoppedWand) ManualWandStateChanged?.Invoke();
    }

    // ---------------- autonomous behaviour ----------------

    private void Autonomous()
    {
        // A developer scene owns the pet's physics.
        if (_desk.IsDevSceneActive) return;
        // Bails out while mid-behaviour, perched on a window or a row, while typing holds the
        // stage, or while inside the typing quiet window.
        var now = _clock.Elapsed.TotalSeconds;
        if (!Free || _perch is not null || _lineHopper.IsRowPerched || _typing.HoldsStage
            || _typing.IsInTypingQuietWindow(now)) return;      // mid-behaviour, perched, or on the typing stage
        // The nearby UI hop is tried first, only when the upgrade policy allows it and a chance
        // roll passes; if the hop finds nothing, the normal roll still runs.
        var canUseTextLineHop = ActionUpgradePolicy.CanUseTextLineHop(_isPro(), _devCommands, _ownedItems());

        if (canUseTextLineHop && _rng.NextDouble() < MotionParams.UiHopNearbyChance
            && _lineHopper.TryNearbyUiHop(isForced: false))
        {
            LogTypingNextActionIfNeeded("uiHop", now);
            return;
        }

        // One roll drives the whole chain, and a failed attempt falls through to the next test
        // with the same value: off the tree, a roll of 0.30 tries an icon push, and if that fails,
        // 0.30 < 0.74 tries a window jump before strolling.
        var roll = _rng.NextDouble();
        bool atTree = _f.OnTree(_stage.FootX, _stage.FootY);
        // Counts as on the mid-tier branch only within 4 DIPs vertically and 36 DIPs horizontally
        // of its perch point.
        bool atMidTree = _f.HasMidTier && _f.MidPerch is { } tm
            && Math.Abs(_stage.FootY - tm.Y) < 4 && Math.Abs(_stage.FootX - tm.X) < 36;  // the slanted mid-tier branch is reachable: only its perch counts as ON it
        // On the branch with a ball and the ball clip: below 0.35 plays ball; 0.35 to 0.55 tries a
        // perch hop and, if it fails, falls to the den visit because the roll is also below 0.70;
        // 0.70 to 0.85 tries a window jump, else strolls.
        if (atMidTree && _f.HasInteractiveBall && _stage.HasClip("tb1"))
        {
            if (roll < 0.35)
            {
                LogTypingNextActionIfNeeded("treeBall", now);
                PlayTreeBall(userInitiated: false);
            }
            else if (roll < 0.55 && PerchHop())
            {
                LogTypingNextActionIfNeeded("perchHop", now);
            }
            else if (roll < 0.70)
            {
                LogTypingNextActionIfNeeded("visitDen", now);
                VisitDen();   // may be a hop (den is down the slope)
            }
            else if (roll < 0.85 && TryJumpOnWindow())
            {
                LogTypingNextActionIfNeeded("jumpWindow", now);
            }
            else
            {
                LogTypingNextActionIfNeeded("stroll", now);
                Stroll();
            }
        }
        else if (roll < 0.14 & atTree && PerchHop())
        {
            LogTypingNextActionIfNeeded("perchHop", now);
        }
        else if (roll < 0.28 & atTree)
        {
            LogTypingNextActionIfNeeded("visitDen", now);
            VisitDen();   // may be a hop (den is down the slope)
        }
        else if (roll < 0.42 && _iconPusher.TryPushDesktopIcon(allowDemoFallback: false))
        {
            LogTypingNextActionIfNeeded("iconPush", now);
        }
        else if (roll < 0.74 && TryJumpOnWindow())
        {
            LogTypingNextActionIfNeeded("jumpWindow", now);
        }
        else
        {
            // Stroll is the fallback whenever no earlier pick was taken, including every failed
            // window jump.
            LogTypingNextActionIfNeeded("stroll", now);
            Stroll();
        }
    }
}
