namespace FenvoLia.Core.Motion;

/// <summary>
/// Host-presence behavior as an explicit, testable state machine.
///
/// The renderer behavior is isolated here from HostWindow so it can be tested
/// without rendering, loop timers or a visible mascot window. Spatial
/// positioning and pointer monitoring still live in HostWindow.
/// </summary>
public sealed class TypingCompanion
{
    /// <summary>Hard cap for loop playback rate.</summary>
    public const double HardMaxLoopRate = 2.5;

    /// <summary>Lower adaptive-stop clamp after typing ends.</summary>
    public const double AdaptiveStopMinSeconds = 0.12;

    /// <summary>Upper adaptive-stop clamp.</summary>
    public const double AdaptiveStopMaxSeconds = 0.35;

    /// <summary>
    /// Stop after a multiple of the recent inter-key interval.
    /// </summary>
    public const double AdaptiveStopMultiplier = 1.4;

    /// <summary>
    /// Mouse-run gap beyond which the human has stopped scrubbing.
    /// </summary>
    public const double MouseScrubProtectSeconds = 0.25;

    /// <summary>Default key interval used until a real key interval exists.</summary>
    private const double DefaultKeyIntervalSeconds = 0.25;
    /// <summary>A silence longer than this starts a fresh cadence measurement.</summary>
    private const double CadenceResetGapSeconds = 1.2;

    /// <summary>Longest pulled-in peak span for fast ping-pong taps.</summary>
    private const int FastTapShortSpanFrames = 9;
    /// <summary>Floor on the pulled-in peak span.</summary>
    private const int MinTapShortSpanFrames = 4;

    private S _phase;
    private TypingMode _mode;
    private TypingMode _pendingMode = TypingMode.Mouse;
    private bool _resting;

    private double _t = double.NaN;
    private double _x;
    private double _y;
    private uint _tick;
    private bool _down;

    private double _lastInputAt = double.NaN;
    private double _streakStart = double.NaN;
    private int _streakKeyCount;
    private double _lastKeyAt = double.NaN;
    private double _sleepStreakStart = double.NaN;
    private int _sleepStreakKeyCount;
    private double _mouseRunStart = double.NaN;
    private double _mouseRunDistanceDip;
    private double _lastMouseAt = double.NaN;
    private double _lastMouseMovedAt = double.NaN;
    private readonly Queue<double> _keyTimes = new Queue<double>(4);
    private double _lastPushAt = double.NaN;

    private bool _forced;
    private double _cooldownUntil = double.NegativeInfinity;
    private double _settleAt;
    private double _modeSince;
    private double _phaseSince;
    private double _reminderSince = double.NaN;
    private bool _reminderPending;

    private Paw? _playing;
    private Paw? _queued;
    private bool _strikeWasRight;
    private double _pawSince;
    private int _pawSeq;

    private double _lastSessionActivityAt = double.NaN;
    private double _typingQuietUntil = double.NegativeInfinity;
    private double _pendingNextActionOriginAt = double.NaN;

    private double _typingIntensity;
    private double _smoothedLoopRate;
    private readonly List<double> _recentKeyIntervals = new List<double>(4);
    private double _lastLoopKeyAt = double.NaN;
    private bool _loopKeyImpulsePending;
    private bool _loopWakeFromRest;
    private bool _loopStoppedAtExit = true;
    private bool _loopSettling;
    private int? _loopTargetExit;
    private TypingLoopPhase _loopPhase = TypingLoopPhase.HoverWait;
    private double _loopHoverAnchorFrame = double.NaN;
    private double _loopHoverElapsed;

    private TapPhase _tapPhase;
    private double _tapCursor;
    private int _tapPeakFrame;
    private double _tapRate = 2.0;
    private bool _tapKeyImpulsePending;
    private int _tapPendingCount;
    private readonly Queue<double> _tapPendingTimestamps = new Queue<double>(8);
    private readonly List<double> _tapRecentIntervals = new List<double>(4);
    private double _lastTapKeyAt = double.NaN;
    private int _tapStartedCount;
    private int _tapCompletedCount;
    private double _tapLastStartDelay;

    public TypingPhase Phase => _phase switch
    {
        S.Off => TypingPhase.Off,
        S.Approach => TypingPhase.Approach,
        S.Settle => TypingPhase.Settle,
        S.Session => _resting ? TypingPhase.Rest : _mode == TypingMode.Keys ? TypingPhase.Keys : TypingPhase.Mouse,
        S.Switching => TypingPhase.Switching,
        S.Leaving => TypingPhase.Leaving,
        _ => TypingPhase.Cooldown,
    };

    public TypingMode Mode => _mode;

    // Held through every stage of the session (come -> play -> leave), so a
    // concurrent exit defers while ANY stage is active, not only once paws are
    // up.
    public bool HoldsStage => _phase is S.Approach or S.Settle or S.Session or S.Switching or S.Leaving;

    public int PawSeq => _pawSeq;

    /// <summary>True while a paw plays; PawQueued while another waits behind it.</summary>
    public bool PawBusy => _playing is not null;
    public bool PawQueued => _queued is not null;

    /// <summary>Why the session was torn down abnormally ("watchdog-*",
    /// "interrupt" or a caller-supplied reason) -- null on a normal end.</summary>
    public string? LastAbortReason { get; private set; }

    public double StreakStart => _streakStart;
    public bool ForcedPending => _forced;

    /// <summary>Typing intensity, 0..1. Decays over time and increases on each
    /// raw keyboard press.</summary>
    public double TypingIntensity => _typingIntensity;

    /// <summary>Current loop playback rate in frames/second (0 when input idle).</summary>
    public double CurrentLoopRate => _smoothedLoopRate;

    /// <summary>True when the boundary-aware loop is in a decelerating settle to a loop boundary.</summary>
    public bool IsLoopSettling => _loopSettling;

    /// <summary>Public loop runtime phase, so renderers do not infer hover locally.</summary>
    public TypingLoopPhase CurrentLoopPhase => _loopPhase;

    /// <summary>Raw keys accepted in the current typing streak.</summary>
    public int StreakKeyCount => _streakKeyCount;

    /// <summary>Time at which the current sleep run began (NaN = none). The
    /// sleep run keeps its own start and resets after its own key gap.</summary>
    public double SleepStreakStart => _sleepStreakStart;

    /// <summary>True while no session holds the stage and the last key is
    /// still inside the typing or sleep gap.</summary>
    public bool IsWarmingStreak(double now)
        => !HoldsStage
        && double.IsFinite(now)
        && !double.IsNaN(_lastKeyAt)
        && now - _lastKeyAt < Math.Max(MotionParams.TypingGapSeconds, MotionParams.TypingSleepRerollGapSeconds);

    /// <summary>Time from the last key until the loop stops: 1.4 x the median
    /// of the recent inter-key gaps, clamped, so the loop winds down in
    /// proportion to the player's own cadence.</summary>
    public double AdaptiveStopAfterSeconds
        => Math.Clamp(MedianInterval(_recentKeyIntervals, DefaultKeyIntervalSeconds)
            * AdaptiveStopMultiplier, AdaptiveStopMinSeconds, AdaptiveStopMaxSeconds);

    // ===== Mouse mini-loop paw =====

    /// <summary>True while a mouse tap plays or is queued.</summary>
    public bool IsMouseTapKeyActive => _tapPhase != TapPhase.Idle || _tapPendingCount > 0;
    public int MouseTapStartedCount => _tapStartedCount;
    public int MouseTapCompletedCount => _tapCompletedCount;
    public double LastMouseTapStartDelaySeconds => _tapLastStartDelay;


    // True while a session holds the stage or the post-session quiet window
    // is still running.
    public bool IsInTypingQuietWindow(double now)
    {
        if (HoldsStage) return true;
        if (!double.IsFinite(now) || !double.IsFinite(_typingQuietUntil)) return false;
        return now < _typingQuietUntil;
    }

