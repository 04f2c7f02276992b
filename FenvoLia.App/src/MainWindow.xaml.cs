/*
 * Holds the pet window's playback and motion state and the helpers that read it. Fields cover the
 * current and pending clip, sprite frame stepping, walking, plain and guided jumps, timed waits,
 * breathing and the typing-prop layers. Read-only properties such as Busy, IsIdleLoop,
 * CurrentPlayLevel and IsStaticFinishedFrame are built from these fields, and SyncLivingBreath
 * uses them to choose a breathing animation. The Clips property loads the clip index on first use,
 * and SwitchSkin replaces it after clearing playback and the segment cache. ClampSafeFootX and
 * ClampToSafeWorkArea keep the foot position inside the screens' work areas, except while blocked,
 * dragged, in edge transit or in the air.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenvoLia.App;
using FenvoLia.App.Platform;
using FenvoLia.App.Player;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;

namespace FenvoLia.App {
    public partial class MainWindow : Window {
        /// <summary>
        /// Matches exact ids only, and a null id gives false. Only k1 and k5 have the a/b/c
        /// variants; k2 to k4 appear here alone.
        /// </summary>
        public static bool IsTypingClipId(string id) => id is
            "k1" or "k2" or "k3" or "k4" or "k5"
            or "ka1" or "ka5" or "kb1" or "kb5" or "kc1" or "kc5";

        /// <summary>
        /// Drop cached media map segments except those of the given clip ids.
        /// </summary>
        public void EvictOtherSegments(params string[] keepClipIds) =>
            SegmentCache.EvictExcept(keepClipIds);

        /// <summary>
        /// Restart cursor continuity on idle reentry.
        /// </summary>
        public void ResetTypingLoopCursor() {
            // Both loop fields are cleared together, so the stored frame position is never left
            // paired with a clip id.
            _loopClipId = null;
            _loopFramePos = 0;
        }

        const double Gravity = 2600.0; // dip/s^2
        const double MaxCanvasScale = 1.45;

        /// <summary>
        /// These only forward to MotionParams, so the values are tuned there and not stored in this
        /// window.
        /// </summary>
        public static double PetSizeDip => MotionParams.PetSizePt;
        public static double WalkRate => MotionParams.WalkAverageRate;
        public static double WalkGain => MotionParams.WalkTravelGain;

        /// <summary>
        /// _clips stays null until the Clips getter or SwitchSkin fills it. _clip is the clip now
        /// on stage, which IsStaticFinishedFrame and CurrentClipId read.
        /// </summary>
        ClipIndex? _clips; ClipInfo? _clip;
        string? _segmentName; int _segFrom, _segTo; int? _stopAtFrame;
        Action? _clipDone;

        /// <summary>
        /// While _pending is set, ClipId, ActiveClipId and CurrentPlayLevel report the pending clip
        /// rather than _clip, and IsSpriteMode is false.
        /// </summary>
        PendingClip? _pending;
        int _interruptGen;
        InterruptLevel? _interruptingLevel;

        (string Id, InterruptLevel Level, Action? Done, double FacingWalkTarget, bool? FacingRight, Action? WalkDone, int RepathTries, int RepathDigits)? _deferredAfterLand;

        /// <summary>
        /// A non-null _spriteFrames means sprite playback. The scrub, finished and continuous-loop
        /// flags decide whether IsActivelyPlayingCurrentClip counts it as playing.
        /// </summary>
        BitmapSource[]? _spriteFrames;
        int _spriteFirstFrame;
        int? _spriteStopIdx;
        int _spriteStepBudget;
        double _spriteFramePos;
        bool _spriteReverse, _spriteScrub, _spriteFinished, _spriteContinuousLoop, _spriteLooping;
        string? _loopClipId;
        double _loopFramePos;
        bool _spriteLayoutReady;
        int _spriteLayoutW, _spriteLayoutH;
        double _spriteLayoutAx, _spriteLayoutFy;

        double _walkStartY, _walkTargetY, _walkRampDist;
        Action? _walkDone;

        /// <summary>
        /// ActiveJumpTargetX/Y report _airTo only while _air is set and _airFall is not.
        /// </summary>
        bool _air;
        Point _airFrom, _airTo;
        double _airT, _airDur, _airApex, _airArcHeight;
        bool _airFall;
        double _airVy;
        Action? _airDone, _airTouchdown;

        /// <summary>
        /// A record, so ShiftActiveJumpTargetX replaces it with a copy instead of changing it in
        /// place.
        /// </summary>
        GuidedJumpState? _guided;
        bool _guidedTouchdownFired;
        int _guidedGen;

        double _waitLeft, _waitTotal;
        Action? _waitDone;
        Action<double>? _waitProgress;

        /// <summary>
        /// Holds 0 for no breath, 1 for awake idle and 2 for asleep, which lets SyncLivingBreath
        /// skip restarting an animation that is already running.
        /// </summary>
        int _breathMode;
        DispatcherTimer? _idleBlinkTimer;
        bool _idleBlinkDoublePending;
        double? _sideFacingHoldStartSec;
        double? _debugFrozenStartSec;

        bool _footEaseActive;
        Point _footEaseFrom, _footEaseTo;
        double _footEaseElapsed, _footEaseDur;
        bool _shadowSettling;
        double _pendingTransitionEndShiftDip;
        bool _transitionEndRecorded;

        BitmapImage? _typingPropsBitmap;
        bool _typingPropsLoaded;
        TypingLayersManifest? _typingLayersManifest;
        bool _typingLayersManifestLoaded;
        bool _propsShown, _typingOverlay, _typingStageActive;
        bool _zHooked, _inEnsureTopmost;
        long _lastTopmostMs;

        bool _propsFadeActive;
        double _propsFadeFrom, _propsFadeTo, _propsFadeElapsed, _propsFadeDur;
        Action? _propsFadeDone;

        /// <summary>
        /// Standard Win32 values: SWP_NOSIZE, SWP_NOMOVE, SWP_NOZORDER and SWP_NOACTIVATE flags,
        /// GW_HWNDNEXT and GW_HWNDPREV for GetWindow, and WM_WINDOWPOSCHANGED.
        /// </summary>
        const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
        const uint GwHwndNext = 2, GwHwndPrev = 3;
        const int WmWindowPosChanged = 0x0047;

        Point _canvasAnchor;
        TransformGroup? _petTransform;
        bool _hasLastWinPhys;
        int _lastWinPhysX, _lastWinPhysY;

        /// <summary>
        /// Allow-list for IsIdleLoop. An Ambient-level play whose clip is not listed here makes
        /// Busy true.
        /// </summary>
        static bool IsIdleLoopClipId(string id) => id is
            "slowblink" or "standidle"
            or "idle.loaf" or "idle.curl"
            or "sitidle" or "sittail" or "loafidle"
            or "idle.sit.a" or "idle.sit.b" or "idle.stand" or "idle.sitTail";

        // Steady horizontal locomotion holds its last pose.
        static bool IsSideFacingHoldClipId(string id) => id is
            "sittostand" or "loco.walkR" or "loco.trotR" or "idle.stand"
            or "tr.sitToStandR" or "walk" or "run" or "w1" or "wl" or "w2" or "standidle";

        // Curl/sleep clips, including the loaf->curl transition segments.
        static bool IsAsleepClipId(string? id) => id is
            "loaftocurl" or "curl" or "tr.loafToCurl" or "idle.curl";

        // Hang/jump family ids. Covers legacy
        // (wh/wc/j0a/j0b/j1/j2) and v5 dotted (hang.*, jump.*) forms.
        public static bool IsHangOrJumpClipId(string id) =>
            id is "wh" or "wc" or "j0a" or "j0b" or "j1" or "j2"
                || (id != null && (id.StartsWith("jump.", StringComparison.Ordinal)
                                   || id.StartsWith("hang.", StringComparison.Ordinal)));

        /// <summary>
        /// Look up a v5 id in the mounted index with its v4 fallback.
        /// </summary>
        public string? ResolveV5ClipId(string v5Id, string? v4Fallback) =>
            Clips.ResolveV5(v5Id, v4Fallback, ProbeLog.Write)?.Id ?? v4Fallback;

        public event Action<double>? RenderTick;
        public event Action? StageVisualChanged;
        public Func<bool>? NeedsRenderTick { get; set; }
        public double FootX { get; private set; }
        public double FootY { get; private set; }
        public bool FacingRight { get; private set; }
        public bool PetShown => _petVisible;
        public bool IsWalking => !double.IsNaN(_walkTarget);
        public bool InAir => _air || _guided != null;
        /// <summary>
        /// This has two branches. In sprite mode the clip plays unless it is scrubbing or finished,
        /// and a continuous loop counts only while _rate is above zero. Without sprite frames, the
        /// _mf player counts while it is unfinished and _rate is positive. For example, a
        /// continuous sprite loop with _rate 0 is not playing.
        /// </summary>
        bool IsActivelyPlayingCurrentClip =>
            (_spriteFrames != null && !_spriteScrub && !_spriteFinished
                && (!_spriteContinuousLoop || _rate > 0))
            || (_spriteFrames == null && _mf != null && !_mf.Finished && _rate > 0);

        /// <summary>
        /// True when a clip is on stage with no completion callback, pending play or wait, and
        /// nothing is advancing: the pet is holding a frozen frame. SyncLivingBreath uses this to
        /// pick a breath.
        /// </summary>
        bool IsStaticFinishedFrame => _clipDone == null && _pending == null && _waitDone == null
                                      && _clip != null && !IsActivelyPlayingCurrentClip;

        public string? CurrentClipId => _clip?.Id;

        /// <summary>
        /// False while a play is pending, even if sprite frames from the previous clip are still
        /// loaded.
        /// </summary>
        public bool IsSpriteMode => _spriteFrames != null && _pending == null;

        public bool IsInEdgeTransit { get; set; }

        public string ActiveClipId => _pending?.Clip.Id ?? _clip?.Id;

        /// <summary>Clamp a foot X to the nearest visible work-area band (dip).</summary>
        public double ClampSafeFootX(double x) {
            // Outside app mode, during edge transit or while Blocked, the input comes back
            // unchanged.
            if (!_appMode || IsInEdgeTransit || Blocked) return x;
            // Each work area becomes a span of its left, right and bottom, in the scaled screen
            // units that the guard compares against.
            var screens = Desk.Screens.Scale(this);
            var spans = Desk.Screens.WorkAreas(screens).Select(r => new ScreenSpan(r.Left, r.Right, r.Bottom)).ToList();
            // With no work areas there is nothing to clamp against, so x passes through.
            if (spans.Count <= 0) return x;
            return ScreenBoundsGuard.ClampAcrossScreens(x, spans, PetSizeDip, 0.72);
        }

        /// <summary>Last-chance clamp after physics; returns true if FootX moved.</summary>
        public bool ClampToSafeWorkArea() {
            // Hidden, dragged, blocked, edge-transit and airborne states are all skipped, so this
            // only moves a pet standing on the ground.
            if (!_appMode || !_petVisible || IsInEdgeTransit || Blocked || Dragging || InAir) return false;
            var screens = Desk.Screens.Scale(this);
            var spans = Desk.Screens.WorkAreas(screens).Select(r => new ScreenSpan(r.Left, r.Right, r.Bottom)).ToList();
            if (spans.Count == 0) return false;
            // The guard is asked first, so a pet already inside a span is not moved or logged.
            if (!ScreenBoundsGuard.IsOutsideAcrossScreens(FootX, spans, PetSizeDip, 0.72))
                return false;
            var safeX = ScreenBoundsGuard.ClampAcrossScreens(FootX, spans, PetSizeDip, 0.72);
            ProbeLog.Write($"bounds guard: clamped FootX {FootX:F1} -> {safeX:F1}");
            FootX = safeX;
            // FootX alone does not move the window, so PlaceWindow is called to follow the new
            // foot.
            PlaceWindow();
            return true;
        }

        /// <summary>
        /// Landing floor for a leg still in flight; null when not jumping.
        /// </summary>
        public double? ActiveJumpTargetY => _guided != null ? _guided.Target.Y
            : (_air && !_airFall ? _airTo.Y : (double?)null);

        /// <summary>Horizontal landing target for a leg still in flight.</summary>
        public double? ActiveJumpTargetX => _guided != null ? _guided.Target.X
            : (_air && !_airFall ? _airTo.X : (double?)null);

        /// <summary>
        /// Retarget an in-flight jump's horizontal landing after a screen move.
        /// </summary>
        public void ShiftActiveJumpTargetX(double dx) {
            // Shifts under 0.01 dip are ignored.
            if (Math.Abs(dx) < 0.01) return;
            // Only X moves, so the landing floor Y stays where it was.
            if (_guided != null)
                _guided = _guided with { Target = new Point(_guided.Target.X + dx, _guided.Target.Y) };
            // A plain jump is retargeted only while not falling, which matches when
            // ActiveJumpTargetX reports it.
            if (_air && !_airFall)
                _airTo = new Point(_airTo.X + dx, _airTo.Y);
        }
        /// <summary>
        /// An Ambient-level play counts as busy unless it is an idle loop.
        /// </summary>
        public bool Busy => IsWalking || _air || _guided != null || _clipDone != null
                            || _pending?.Done != null || _waitDone != null
                            || (CurrentPlayLevel == InterruptLevel.Ambient && !IsIdleLoop);
        /// <summary>
        /// A pending play's level comes first. Otherwise, before _interruptibleUntilFrame the level
        /// reads None. For example, with the limit at 12, frame 5 gives None and frame 12 gives
        /// _playLevel.
        /// </summary>
        public InterruptLevel CurrentPlayLevel => _pending?.Level
            ?? (CurrentFrame < _interruptibleUntilFrame ? InterruptLevel.None : _playLevel);
        /// <summary>
        /// Combines the current level with the level of any interrupt in progress through
        /// InterruptPlanner.
        /// </summary>
        public InterruptLevel EffectivePlayLevel =>
            InterruptPlanner.EffectiveLevel(CurrentPlayLevel, _interruptingLevel);

        // Alive-idle test; an allow-list of idle loop clips.
        public bool IsIdleLoop => !IsWalking && !_air && _guided == null && _clipDone == null
                                  && _pending?.Done == null && _waitDone == null
                                  && (_clip == null || IsIdleLoopClipId(_clip.Id));

        /// <summary>Monotonic time source for idle/sedentary bookkeeping. DateTime.Now can
        /// jump on NTP resync or timezone change; Stopwatch.Timestamp cannot.</summary>
        static double MonotonicSeconds() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

        public bool PendingStandWalkRight { get; private set; }
        double _landingLiftDip;
        double? _pendingStandWalkTarget;
        Action? _pendingStandWalkDone;

        /// <summary>
        /// Seconds are floored at 0.01, so zero or negative values still give a short wait. A new
        /// call replaces any earlier wait and its callback without calling it.
        /// </summary>
        public void Wait(double seconds, Action done, Action<double>? progress = null) {
            _waitTotal = Math.Max(0.01, seconds);
            _waitLeft = _waitTotal;
            _waitDone = done;
            _waitProgress = progress;
            // The step clock restarts at this call before rendering is ensured.
            _lastStep = DateTime.UtcNow; EnsureRendering();
        }

        bool _renderingHooked, _petVisible;
        Point? _pressAt;
        bool _dragging, _loggedDecode, _loggedPlayError, _simulatedPick;
        BitmapImage? _scruffBitmap;
        bool _scruffLoaded;
        TransformGroup? _scruffTransformGroup;
        double _scruffPhase, _scruffDragTilt, _lastDragX;
        long _lastDragTicks;
        bool _dodging, _userHidden, _sessionLocked;
        // Click-through via WS_EX_TRANSPARENT on GWL_EXSTYLE.
        const int GhostGwlExStyle = -20, GhostWsExTransparent = 1 << 5;
        const int SedentaryMinutesForProbe = 50;
        bool _ghostPassThrough;
        int _ticks;
        FramePlayerProbe? _player;
        TimeSpan _lastRenderingTime;
        bool _hasLastRenderingTime, _useDwm;
        double _barX;
        MfStackedPlayer? _mf;
        /// <summary>
        /// Set once, and it gates both screen clamps.
        /// </summary>
        readonly bool _appMode;
        bool _suspended;

        internal Ellipse Placeholder;
        internal Canvas BarStage;
        internal Rectangle Bar;
        internal Grid VideoStage;
        internal MediaElement Video;
        internal Image MfFrame;
        internal Canvas PetCanvas;
        internal Ellipse PetShadow;
        internal Image TypingTailImage;
        internal Image PetImage;
        internal Image TypingHeadImage;
        internal Image ScruffImage;
        internal Image PropsImage;
        internal Image Frame;

        /// <summary>
        /// The user32 imports below take window handles as nint. The Ghost pair reads and writes
        /// the extended style for click-through.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        static extern nint FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
        static extern nint FindWindowEx(nint parent, nint childAfter, string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        static extern nint GetWindow(nint hWnd, uint uCmd);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern int GhostGetWindowLong(nint hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern int GhostSetWindowLong(nint hWnd, int index, int value);

        /// <summary>Play the clips one after another; with force each clip cancels an interrupt in flight.</summary>
        public void PlayClipChain(IReadOnlyList<string> clipIds, Action? done = null,
                                  bool? facingRight = null, bool force = false) {
            // Clip i starts only when clip i-1 finishes. The next step is queued with BeginInvoke,
            // so it runs after the finishing callback returns instead of nested inside it. An
            // empty list calls done right away.
            void Play(int i) {
                if (i >= clipIds.Count) { done?.Invoke(); return; }
                // Only the first clip gets the requested facing. Later clips get null and keep the
                // facing they inherit.
                bool? facing = i == 0 ? facingRight : null;
                // force is passed as clearInterrupt to every clip in the chain, not only the
                // first.
                PlayClip(clipIds[i], () => Dispatcher.BeginInvoke(() => Play(i + 1)), 1.0, false, facingRight: facing, clearInterrupt: force);
            }
            Play(0);
        }

        /// <summary>Squash-and-stretch is off for the listed bitmap skins and for
        /// custom.* skins.</summary>
        bool AllowsProceduralSquash {
            get {
                var skin = _currentSkinId;
                // The listed skin ids must match exactly, while the custom. prefix matches in any
                // case.
                return skin is not ("cat77" or "toto" or "eleven")
                    && !_currentSkinId.StartsWith("custom.", StringComparison.OrdinalIgnoreCase);
            }
        }

        void Squash(double amount) {
            // The scale is reset to 1 so an earlier squash does not linger on a skin that
            // disallows it.
            if (!AllowsProceduralSquash) {
                _petSquash.ScaleY = 1; _petSquash.ScaleX = 1; return;
            }
            // amount is clamped to 0..1. With k at 0.1, ScaleY becomes 0.9 and ScaleX becomes
            // 1.05, so the pet widens by half of what it loses in height.
            var k = MotionParams.JumpCrouchMaxScale * Math.Clamp(amount, 0, 1);
            _petSquash.ScaleY = 1 - k; _petSquash.ScaleX = 1 + k * 0.5;
        }

        /// <summary>
        /// Slow breathing on settled idle states: slower for a finished asleep clip,
        /// stronger for a live idle; stopped and reset to neutral otherwise.
        /// </summary>
        void SyncLivingBreath() {
            // Breath is wanted only for a visible pet that is grounded, not walking, not dragged
            // or hidden, and only when the system allows client-area animation.
            bool want = _petVisible && !HiddenByAny && !Dragging && !_air && _guided == null
                && !IsWalking && SystemParameters.ClientAreaAnimation;
            // Once an asleep loop settles on its frozen last frame, it breathes slower;
            // a live idle gets the stronger crest.
            bool sleepBreath = want && IsStaticFinishedFrame && IsAsleepClipId(_clip?.Id);
            // Asleep takes priority, so an idle breath is chosen only when the sleep breath is
            // not.
            bool idleBreath = want && !sleepBreath && (IsIdleLoop || IsStaticFinishedFrame);
            int mode = sleepBreath ? 2 : (idleBreath ? 1 : 0);
            // Returning on an unchanged mode keeps a running animation from restarting on every
            // call.
            if (mode == _breathMode) return;
            _breathMode = mode;
            switch (mode) {
                case 2: {
                    var depth = FenvoLia.Core.Motion.MotionParams.IdleBreathAsleepScale;
                    var dur = TimeSpan.FromSeconds(2.6);
                    var loop = new SineEase { EasingMode = EasingMode.EaseInOut };
                    // Y swings from 1-depth to 1+depth while X moves the other way at 0.4 of the
                    // depth. With AutoReverse, each 2.6 s leg makes a full asleep breath last 5.2
                    // s.
                    var ay = new DoubleAnimation(1 - depth, 1 + depth, dur)
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = loop };
                    var ax = new DoubleAnimation(1 + depth * 0.4, 1 - depth * 0.4, dur)
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = loop };
                    _petBreath.BeginAnimation(ScaleTransform.ScaleYProperty, ay);
                    _petBreath.BeginAnimation(ScaleTransform.ScaleXProperty, ax);
                    break;
                }
                case 1: {
                    var depth = FenvoLia.Core.Motion.MotionParams.IdleBreathAwakeScale;
                    // One leg is 1/0.84, about 1.19 s, so an awake breath takes about 2.38 s round
                    // trip.
                    var dur = TimeSpan.FromSeconds(1.0 / 0.84);
                    var loop = new SineEase { EasingMode = EasingMode.EaseInOut };
                    var ay = new DoubleAnimation(1 - depth, 1 + depth, dur)
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = loop };
                    var ax = new DoubleAnimation(1 + depth * 0.4, 1 - depth * 0.4, dur)
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = loop };
                    _petBreath.BeginAnimation(ScaleTransform.ScaleYProperty, ay);
                    _petBreath.BeginAnimation(ScaleTransform.ScaleXProperty, ax);
                    break;
                }
                default:
                    // Passing null removes the animation, and then both scales are set back to
                    // neutral 1.
                    _petBreath.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    _petBreath.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    _petBreath.ScaleX = 1; _petBreath.ScaleY = 1;
                    break;
            }
        }

        public string? ClipId => _pending?.Clip.Id ?? _clip?.Id;
        /// <summary>
        /// Dips per source pixel. For example, a 120 dip pet with a SitPx of 256 gives about 0.469.
        /// The value falls back to 0.47 before any index is loaded.
        /// </summary>
        public double Dip => _clips != null ? PetSizeDip / _clips.SitPx : 0.47;
        /// <summary>
        /// A box 1.1 pet sizes wide and one pet size tall, with the foot point at its bottom
        /// centre.
        /// </summary>
        public Rect PetBounds => new(FootX - PetSizeDip * 0.55, FootY - PetSizeDip, PetSizeDip * 1.1, PetSizeDip);

        public string? CurrentSkinId => _currentSkinId;

        /// <summary>
        /// Swap the clip index to another skin's clip folder, cancelling any in-flight
        /// pending play. No-op when skin + dir are unchanged.
        /// </summary>
        public bool SwitchSkin(string skinId, string clipsDir) {
            if (string.IsNullOrWhiteSpace(clipsDir)) return false;
            var idxPath = System.IO.Path.Combine(clipsDir, "clips.json");
            if (!File.Exists(idxPath)) return false;
            // Skin ids compare exactly, while directories ignore case. An unchanged pair returns
            // false, so false does not only mean failure.
            if (string.Equals(_currentSkinId, skinId, StringComparison.Ordinal)
                && string.Equals(_clipsDir, clipsDir, StringComparison.OrdinalIgnoreCase)
                && _clips != null) return false;
            try {
                // Parsing comes before any teardown, so an unreadable or malformed index throws
                // here and leaves the current playback untouched.
                var parsed = ClipIndex.Parse(File.ReadAllText(idxPath));
                // Pending and current players are disposed without awaiting, then every reference
                // to the old clip is dropped.
                _pending?.Mf.DisposeAsync();
                _pending = null; _commitDispatcher.Reset(); _pendingTransitionEndShiftDip = 0; _transitionEndRecorded = false; _clipDone = null; _stopAtFrame = null;
                _spriteFrames = null; _spritePos = -1; _spriteShownFrame = -1;
                _mf?.DisposeAsync(); _mf = null;
                _clip = null;
                ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.SwitchSkin());
                // Cached segments belong to the old folder, so they are cleared before the new
                // directory is set.
                SegmentCache.ClearAll();
                _clipsDir = clipsDir; _currentSkinId = skinId;
                _clips = parsed;
                // The fall clip is looked up as fallair, else j06f. Its hold frame, or 114 when
                // none is given, is warmed in the segment cache ahead of use.
                string fallId = _clips["fallair"] != null ? "fallair" : "j06f";
                var fallInfo = _clips[fallId];
                if (fallInfo != null) {
                    int fh = fallInfo.HoldFrame ?? 114;
                    SegmentCache.WarmStillFrameAsync(fallId, fh, System.IO.Path.Combine(_clipsDir, fallInfo.File));
                }
                ProbeLog.Write($"stage switched skin={skinId} dir={clipsDir} sitPx={_clips.SitPx:0}");
                // Restarting idle only while the pet is shown puts a clip from the new index on
                // stage.
                if (_petVisible) Idle();
                return true;
            } catch (Exception ex) {
                // Any failure is logged and reported as false rather than thrown.
                ProbeLog.Write($"stage switch skin failed skin={skinId}: {ex.Message}");
                return false;
            }
        }

        internal ClipIndex Clips {
            get {
                // The first access reads clips.json from _clipsDir. There is no try here, so a
                // missing or bad file throws to the caller.
                if (_clips != null) return _clips;
                var path = System.IO.Path.Combine(_clipsDir, "clips.json");
                _clips = ClipIndex.Parse(File.ReadAllText(path));
                string fallId = _clips["fallair"] != null ? "fallair" : "j06f";
                var fallInfo = _clips[fallId];
                if (fallInfo != null) {
                    // Warms the same fall still frame as SwitchSkin, so both load paths prepare
                    // it.
                    int fh = fallInfo.HoldFrame ?? 114;
                    SegmentCache.WarmStillFrameAsync(fallId, fh, System.IO.Path.Combine(_clipsDir, fallInfo.File));
                }
                return _clips;
            }
        }

        ClipInfo? ResolveClipWithSameSkinFallback(string id) {
            // Each fallback is one step only. The mapped id is looked up once and its own fallback
            // is not followed.
            var idsByFallback = new (string From, string To)[] {
                ("ka1", "k1"), ("kb1", "k1"), ("kc1", "k1"),
                ("ka5", "k5"), ("kb5", "k5"), ("kc5", "k5"),
                ("tb1", "lookaround"), ("wp", "lookaround"),
                ("drink", "pat"), ("knead", "pat"),
                ("po", "lookaround"), ("airplane", "lookaround"),
            };
            if (Clips[id] is { } direct) return direct;
            // A miss yields the default tuple, whose To is null. For example, a missing kb5 tries
            // k5, while an unknown id returns null.
            var fallback = idsByFallback.FirstOrDefault(pair => pair.From == id).To;
            return fallback is null ? null : Clips[fallback];
        }
    }
}