    public double TypingQuietRemaining(double now)
    {
        if (HoldsStage) return Math.Max(0.0, MotionParams.TypingQuietAfterSeconds);
        if (!double.IsFinite(now) || !double.IsFinite(_typingQuietUntil)) return 0.0;
        return Math.Max(0.0, _typingQuietUntil - now);
    }

    /// <summary>One-shot age in seconds of the session's last action, consumed
    /// by the first ordinary action after the session. Returns null while the
    /// companion holds a stage, before the quiet window ends, or when the
    /// action is older than 600 s.</summary>
    public double? ConsumePendingNextActionElapsed(double now)
    {
        if (HoldsStage || !double.IsFinite(now) || double.IsNaN(_pendingNextActionOriginAt)) return null;
        if (double.IsFinite(_typingQuietUntil) && now < _typingQuietUntil) return null;
        double age = Math.Max(0.0, now - _pendingNextActionOriginAt);
        _pendingNextActionOriginAt = double.NaN;
        return age > 600.0 ? null : age;
    }

    /// <summary>Continuous loop playback formula shared by renderers.</summary>
    public static double AdvanceLoopFrame(
        double current,
        int fromFrame,
        int toFrame,
        double rate,
        double fps,
        double dt)
    {
        // Either argument order is accepted; the range is inclusive, so frames 10..19 give a span
        // of 10 positions.
        int lo = Math.Min(fromFrame, toFrame);
        int hi = Math.Max(fromFrame, toFrame);
        double span = hi - lo + 1;
        // A degenerate range or a non-positive or non-finite rate, fps or dt freezes the position,
        // only clamping it into the range (NaN falls back to lo).
        if (span <= 1.0 || !double.IsFinite(rate) || rate <= 0.0
            || !double.IsFinite(fps) || fps <= 0.0 || !double.IsFinite(dt) || dt <= 0.0)
            return Math.Clamp(double.IsFinite(current) ? current : lo, lo, hi);
        // The caller's rate is capped at HardMaxLoopRate, so no setting can spin the loop faster
        // than 2.5.
        double safeRate = Math.Min(HardMaxLoopRate, rate);
        double nextRaw = (double.IsFinite(current) ? current : lo) - lo;
        // A position outside the range is first wrapped back into it, because C# % keeps the sign
        // of the dividend.
        if (nextRaw < 0.0 || nextRaw >= span)
        {
            nextRaw %= span;
            if (nextRaw < 0.0) nextRaw += span;
        }
        // Example: range 10..19, current 18.5, rate 2, fps 30, dt 0.05 gives a step of 3 frames,
        // and (8.5 + 3) % 10 = 1.5, so the result is 11.5.
        nextRaw = (nextRaw + safeRate * fps * dt) % span;
        if (nextRaw < 0.0) nextRaw += span;
        return lo + nextRaw;
    }


    // Renderer-facing loop formula, extracted from HostWindow so it can be
    // regression-tested without rendering.
    /// <summary>Full renderer frame step: chooses hover/typing/settling
    /// rules from the current session state, then advances the wrap-around
    /// frame position.</summary>
    public TypingLoopStepResult StepLoopFrame(
        double current,
        int fromFrame,
        int toFrame,
        IReadOnlyList<int>? exits,
        double fps,
        double dt,
        double now)
    {
        int lo = Math.Min(fromFrame, toFrame);
        int hi = Math.Max(fromFrame, toFrame);
        double span = hi - lo + 1;

        // Maps any position into lo..hi+1 with wrap-around; NaN or infinity restarts at lo.
        double WrapPos(double raw)
        {
            if (span <= 1.0) return lo;
            double v = ((double.IsFinite(raw) ? raw : lo) - lo) % span;
            if (v < 0) v += span;
            return lo + v;
        }
        // Forward-only distance from bck to target around the loop, in 0..span. Example: span 10,
        // lo 0, bck 8, target 2 gives 4, not -6.
        double CycFwd(double bck, int target)
        {
            if (span <= 1.0) return 0;
            double f = (target - bck) % span;
            if (f < 0) f += span;
            return f;
        }

        // A bad fps falls back to 60, and dt is capped at 0.1 s so a stalled frame cannot jump the
        // loop far.
        double safeFps = double.IsFinite(fps) && fps > 0 ? fps : 60.0;
        double loopDt = double.IsFinite(dt) && dt > 0 ? Math.Min(0.1, dt) : 0.0;
        // Both rates are floored at 0.5, and minRate never exceeds maxRate, so the clamps below
        // always have a valid range.
        double maxRate = Math.Min(HardMaxLoopRate, Math.Max(0.5, MotionParams.TypingLoopMaxRate));
        double minRate = Math.Min(maxRate, Math.Max(0.5, MotionParams.TypingLoopMinRate));

        // Exits outside the range and duplicates are dropped, and the rest are sorted. With none
        // left, the range ends serve as exits.
        var sortedExits = new List<int>();
        if (exits != null)
        {
            var seen = new HashSet<int>();
            foreach (int e in exits)
            {
                if (e < lo || e > hi || !seen.Add(e)) continue;
                sortedExits.Add(e);
            }
            sortedExits.Sort();
        }
        if (sortedExits.Count == 0)
        {
            sortedExits.Add(lo);
            if (hi != lo) sortedExits.Add(hi);
        }

        double p = WrapPos(current);

        // The keyboard loop only runs in a keyboard-mode session; anywhere
        // else it rests in hover-wait at the current position.
        if (!(_phase == S.Session && _mode == TypingMode.Keys && span > 1.0))
        {
            _smoothedLoopRate = 0.0;
            _loopStoppedAtExit = true;
            _loopSettling = false;
            _loopTargetExit = null;
            _loopPhase = TypingLoopPhase.HoverWait;
            _loopHoverAnchorFrame = double.NaN;
            _loopHoverElapsed = 0.0;
            int f = Math.Clamp((int)Math.Floor(p), lo, hi);
            return new TypingLoopStepResult(p, f, 0.0, true, false, TypingLoopPhase.HoverWait);
        }

        // A new key wins before hover/settling: continue from the current
        // position directly into typing.
        if (_loopKeyImpulsePending)
        {
            // Waking from rest, the first step moves at least one frame.
            bool wakeFromRest = _loopStoppedAtExit || _loopWakeFromRest;
            _loopKeyImpulsePending = false;
            _loopWakeFromRest = false;
            _loopStoppedAtExit = false;
            _loopSettling = false;
            _loopTargetExit = null;
            _loopPhase = TypingLoopPhase.Typing;
            _loopHoverAnchorFrame = double.NaN;
            _loopHoverElapsed = 0.0;
            // The rate jumps straight to the cadence target instead of easing, so a key reacts
            // within the same frame.
            double impulseTarget = ComputeCadenceTargetRate(minRate, maxRate);
            _smoothedLoopRate = Math.Clamp(impulseTarget, minRate, maxRate);
            double step = _smoothedLoopRate * safeFps * loopDt;
            if (wakeFromRest && step < 1.0) step = 1.0;
            double ip = WrapPos(p + step);
            int f = Math.Clamp((int)Math.Floor(ip), lo, hi);
            return new TypingLoopStepResult(ip, f, _smoothedLoopRate, false, false, TypingLoopPhase.Typing);
        }

        // Hover-wait: the loop stopped at an exit, or never played yet. Breathe
        // around the position where the loop came to rest.
        if (_loopStoppedAtExit || double.IsNaN(_lastLoopKeyAt))
        {
            _smoothedLoopRate = 0.0;
            _loopPhase = TypingLoopPhase.HoverWait;
            // The anchor is taken only once per hover wait. Later frames add their offset to it
            // rather than to the moving position, so the hover does not drift.
            if (double.IsNaN(_loopHoverAnchorFrame))
            {
                // A brand-new hover wait: anchor it at the first displayed position.
                _loopHoverAnchorFrame = p;
                _loopHoverElapsed = 0.0;
            }
            _loopHoverElapsed += loopDt;
            // Asymmetric amplitude: up to +A, settling back to 0.6A.
            double intervalCount = Math.Min(4.0, Math.Max(1.0, span - 1.0));
            double upwardAmplitude = Math.Min(3.5, intervalCount);
            double downwardAmplitude = Math.Min(2.0, upwardAmplitude * 0.6);
            // 0.06s stillness, smooth 0.36s rise, 0.23s decay, then a steady sine.
            double offset;
            if (_loopHoverElapsed < 0.06)
            {
                offset = 0.0;
            }
            else if (_loopHoverElapsed < 0.42)
            {
                double t = (_loopHoverElapsed - 0.06) / 0.36;
                // Cosine ease from 0 to 1, so the rise and decay start and end with zero velocity.
                double e = 0.5 - 0.5 * Math.Cos(t * Math.PI);
                offset = upwardAmplitude * e;
            }
            else if (_loopHoverElapsed < 0.65)
            {
                double t = (_loopHoverElapsed - 0.42) / 0.23;
                double e = 0.5 - 0.5 * Math.Cos(t * Math.PI);
                offset = upwardAmplitude + (downwardAmplitude - upwardAmplitude) * e;
            }
            else
            {
                double steady = _loopHoverElapsed - 0.65;
                // A resting companion breathes more slowly.
                double period = _resting ? 2.2 : 1.5;
                double amplitude = Math.Min(1.8, Math.Max(0.6, intervalCount - downwardAmplitude));
                double raw = downwardAmplitude + amplitude
                    * Math.Sin(Math.PI * 2.0 * steady / period);
                // The clamp keeps the sine from dipping below the anchor or past the last interval
                // on short ranges.
                offset = Math.Clamp(raw, 0.0, intervalCount);
            }
            // The offset is relative to the anchor and wraps around the loop range.
            double hp = WrapPos(_loopHoverAnchorFrame + offset);
            // Hover rounds to the nearest frame, while typing and settling floor.
            int f = Math.Clamp((int)Math.Round(hp), lo, hi);
            return new TypingLoopStepResult(hp, f, 0.0, true, false, TypingLoopPhase.HoverWait);
        }

        double elapsedSinceKey = Math.Max(0.0, now - _lastLoopKeyAt);
        double currentStopAfter = AdaptiveStopAfterSeconds;
        // The tail of the stop window is reserved for settling onto an exit.
        double settleLead = Math.Min(0.14, Math.Max(0.065, currentStopAfter * 0.4));
        double typingUntil = Math.Max(0.05, currentStopAfter - settleLead);

        if (elapsedSinceKey < typingUntil)
        {
            _loopPhase = TypingLoopPhase.Typing;
            double targetRate = ComputeCadenceTargetRate(minRate, maxRate);
            // Exponential ease at about 16 per second. At dt 1/60 each frame closes about 27% of
            // the gap to the target.
            double response = Math.Min(1.0, loopDt * 16.0);
            _smoothedLoopRate = Math.Clamp(
                _smoothedLoopRate + (targetRate - _smoothedLoopRate) * response,
                minRate, maxRate);
            double nextRaw = WrapPos(p + _smoothedLoopRate * safeFps * loopDt);
            int fOut = Math.Clamp((int)Math.Floor(nextRaw), lo, hi);
            return new TypingLoopStepResult(nextRaw, fOut, _smoothedLoopRate, false, false, TypingLoopPhase.Typing);
        }

        // Finishing mode: once per settling attempt, pick the farthest exit
        // still reachable at full rate within the remaining window (else the
        // nearest), then time the rate so the loop lands on it.
        double remainingWindow = Math.Max(0.012, currentStopAfter - elapsedSinceKey);
        // The exit is chosen once per settle and then kept, so a target does not flip between
        // frames as the window shrinks.
        if (!_loopSettling || _loopTargetExit is not int remembered)
        {
            _loopSettling = true;
            _loopPhase = TypingLoopPhase.Settling;
            double aggregateWindowFrames = maxRate * safeFps * remainingWindow;
            var exitDistances = new List<(double Distance, int Frame)>(sortedExits.Count);
            foreach (int candidate in sortedExits)
                exitDistances.Add((CycFwd(p, candidate), candidate));
            // Ascending by distance: the loop keeps overwriting choice, so it ends at the farthest
            // exit still within reach. With none in reach it falls back to the nearest exit.
            exitDistances.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            (double Distance, int Frame)? choice = null;
            foreach (var item in exitDistances)
            {
                if (item.Distance <= aggregateWindowFrames)
                    choice = item;
            }
            _loopTargetExit = choice?.Frame ?? exitDistances[0].Frame;
        }
        int target = _loopTargetExit ?? sortedExits[0];
        double rawDistance = CycFwd(p, target);
        // Already on the exit, so it stops there and the hover is anchored on the exit frame.
        if (rawDistance <= 1e-6)
        {
            _smoothedLoopRate = 0.0;
            _loopStoppedAtExit = true;
            _loopSettling = false;
            _loopTargetExit = null;
            _loopPhase = TypingLoopPhase.HoverWait;
            _loopHoverAnchorFrame = target;
            _loopHoverElapsed = 0.0;
            return new TypingLoopStepResult(target, target, 0.0, true, false, TypingLoopPhase.HoverWait);
        }
        double finishingRemaining = currentStopAfter - elapsedSinceKey;
        if (finishingRemaining > 0.008)
        {
            // Rate that covers the remaining distance exactly in the remaining time. Example: 6
            // frames at 60 fps in 0.1 s gives 1.0.
            double desired = rawDistance / (safeFps * finishingRemaining);
            _smoothedLoopRate = Math.Clamp(desired, 0.05, maxRate);
        }
        else
        {
            // Past the stop time, it hurries to the exit at full rate.
            _smoothedLoopRate = maxRate;
        }
        double distance = _smoothedLoopRate * safeFps * loopDt;
        // If the exit is closer than this frame's step, land on it and settle.
        if (distance >= rawDistance - 1e-6)
        {
            _smoothedLoopRate = 0.0;
            _loopStoppedAtExit = true;
            _loopSettling = false;
            _loopTargetExit = null;
            _loopPhase = TypingLoopPhase.HoverWait;
            _loopHoverAnchorFrame = target;
            _loopHoverElapsed = 0.0;
            return new TypingLoopStepResult(target, target, 0.0, true, false, TypingLoopPhase.HoverWait);
        }
        _loopPhase = TypingLoopPhase.Settling;
        double next = WrapPos(p + distance);
        int settleFrame = Math.Clamp((int)Math.Floor(next), lo, hi);
        return new TypingLoopStepResult(next, settleFrame, _smoothedLoopRate, false, true, TypingLoopPhase.Settling);
    }

    /// <summary>Mouse tap step for renderers: each queued tap plays from the
    /// start of the active range up to its peak and back (pingPong), or
    /// straight through the range. The caller passes the shape's active
    /// range.</summary>
    public MouseTapKeyStepResult StepMouseTapKey(int activeStart, int activeEnd, bool pingPong, double fps, double dt, double now)
    {
        int lo = Math.Min(activeStart, activeEnd), hi = Math.Max(activeStart, activeEnd);
        // Spans count intervals (hi - lo), unlike the inclusive span of the keyboard loop, and are
        // at least 1.
        int fullSpan = Math.Max(1, hi - lo);
        int shortSpan = Math.Max(1, Math.Min(FastTapShortSpanFrames, fullSpan));

        double safeFps = double.IsFinite(fps) && fps > 0 ? fps : 60.0;
        double loopDt = double.IsFinite(dt) && dt > 0 ? Math.Min(0.1, dt) : 0.0;
        // Tap rates are floored at 1.0 rather than the loop's 0.5.
        double maxRate = Math.Min(HardMaxLoopRate, Math.Max(1.0, MotionParams.TypingLoopMaxRate));

        int EffectiveShortSpan()
        {
            int minSpan = Math.Max(1, Math.Min(MinTapShortSpanFrames, fullSpan));
            double tapHz = _tapRecentIntervals.Count == 0 ? 3.0 : 1.0 / Math.Max(0.05, MedianInterval(_tapRecentIntervals, DefaultKeyIntervalSeconds));
            int spanFrames = shortSpan;
            if (tapHz >= 7.5 || _tapPendingCount >= 2)
            {
                // Very fast or backed-up taps shrink the peak so each tap still completes.
                int reachable = (int)Math.Floor(maxRate * safeFps * 0.9 / Math.Max(1.0, tapHz) * 0.5);
                spanFrames = Math.Max(minSpan, Math.Min(shortSpan, reachable));
                // With two or more taps backed up, the peak shrinks to minSpan + 1 at most,
                // trading travel for throughput.
                if (_tapPendingCount >= 2)
                    spanFrames = Math.Max(minSpan, Math.Min(spanFrames, minSpan + 1));
            }
            return Math.Max(1, Math.Min(fullSpan, spanFrames));
        }

        double TargetTapRate()
        {
            // Any backlog plays at full rate.
            if (_tapPendingCount > 0) return maxRate;
            // Key rates from 2 to 5 Hz map linearly onto 1.8..maxRate. With no interval history
            // 3.5 Hz is assumed, which gives the midpoint.
            double density = Math.Clamp(((_tapRecentIntervals.Count == 0 ? 3.5 : 1.0 / Math.Max(0.05, MedianInterval(_tapRecentIntervals, DefaultKeyIntervalSeconds))) - 2.0) / 3.0, 0.0, 1.0);
            return Math.Min(maxRate, Math.Max(1.8, 1.8 + (maxRate - 1.8) * density));
        }

        int PickPeak()
        {
            double rateForPick = _tapRecentIntervals.Count == 0 ? 3.0 : 1.0 / Math.Max(0.05, MedianInterval(_tapRecentIntervals, DefaultKeyIntervalSeconds));
            // With no history, 3 Hz is assumed, which is below the 3.2 Hz threshold, so the first
            // tap without a backlog plays the full range.
            bool fastTap = rateForPick >= 3.2 || _tapPendingCount > 0;
            if (!(pingPong && fastTap)) return hi;
            // Fast ping-pong taps turn back early instead of playing the full range.
            return lo + EffectiveShortSpan();
        }

        void LaunchNextTap()
        {
            // The dequeued timestamp is the key time of this tap, so the start delay measures
            // queue latency.
            _tapPendingCount = Math.Max(0, _tapPendingCount - 1);
            double startedAt = _tapPendingTimestamps.Count > 0 ? _tapPendingTimestamps.Dequeue() : now;
            _tapLastStartDelay = Math.Max(0, now - startedAt);
            _tapStartedCount++;
            _tapPhase = TapPhase.Lifting;
            _tapCursor = lo;
            _tapPeakFrame = PickPeak();
            _tapRate = TargetTapRate();
            // The impulse forces at least one frame of motion on the tap's first step.
            _tapKeyImpulsePending = true;
        }

        if (_phase != S.Session || _mode != TypingMode.Mouse || _resting)
        {
            // Outside an active mouse session the queue is dropped, so taps never pile up to
            // replay later.
            CancelMouseTapKey();
            return new MouseTapKeyStepResult(false, lo, 0.0, false, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
        }
        if (_tapPhase == TapPhase.Idle)
        {
            if (_tapPendingCount == 0)
                return new MouseTapKeyStepResult(false, lo, 0.0, false, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
            LaunchNextTap();
        }
        else if (_tapPhase == TapPhase.Lifting && _tapPendingCount > 0)
        {
            if (pingPong)
            {
                int shortPeak = lo + EffectiveShortSpan();
                if (_tapCursor < shortPeak) _tapPeakFrame = Math.Min(_tapPeakFrame, shortPeak);
            }
            _tapRate = maxRate;
        }

        double rawDistance = Math.Min(maxRate, Math.Max(1.0, _tapRate)) * safeFps * loopDt;
        if (_tapKeyImpulsePending)
        {
            _tapKeyImpulsePending = false;
            if (rawDistance < 1.0) rawDistance = 1.0;
        }

        // The straight-through shape has no return stroke: reaching hi completes the tap.
        if (!pingPong)
        {
            _tapCursor += rawDistance;
            if (_tapCursor >= hi - 1e-6)
            {
                _tapCompletedCount++;
                if (_tapPendingCount > 0)
                {
                    LaunchNextTap();
                    // The next tap continues one frame past the overshoot, clamped to hi, rather
                    // than restarting at lo. The impulse is cleared because motion already carried
                    // over.
                    int carried = Math.Clamp((int)Math.Floor(_tapCursor + 1.0), lo, hi);
                    _tapCursor = carried;
                    _tapKeyImpulsePending = false;
                    return new MouseTapKeyStepResult(true, carried, _tapRate, false, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
                }
                _tapPhase = TapPhase.Idle;
                _tapCursor = hi;
                return new MouseTapKeyStepResult(false, hi, 0.0, true, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
            }
            int f = Math.Clamp((int)Math.Floor(_tapCursor), lo, hi);
            return new MouseTapKeyStepResult(true, f, _tapRate, false, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
        }

        double remainingDistance = rawDistance;
        // The loop spends one frame's distance across phase changes, so a fast step can finish a
        // lift, a press and start the next tap in one frame.
        while (remainingDistance > 1e-6 && _tapPhase != TapPhase.Idle)
        {
            // The peak is kept at least one frame above lo, so every tap has a visible lift.
            double target = Math.Max(lo + 1, Math.Min(hi, _tapPeakFrame));
            if (_tapPhase == TapPhase.Lifting)
            {
                double dist = target - _tapCursor;
                if (remainingDistance >= dist - 1e-6)
                {
                    remainingDistance = Math.Max(0.0, remainingDistance - Math.Max(0.0, dist));
                    _tapCursor = target;
                    _tapPhase = TapPhase.Pressing;
                }
                else
                {
                    _tapCursor += remainingDistance;
                    remainingDistance = 0.0;
                }
            }
            else // Pressing
            {
                // The press travels back down to lo.
                double dist = _tapCursor - lo;
                if (remainingDistance >= dist - 1e-6)
                {
                    remainingDistance = Math.Max(0.0, remainingDistance - Math.Max(0.0, dist));
                    _tapCursor = lo;
                    _tapCompletedCount++;
                    // The impulse is cleared because leftover distance from this frame already
                    // moves the new tap.
                    if (_tapPendingCount > 0) { LaunchNextTap(); _tapKeyImpulsePending = false; }
                    else
                    {
                        _tapPhase = TapPhase.Idle;
                        return new MouseTapKeyStepResult(false, lo, 0.0, true, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
                    }
                }
                else
                {
                    _tapCursor -= remainingDistance;
                    remainingDistance = 0.0;
                }
            }
        }
        int frame = Math.Clamp((int)Math.Round(_tapCursor), lo, hi);
        return new MouseTapKeyStepResult(_tapPhase != TapPhase.Idle, frame, _tapPhase != TapPhase.Idle ? _tapRate : 0.0, false, _tapStartedCount, _tapCompletedCount, _tapLastStartDelay);
    }

    public void CancelMouseTapKey()
    {
        _tapPhase = TapPhase.Idle;
        _tapPendingCount = 0;
        _tapPendingTimestamps.Clear();
        _tapKeyImpulsePending = false;
        _tapCursor = 0.0;
    }

    /// <summary>Queue one mouse tap and record its interval for the tap
    /// cadence.</summary>
    public void RecordMouseTapKey(double now)
    {
        // Each key owns one tap; the rate adapts to the recent key interval.
        if (!double.IsNaN(_lastTapKeyAt))
        {
            // Gaps under 5 ms are treated as duplicate reports and add no interval; a gap over 1.2
            // s restarts the cadence. Only the last three intervals are kept.
            double gap = now - _lastTapKeyAt;
            if (gap > CadenceResetGapSeconds)
                _tapRecentIntervals.Clear();
            else if (gap >= 0.005)
            {
                _tapRecentIntervals.Add(gap);
                if (_tapRecentIntervals.Count > 3)
                    _tapRecentIntervals.RemoveRange(0, _tapRecentIntervals.Count - 3);
            }
        }
        _lastTapKeyAt = now;
        // Each recorded key owns exactly one tap, paired one-to-one with its timestamp for the
        // start-delay measurement.
        _tapPendingCount++;
        _tapPendingTimestamps.Enqueue(now);
    }


    /// <summary>Seconds since last accepted input (MaxValue before any input).</summary>
    public double IdleFor(double now) => double.IsNaN(_lastInputAt) ? double.MaxValue : now - _lastInputAt;

    /// <summary>Seconds left in the cooldown (0 outside cooldown).</summary>
    public double CooldownRemaining(double now)
        => _phase == S.Cooldown ? Math.Max(0.0, _cooldownUntil - now) : 0.0;

    /// <summary>Dry run for the spawn gate: would an eligible tick start the
    /// companion? No state change.</summary>
    public bool WantsCompany(double now)
    {
        // A cooldown that has expired counts as off even before Tick has moved the phase to Off.
        bool offish = _phase == S.Off || (_phase == S.Cooldown && now >= _cooldownUntil);
        // The configured minimum key count is rounded and floored at 1.
        int minKeys = Math.Max(1, (int)Math.Round(MotionParams.TypingNeedMinKeys));
        return offish
            && !double.IsNaN(_streakStart)
            && !double.IsNaN(_lastKeyAt)
            && now - _lastKeyAt < MotionParams.TypingGapSeconds
            && _lastKeyAt - _streakStart >= MotionParams.TypingNeedSeconds
            && _streakKeyCount >= minKeys;
    }

    /// <summary>Dry run for the sleeping-companion spawn gate: a long enough
    /// run with enough keys inside the sleep gap. No state change.</summary>
    public bool WantsSleepRoll(double now)
    {
        bool offish = _phase == S.Off || (_phase == S.Cooldown && now >= _cooldownUntil);
        int minKeys = Math.Max(1, (int)Math.Round(MotionParams.TypingNeedMinKeys));
        return offish
            && !double.IsNaN(_sleepStreakStart)
            && !double.IsNaN(_lastKeyAt)
            && now - _lastKeyAt < MotionParams.TypingSleepRerollGapSeconds
            && _lastKeyAt - _sleepStreakStart >= MotionParams.TypingNeedSeconds
            && _sleepStreakKeyCount >= minKeys;
    }

    /// <summary>Refresh the come/leave clock while an external move is still in
    /// flight, so a long walk is not mistaken for a stalled move. Other phases
    /// are not refreshed.</summary>
    public void KeepAlive(double now)
    {
        if (_phase is S.Approach or S.Leaving)
            _phaseSince = now;
    }

    /// <summary>
    /// Advance one tick. <paramref name="lastInputTick"/> is GetLastInputInfo's
    /// tick; (x,y) the physical cursor; <paramref name="mouseEvents"/> the hook's mouse-event counter;
    /// eligible = fullscreen/session-locked gate.
    /// </summary>
    public IReadOnlyList<TypingEvent> Tick(double now, uint lastInputTick,
        double x, double y, bool leftDown, bool rightDown, int mouseEvents, bool eligible,
        bool keyTickIsKeyboardOnly = false)
    {
        var events = new List<TypingEvent>(2);

        bool first = double.IsNaN(_t);
        // dt is 0 on the first tick and capped at 100 ms, so a suspended process does not decay
        // intensity or step the loop in one jump.
        double dt = first ? 0.0 : Math.Clamp(now - _t, 0.0, 0.100); // at most 100 ms per tick
        double dx = first ? 0.0 : x - _x;
        double dy = first ? 0.0 : y - _y;
        double speed = first ? 0.0 : Math.Sqrt(dx * dx + dy * dy);
        bool moved = !first && speed > MotionParams.TypingMoveDeadzoneDip;
        bool down = leftDown || rightDown;
        // The edges need a previous sample, so the first tick can never report a press or release.
        bool edge = !first && down && !_down; // just pressed (mouse)
        bool up = !first && !down && _down;   // just released

        // A pure keyboard poll takes any input-tick change as a key; otherwise
        // a tick change only counts as a key when no mouse activity explains it.
        bool keyPressed = keyTickIsKeyboardOnly
            ? !first && lastInputTick != _tick
            : !first && lastInputTick != _tick && mouseEvents == 0 && !moved && !down && !up;
        bool mousePressed = moved || edge || mouseEvents > 0; // pointer activity for idle clocks

        // The samples are stored before the first-tick return, so the second tick has a baseline
        // for deltas and edges.
        _t = now;
        _x = x; _y = y;
        _tick = lastInputTick;
        _down = down;

        if (first)
            return events;

        // watchdog: a paw whose completion never arrived must not strand the phase
        if (_playing is not null && now - _pawSince >= MotionParams.TypingPawTimeoutSeconds)
            PawDone(now, events);

        // Accepted raw input is also session activity while a stage is held.
        if (keyPressed || mousePressed || up)
        {
            _lastInputAt = now;
            if (HoldsStage) _lastSessionActivityAt = now;
        }

        if (moved)
            _lastMouseMovedAt = now;

        // --- accumulate input streams ---
        if (keyPressed)
        {
            // The typing streak and the sleep streak use different gaps, so one pause can restart
            // one streak while the other keeps counting.
            if (double.IsNaN(_lastKeyAt) || now - _lastKeyAt >= MotionParams.TypingGapSeconds)
            {
                // A pause longer than the typing gap starts a new run.
                _streakStart = now;
                _streakKeyCount = 1;
            }
            else
            {
                _streakKeyCount++;
            }
            if (double.IsNaN(_lastKeyAt) || now - _lastKeyAt >= MotionParams.TypingSleepRerollGapSeconds)
            {
                _sleepStreakStart = now;
                _sleepStreakKeyCount = 1;
            }
            else
            {
                _sleepStreakKeyCount++;
            }
            _lastKeyAt = now;
            _keyTimes.Enqueue(now);
            // Only the last TypingBackKeys key times are kept; the switch back to keys compares
            // the oldest against its time window.
            while (_keyTimes.Count > (int)MotionParams.TypingBackKeys)
                _keyTimes.Dequeue();
            // A key breaks the mouse run, so switching to the mouse needs a fresh, uninterrupted
            // run.
            _mouseRunStart = double.NaN;
            _mouseRunDistanceDip = 0.0;
        }
        if (mousePressed)
        {
            // gap -> new mouse run baseline
            if (double.IsNaN(_mouseRunStart) || now - _lastMouseAt > MotionParams.TypingMouseRunGapSeconds)
            {
                _mouseRunStart = now;
                _mouseRunDistanceDip = 0.0;
            }
            if (moved)
                _mouseRunDistanceDip += speed;
            _lastMouseAt = now;
        }

        switch (_phase)
        {
            case S.Off:
            case S.Cooldown:
            {
                // The phase drops from Cooldown to Off first, so an expired cooldown can spawn in
                // this same tick.
                if (_phase == S.Cooldown && now >= _cooldownUntil)
                    _phase = S.Off;

                // spawn gate: eligible, recent key inside the gap, long enough run
                int minKeys = Math.Max(1, (int)Math.Round(MotionParams.TypingNeedMinKeys));
                bool started =
                    !double.IsNaN(_streakStart)
                    && !double.IsNaN(_lastKeyAt)
                    && now - _lastKeyAt < MotionParams.TypingGapSeconds
                    && _lastKeyAt - _streakStart >= MotionParams.TypingNeedSeconds
                    && _streakKeyCount >= minKeys;

                // A forced come ignores the streak and an unexpired cooldown, but still needs
                // eligibility. The flag is spent only when the come actually begins.
                if (eligible && (_forced || (_phase == S.Off && started)))
                {
                    _forced = false;
                    Begin(now, events);
                }
                break;
            }
            case S.Approach:
                // watchdog: an arrival that never came must not strand the come
                if (now - _phaseSince >= MotionParams.TypingApproachTimeoutSeconds)
                    Abort(now, events, "watchdog-approach");
                break;

            case S.Settle:
                // After the settle delay the paws come on in keyboard mode.
                if (now - _settleAt >= MotionParams.TypingPropsFadeSeconds)
                {
                    _phase = S.Session;
                    _phaseSince = now;
                    // Keyboard mode regardless of how the previous session ended. The mouse run is
                    // cleared so movement during the approach cannot trigger an instant switch.
                    _mode = TypingMode.Keys; // always enters in keyboard mode
                    _modeSince = now;
                    _mouseRunStart = double.NaN;
                    _mouseRunDistanceDip = 0.0;
                    events.Add(TypingEvent.PawsOn);
                }
                break;

            case S.Session:
                StepSession(now, keyPressed, edge, moved, dx, mousePressed, events);
                break;

            case S.Switching:
                if (now - _phaseSince >= MotionParams.TypingSwitchTimeoutSeconds)
                {
                    // safety net: a switch never acknowledged. The queued paws
                    // are stale -> drop them.
                    _mode = _pendingMode;
                    _modeSince = now;
                    _phase = S.Session;
                    _phaseSince = now;
                    _resting = false;
                    _playing = _queued = null;
                    // The sequence bump makes completions of the dropped paws fail the
                    // NotifyPawDone gate.
                    _pawSeq++;
                    ResetLoopMotion();
                    CancelMouseTapKey();
                }
                break;

            case S.Leaving:
                if (now - _phaseSince >= MotionParams.TypingLeaveTimeoutSeconds)
                {
                    LastAbortReason = "watchdog-leave";
                    events.Add(TypingEvent.Aborted);
                    // A leave that never completed takes the full cooldown, not the shorter
                    // natural one.
                    Gone(now, events, MotionParams.TypingCooldownMinutes * 60);
                }
                break;
        }

        // The typing loop only runs in keyboard mode.
        if (_phase == S.Session && _mode == TypingMode.Keys)
            StepLoopRate(now, dt, keyPressed);
        else
            ResetLoopMotion();

        return events;
    }

    private static double MedianInterval(List<double> list, double fallback)
    {
        if (list.Count == 0) return fallback;
        var arr = list.ToArray();
        Array.Sort(arr);
        int n = arr.Length;
        // Median of up to three intervals; with an even count it averages the middle two. Example:
        // 0.10, 0.12, 0.20 gives 0.12, so the stop window is 0.168 s.
        if (n % 2 == 1) return arr[n / 2];
        return 0.5 * (arr[n / 2 - 1] + arr[n / 2]);
    }

    /// <summary>Target loop rate from the median of the recent key intervals:
    /// key frequencies from 1.5 to 7.5 per second map linearly onto
    /// minRate..maxRate.</summary>
    private double ComputeCadenceTargetRate(double minRate, double maxRate)
    {
        // Example: a 0.2 s median is 5 keys per second, (5 - 1.5) / 6 = 0.58 of the way from
        // minRate to maxRate. With no history 3 Hz is assumed, which gives 0.25.
        double progress = Math.Clamp(((_recentKeyIntervals.Count == 0 ? 3.0 : 1.0 / Math.Max(0.05, MedianInterval(_recentKeyIntervals, DefaultKeyIntervalSeconds))) - 1.5) / 6.0, 0.0, 1.0);
        return minRate + (maxRate - minRate) * progress;
    }

    /// <summary>Drop the loop's rate/history. Every teardown path calls this
    /// so no residual rate carries over into a spawn.</summary>
    private void ResetLoopMotion()
    {
        _typingIntensity = 0.0;
        _smoothedLoopRate = 0.0;
        _recentKeyIntervals.Clear();
        _lastLoopKeyAt = double.NaN;
        _loopKeyImpulsePending = false;
        _loopWakeFromRest = false;
        _loopStoppedAtExit = true;
        _loopSettling = false;
        _loopTargetExit = null;
        _loopPhase = TypingLoopPhase.HoverWait;
        _loopHoverAnchorFrame = double.NaN;
        _loopHoverElapsed = 0.0;
    }

    /// <summary>
    /// Per-tick loop bookkeeping in keyboard mode: decays the typing intensity,
    /// records the key cadence on each key and eases the loop rate.
    /// </summary>
    private void StepLoopRate(double now, double dt, bool keyPressed)
    {
        double decay = Math.Max(0.01, MotionParams.TypingIntensityDecaySeconds);
        if (_typingIntensity > 0.0 && dt > 0.0)
        {
            // Exponential decay, so the same time constant holds regardless of tick rate.
            _typingIntensity *= Math.Exp(-dt / decay);
            if (_typingIntensity < 0.0001) _typingIntensity = 0.0;
        }

        double maxRate = Math.Min(HardMaxLoopRate, Math.Max(0.5, MotionParams.TypingLoopMaxRate));
        double minRate = Math.Min(maxRate, Math.Max(0.5, MotionParams.TypingLoopMinRate));

        if (keyPressed)
        {
            double keyIntensityDelta = Math.Max(0.0, MotionParams.TypingIntensityPerKey);
            _typingIntensity = Math.Min(1.0, _typingIntensity + keyIntensityDelta);
            // A long silence clears the cadence history; otherwise keep the
            // last three intervals.
            if (!double.IsNaN(_lastLoopKeyAt))
            {
                double gap = now - _lastLoopKeyAt;
                if (gap > CadenceResetGapSeconds)
                    _recentKeyIntervals.Clear();
                else if (gap >= 0.005)
                {
                    _recentKeyIntervals.Add(gap);
                    if (_recentKeyIntervals.Count > 3)
                        _recentKeyIntervals.RemoveRange(0, _recentKeyIntervals.Count - 3);
                }
            }
            _lastLoopKeyAt = now;
            // A new key cancels the hover-wait rest.
            if (_loopStoppedAtExit)
                _loopWakeFromRest = true;
            _loopKeyImpulsePending = true;
            _loopStoppedAtExit = false;
            _loopSettling = false;
            _loopTargetExit = null;
            double nextTarget = ComputeCadenceTargetRate(minRate, maxRate);
            // Same instant jump as the impulse in StepLoopFrame, so both paths agree on the rate
            // for the key's first frame.
            _smoothedLoopRate = Math.Clamp(nextTarget, minRate, maxRate);
            return;
        }

        if (_loopStoppedAtExit || double.IsNaN(_lastLoopKeyAt))
        {
            _smoothedLoopRate = 0.0;
            return;
        }
        double elapsed = Math.Max(0.0, now - _lastLoopKeyAt);
        double stopAfter = AdaptiveStopAfterSeconds;

        // The loop stops at zero only if settling never started; a settle in progress keeps its
        // rate until StepLoopFrame lands it.
        if (elapsed >= stopAfter && !_loopSettling)
        {
            _smoothedLoopRate = 0.0;
            return;
        }

        if (!_loopSettling)
        {
            double target = ComputeCadenceTargetRate(minRate, maxRate);
            double response = Math.Min(1.0, Math.Max(0.0, dt) * 16.0);
            _smoothedLoopRate = Math.Clamp(_smoothedLoopRate + (target - _smoothedLoopRate) * response, minRate, maxRate);
        }
        // While settling, the rate chosen for the remaining stroke is held.
    }

    // ===== main paw state scheduler (keys <-> mouse) =====

    private void StepSession(double now, bool key, bool click, bool moved, double dx, bool mouse,
        List<TypingEvent> events)
    {
        // idle includes mouse activity and the idle budget reset on arrival, not only keys.
        double idle = now - _lastInputAt;
        // A pending reminder closes the session after its idle gap, or after
        // its maximum duration once no paw is playing.
        bool reminderExpired = !double.IsNaN(_reminderSince)
            && (idle >= MotionParams.TypingReminderGapSeconds
                || (now - _reminderSince >= MotionParams.TypingReminderMaxMinutes * 60.0
                    && _playing is null));
        if (idle >= MotionParams.TypingLeaveAfterSeconds || reminderExpired)
        {
            Retract(now, events);
            return;
        }

        // Requires mouse activity on this tick as well as the accumulated distance.
        bool mouseRunAboveThreshold = mouse && _mouseRunDistanceDip >= MotionParams.TypingMouseSwitchDistanceDip;

        // Paws rest after the typing gap; a key, or mouse activity suited to
        // the current mode, wakes them.
        if (!_resting && idle >= MotionParams.TypingGapSeconds)
        {
            _resting = true;
            CancelMouseTapKey();
            events.Add(TypingEvent.PawsRest);
        }
        else if (_resting && (key || (_mode == TypingMode.Mouse ? mouse : mouseRunAboveThreshold)))
        {
            _resting = false;
        }
        if (_resting)
            return;

        double modeElapsed = now - _modeSince;

        if (_mode == TypingMode.Keys)
        {
            if (key)
                Enqueue(now, Paw.Strike, events);
            // A keyboard-to-mouse switch needs distance, minimum time in the mode and minimum run
            // duration all at once.
            if (mouseRunAboveThreshold
                && modeElapsed >= MotionParams.TypingModeMinSeconds
                && MouseRunFor(now) >= MotionParams.TypingMouseRunSeconds)
            {
                BeginSwitch(now, TypingMode.Mouse, TypingEvent.ToMouse, events);
                return;
            }
        }
        else
        {
            if (click)
            {
                // A click drops the tap queue and plays a press.
                CancelMouseTapKey();
                Enqueue(now, Paw.Press, events);
            }

            if (moved)
            {
                if (double.IsNaN(_lastPushAt) || now - _lastPushAt >= MotionParams.TypingPushGapSeconds)
                {
                    _lastPushAt = now;
                    Enqueue(now, dx < 0 ? Paw.PushL : Paw.PushR, events);
                }
            }

            if (key)
            {
                // A key right after a mouse move is treated as mouse-accompanying
                // noise and queues no tap.
                bool keyDuringMouseMove = !double.IsNaN(_lastMouseMovedAt) && now - _lastMouseMovedAt < 0.25;
                if (!keyDuringMouseMove)
                    RecordMouseTapKey(now);

                Enqueue(now, Paw.Tap, events);

                // Back to keys: a full burst of TypingBackKeys keys within the window, the mouse
                // quiet long enough, and the mode old enough.
                if (_keyTimes.Count >= (int)MotionParams.TypingBackKeys
                    && now - _keyTimes.Peek() <= MotionParams.TypingBackWindowSeconds
                    && now - _lastMouseAt >= MotionParams.TypingBackMouseIdleSeconds
                    && modeElapsed >= MotionParams.TypingModeMinSeconds)
                {
                    BeginSwitch(now, TypingMode.Keys, TypingEvent.ToKeys, events);
                }
            }
        }
    }

    /// <summary>
    /// A run whose last sample is older than the run gap counts as 0 s, even if the run has not
    /// been reset yet.
    /// </summary>
    private double MouseRunFor(double now) =>
        !double.IsNaN(_mouseRunStart) && !(now - _lastMouseAt > MotionParams.TypingMouseRunGapSeconds)
            ? now - _mouseRunStart : 0.0;

    // ----- transitions -----

    private void Begin(double now, List<TypingEvent> events)
    {
        LastAbortReason = null;
        _phase = S.Approach;
        _phaseSince = now;
        _mode = TypingMode.Keys;
        _resting = false;
        _playing = _queued = null;
        _strikeWasRight = false;
        _reminderSince = double.NaN;
        _reminderPending = false;
        _keyTimes.Clear();
        // _t already holds this tick's time, because Tick stores it before the phase switch.
        _lastInputAt = _t; // the qualifying key is the first activity
        _lastSessionActivityAt = now;
        // A new session drops the one-shot next-action age left by the previous one.
        _pendingNextActionOriginAt = double.NaN;
        _mouseRunStart = double.NaN;
        _mouseRunDistanceDip = 0.0;
        _tapStartedCount = 0;
        _tapCompletedCount = 0;
        _tapLastStartDelay = 0.0;
        _tapRecentIntervals.Clear();
        _lastTapKeyAt = double.NaN;
        ResetLoopMotion();
        CancelMouseTapKey();
        events.Add(TypingEvent.ComeOver);
    }

    private void BeginSwitch(double now, TypingMode to, TypingEvent ev, List<TypingEvent> events)
    {
        _phase = S.Switching;
        _phaseSince = now;
        _pendingMode = to;
        _playing = _queued = null; // drop old-mode stock; the switch owns the pose
        // A paw completion sent under the old mode no longer matches the sequence number.
        _pawSeq++;                  // judge outcomes recorded under the old mode
        _keyTimes.Clear();          // a new switch needs a fresh burst
        ResetLoopMotion();        // keyboard loop must not run under Mouse mode
        CancelMouseTapKey();        // a Keys-start tap state must not seed Mouse
        events.Add(ev);
    }

    private void Retract(double now, List<TypingEvent> events)
    {
        _phase = S.Leaving;
        _phaseSince = now;
        _playing = _queued = null;
        // An outstanding reminder is carried into Leaving and fires from Gone.
        _reminderPending = !double.IsNaN(_reminderSince);
        _reminderSince = double.NaN;
        ResetLoopMotion();
        CancelMouseTapKey();
        events.Add(TypingEvent.Retract);
    }

    private void Enqueue(double now, Paw act, List<TypingEvent> events)
    {
        // Only one paw plays and one waits. A third request while both are taken is dropped, not
        // queued.
        if (_playing is null)
        {
            _playing = act;
            _pawSince = now;
            _pawSeq++;
            events.Add(EventOf(act));
        }
        else if (_queued is null)
        {
            _queued = act; // fixed 2-deep
        }
    }

    private TypingEvent EventOf(Paw act) => act switch
    {
        Paw.Strike => (_strikeWasRight = !_strikeWasRight) ? TypingEvent.StrikeRight : TypingEvent.StrikeLeft,
        Paw.Tap => TypingEvent.TapKey,
        Paw.Press => TypingEvent.MousePress,
        Paw.PushL => TypingEvent.PushLeft,
        _ => TypingEvent.PushRight,
    };

    // ----- host acknowledgements -----

    /// <summary>The cat reached the station and sat down: the paws come on
    /// after the settle delay.</summary>
    public IReadOnlyList<TypingEvent> NotifyArrived(double now)
    {
        // Late or duplicate acknowledgements outside Approach are ignored.
        if (_phase != S.Approach)
            return Array.Empty<TypingEvent>();

        _phase = S.Settle;
        _phaseSince = now;
        _settleAt = now;
        _lastInputAt = now; // arrival gets a full idle budget
        _lastSessionActivityAt = now;
        return Array.Empty<TypingEvent>();
    }

    public IReadOnlyList<TypingEvent> NotifySwitched()
    {
        if (_phase != S.Switching)
            return Array.Empty<TypingEvent>();
        _mode = _pendingMode;
        // Timestamps use the last tick time, since this acknowledgement carries no clock.
        _modeSince = _t;            // grace applies from the switch itself
        _phase = S.Session;
        _phaseSince = _t;
        _resting = false;
        _playing = _queued = null;
        _pawSeq++;
        ResetLoopMotion();
        CancelMouseTapKey();
        return Array.Empty<TypingEvent>();
    }

    public IReadOnlyList<TypingEvent> NotifyPawDone(double now, int seq)
    {
        var events = new List<TypingEvent>(1);
        // seq gate: a completion for paws the companion already dropped
        // (switch/retract) must not play stock queued before the teardown.
        if (seq != _pawSeq || _playing is null)
            return events;
        PawDone(now, events);
        return events;
    }

    private void PawDone(double now, List<TypingEvent> events)
    {
        _playing = null;
        // Outside Session and Switching the queue is discarded instead of played.
        if (_phase is not (S.Session or S.Switching))
        {
            _queued = null; // paw dies during the fade-out
            return;
        }
        if (_queued is { } next)
        {
            _queued = null;
            _playing = next;
            _pawSince = now;
            _pawSeq++;
            events.Add(EventOf(next));
        }
        // A reminder past its maximum duration leaves once no paw is playing.
        if (_playing is null && !double.IsNaN(_reminderSince)
            && now - _reminderSince >= MotionParams.TypingReminderMaxMinutes * 60.0)
        {
            Retract(now, events);
        }
    }

    public IReadOnlyList<TypingEvent> NotifyGone(double now)
    {
        var events = new List<TypingEvent>(1);
        if (_phase == S.Leaving)
            Gone(now, events, MotionParams.TypingNaturalCooldownSeconds);
        return events;
    }

    private void Gone(double now, List<TypingEvent> events, double cooldownSeconds)
    {
        // Streaks are cleared so the next spawn needs a whole new qualifying run after the leave.
        _streakStart = double.NaN; // a fresh session needs a full run again
        _streakKeyCount = 0;
        _sleepStreakStart = double.NaN;
        _sleepStreakKeyCount = 0;
        _lastKeyAt = double.NaN;
        _mouseRunStart = double.NaN;
        _mouseRunDistanceDip = 0.0;
        _keyTimes.Clear();
        _phaseSince = now;

        // The quiet window and the pending next-action origin both start at
        // the session's last activity.
        double origin = double.IsNaN(_lastSessionActivityAt) ? now : _lastSessionActivityAt;
        double quiet = Math.Max(0.0, MotionParams.TypingQuietAfterSeconds);
        // A zero quiet setting disables the window; the next-action origin is still recorded.
        _typingQuietUntil = quiet > 0.0 ? origin + quiet : double.NegativeInfinity;
        _pendingNextActionOriginAt = origin;

        // A non-positive cooldown goes straight to Off.
        if (cooldownSeconds > 0)
        {
            _phase = S.Cooldown;
            _cooldownUntil = now + cooldownSeconds;
        }
        else
        {
            _phase = S.Off;
            _cooldownUntil = double.NegativeInfinity;
        }

        // A reminder requested during the session fires once the companion is gone.
        if (_reminderPending)
        {
            _reminderPending = false;
            events.Add(TypingEvent.ReminderNow);
        }
    }

    /// <summary>Aggregate a host keyboard prompt while the companion is already
    /// occupying its stage; it fires when the companion has left.</summary>
    public bool RequestReminder(double now)
    {
        // Only an active session or switch accepts a reminder. The first request sets the time;
        // later ones merge into it.
        if (_phase is not (S.Session or S.Switching))
            return false;
        if (double.IsNaN(_reminderSince))
            _reminderSince = now;
        return true;
    }

    /// <summary>The presence or desktop host could not continue: abort any
    /// active session and enter cooldown.</summary>
    public IReadOnlyList<TypingEvent> Interrupt(double now, string reason = "interrupt")
    {
        var events = new List<TypingEvent>(1);
        // Without a held stage this is a no-op and leaves any cooldown untouched.
        if (HoldsStage)
            Abort(now, events, reason);
        return events;
    }

    /// <summary>Interrupted session: clear everything and enter the full cooldown.</summary>
    private void Abort(double now, List<TypingEvent> events, string reason)
    {
        LastAbortReason = reason;
        _streakStart = double.NaN; // same re-arm rule as a normal leave
        _streakKeyCount = 0;
        _sleepStreakStart = double.NaN;
        _sleepStreakKeyCount = 0;
        _lastKeyAt = double.NaN;
        _mouseRunStart = double.NaN;
        _mouseRunDistanceDip = 0.0;
        _keyTimes.Clear();
        _phaseSince = now;
        // No quiet window / origin on an interrupted abort.
        _typingQuietUntil = double.NegativeInfinity;
        // The one-shot age is cleared too, so an aborted session reports nothing to the next
        // ordinary action.
        _pendingNextActionOriginAt = double.NaN;
        double cooldown = MotionParams.TypingCooldownMinutes * 60.0;
        if (cooldown > 0)
        {
            _phase = S.Cooldown;
            _cooldownUntil = now + cooldown;
        }
        else
        {
            _phase = S.Off;
            _cooldownUntil = double.NegativeInfinity;
        }
        _playing = _queued = null;
        _resting = false;
        _reminderSince = double.NaN;
        _reminderPending = false;
        ResetLoopMotion();
        CancelMouseTapKey();
        events.Add(TypingEvent.Aborted);
    }

    // ----- direct actions / debugging -----

    /// <summary>Start a come on the next eligible tick regardless of the
    /// streak and cooldown. No-op while a session holds the stage.</summary>
    public void ForceCome()
    {
        // A force requested during a session is refused rather than deferred.
        if (!HoldsStage)
            _forced = true;
    }

    /// <summary>A come still in Approach abandons its walk and returns to Off;
    /// when asked, the come is forced again on the next eligible tick.</summary>
    public void DeferApproachToLanding(bool rearmForced)
    {
        if (_phase == S.Approach)
        {
            // The phase returns to Off without cooldown or streak reset, so the ordinary gate can
            // also retrigger.
            _phase = S.Off;
            _playing = _queued = null;
            _resting = false;
            ResetLoopMotion();
            CancelMouseTapKey();
        }
        // A re-arm is refused only while a stage is held (not in Approach, which was just cleared
        // above).
        if (rearmForced && !HoldsStage)
            _forced = true;
    }

    /// <summary>Debug reset: clear the cooldown, streaks, quiet window and
    /// everything derived from them.</summary>
    public void ResetCooldown()
    {
        _cooldownUntil = double.NegativeInfinity;
        _typingQuietUntil = double.NegativeInfinity;
        _pendingNextActionOriginAt = double.NaN;
        _lastSessionActivityAt = double.NaN;
        _streakStart = double.NaN;
        _streakKeyCount = 0;
        _sleepStreakStart = double.NaN;
        _sleepStreakKeyCount = 0;
        _lastKeyAt = double.NaN;
        _mouseRunStart = double.NaN;
        _mouseRunDistanceDip = 0.0;
        _lastMouseAt = double.NaN;
        _lastMouseMovedAt = double.NaN;
        _keyTimes.Clear();
        _lastPushAt = double.NaN;
        LastAbortReason = null;
        _forced = false;
        ResetLoopMotion();
        CancelMouseTapKey();
        // Off is entered directly, with no Gone or Abort: no cooldown, reminder or abort event is
        // produced.
        if (_phase == S.Cooldown || HoldsStage)
        {
            // the debug reset also breaks a live session out immediately
            _phase = S.Off;
            _playing = _queued = null;
            _resting = false;
            _reminderSince = double.NaN;
            _reminderPending = false;
        }
    }

    private enum Paw
    {
        Strike,
        Tap,
        Press,
        PushL,
        PushR,
    }

    private enum S
    {
        Off,
        Approach,
        Settle,
        Session,
        Switching,
        Leaving,
        Cooldown,
    }

    private enum TapPhase
    {
        Idle,
        Lifting,
        Pressing,
    }
}
