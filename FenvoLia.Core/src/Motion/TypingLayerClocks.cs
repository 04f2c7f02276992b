/*
 * Drives two animation cursors for a layered typing animation. The tail cursor loops over a tail
 * frame strip at a damped rate that follows typing, pausing and hover input. The head cursor moves
 * through segments of a head asset under a mode state machine covering drift, blinks, glances,
 * half-lid and rejoin. Reset sets frame counts and the head spec and must come before Step, which
 * is called each frame. RecordKeyPress, RecordMouseNudge and BeginRejoin mostly set flags and
 * timestamps that Step and StepHeadClock act on later. Events are returned as lists from
 * RecordKeyPress and Step, and all random timing comes from the single _rng.
 */
namespace FenvoLia.Core.Motion;

/// <summary>Two clocks (tail + head) plus the head-state machine for the layered typing animation.</summary>
public sealed class TypingLayerClocks
{
    /// <summary>
    /// Read on every Step and input call, so a replacement takes effect on the next call.
    /// </summary>
    public TypingLayerParams Params { get; set; }
    /// <summary>
    /// Continuous tail position in frames; while looping it stays in [0, frame count) and is
    /// floored to pick the drawn frame.
    /// </summary>
    public double TailCursor { get; private set; }
    /// <summary>Current continuous head-asset frame.</summary>
    public double HeadCursor { get; private set; }
    /// <summary>
    /// Multiplier on the tail fps; Step keeps it between the idle floor and HardMaxRate.
    /// </summary>
    public double TailRate { get; private set; } = 0.9;
    public TypingHeadMode HeadMode { get; private set; }

    /// <summary>
    /// Upper bound for every tail and head segment rate, and the tail target while an unlocked
    /// rejoin runs the strip to its end.
    /// </summary>
    public const double HardMaxRate = 2.5;
    /// <summary>
    /// An interrupted segment that has covered at most this fraction of its span plays back to its
    /// start; past it, it finishes forward.
    /// </summary>
    public const double SmartReversalThreshold = 0.62;
    public const double SmartReversalRate = 2.3;

    private TypingLayerRng _rng;
    private int _tailFrameCount = 1;
    private double _tailFps = 60;
    /// <summary>
    /// Velocity of the critically damped spring that moves TailRate toward its target.
    /// </summary>
    private double _tailRateVelocity;

    private double _lastKeyAt = double.NegativeInfinity;
    /// <summary>
    /// Keypress times from the last second; their count is compared with the burst threshold.
    /// </summary>
    private readonly List<double> _recentKeyTimes = new(16);
    /// <summary>
    /// Until this time the tail target is raised to at least the burst rate.
    /// </summary>
    private double _burstUntil = double.NegativeInfinity;
    private double _lastBurstAt = double.NegativeInfinity;
    /// <summary>
    /// Stays infinite until Reset, so no micro flick can fire before Reset.
    /// </summary>
    private double _nextMicroFlickAt = double.PositiveInfinity;
    private double _microFlickUntil = double.NegativeInfinity;

    private TypingHeadLayerSpec _headSpec = new(30, 1, 0, 0, 0, false);
    /// <summary>
    /// Direction of the neutral drift ping-pong: +1 toward NeutralTo, -1 back toward NeutralFrom.
    /// </summary>
    private double _neutralDir = 1;
    /// <summary>
    /// Bounds and speed of the current head segment, shared by the blink, glance, half-lid and
    /// Reversing modes.
    /// </summary>
    private int _activeSegFrom, _activeSegTo;
    private double _activeSegRate = 1;
    private double _halfLidDir = 1;
    /// <summary>
    /// When set, the next ScheduleNextBlink gives a 0.14–0.22 s gap, which makes the following
    /// blink a quick second blink.
    /// </summary>
    private bool _pendingDoubleBlink;
    private bool _useAlternateBlink;
    private double _nextBlinkAt = double.PositiveInfinity;
    private double _lastGlanceDownAt = double.NegativeInfinity;
    private double _lastGlanceScreenAt = double.NegativeInfinity;
    private double _lastGlanceMouseAt = double.NegativeInfinity;
    /// <summary>
    /// Allows one hover screen glance per pause; RecordKeyPress clears it.
    /// </summary>
    private bool _didHoverScreenGlance;
    /// <summary>
    /// Queued glances are taken only in NeutralDrift and are dropped if that step cannot start
    /// them.
    /// </summary>
    private bool _queuedGlanceDown;
    private bool _queuedGlanceMouse;
    /// <summary>
    /// Rejoin flags: requested by BeginRejoin, emitted once the head reaches NeutralFrom, and
    /// locked once the tail sits at frame 0.
    /// </summary>
    private bool _rejoinRequested;
    private bool _rejoinEmitted;
    private bool _tailRejoinLocked;
    /// <summary>
    /// Remembers a hover wait seen in Step, so the next keypress counts as a resume even if the
    /// caller passes wasPaused false.
    /// </summary>
    private bool _wasPausedState;

    public TypingLayerClocks(TypingLayerParams? @params = null, ulong seed = 0x77747970696E6701)
    {
        // A null argument falls back to TypingLayerParams.Default.
        Params = @params ?? TypingLayerParams.Default;
        _rng = new TypingLayerRng(seed);
    }

    /// <summary>
    /// Frame count and fps are floored at 1. The head is put at NeutralFrom in NeutralDrift, the
    /// first micro flick and blink are scheduled from now, and all glance and rejoin state is
    /// cleared.
    /// </summary>
    public void Reset(int tailFrameCount, double tailFps, TypingHeadLayerSpec headSpec,
        double now, bool initialTyping = true)
    {
        _tailFrameCount = Math.Max(1, tailFrameCount);
        _tailFps = Math.Max(1, tailFps);
        _headSpec = headSpec;
        TailCursor = 0;
        TailRate = initialTyping ? Params.TypingTailTypingRate : Params.TypingTailPauseRate;
        _tailRateVelocity = 0;
        // With initialTyping false the last key time is infinite, and Step then treats the pause
        // ramp as already complete.
        _lastKeyAt = initialTyping ? now : double.NegativeInfinity;
        _recentKeyTimes.Clear();
        _burstUntil = double.NegativeInfinity;
        _lastBurstAt = double.NegativeInfinity;
        _microFlickUntil = double.NegativeInfinity;
        _nextMicroFlickAt = now + _rng.NextRange(Params.IdleMicroMinSeconds, Params.IdleMicroMaxSeconds);
        HeadCursor = headSpec.NeutralFrom;
        HeadMode = TypingHeadMode.NeutralDrift;
        _neutralDir = 1;
        _activeSegFrom = headSpec.NeutralFrom;
        _activeSegTo = headSpec.NeutralTo;
        _activeSegRate = Params.TypingHeadDriftRate;
        _halfLidDir = 1;
        _pendingDoubleBlink = false;
        _useAlternateBlink = false;
        _nextBlinkAt = now + _rng.NextRange(Params.IdleBlinkMinSeconds, Params.IdleBlinkMaxSeconds);
        _lastGlanceDownAt = double.NegativeInfinity;
        _lastGlanceScreenAt = double.NegativeInfinity;
        _lastGlanceMouseAt = double.NegativeInfinity;
        _didHoverScreenGlance = false;
        _queuedGlanceDown = false;
        _queuedGlanceMouse = false;
        _rejoinRequested = false;
        _rejoinEmitted = false;
        _tailRejoinLocked = false;
        _wasPausedState = !initialTyping;
    }

    /// <summary>True once the head clock has completed a rejoin (safe for final body mask).</summary>
    public bool IsHeadAtRejoinExit =>
        (HeadMode == TypingHeadMode.NeutralDrift
            && (int)Math.Round(HeadCursor) == _headSpec.NeutralFrom)
        || _rejoinEmitted;

    /// <summary>True when the tail clock sits at frame 0. Exit must not cut while true.</summary>
    public bool IsTailAtRejoinExit =>
        _tailRejoinLocked || _tailFrameCount <= 1 || TailCursor <= 1;

    /// <summary>
    /// Returns no events for a non-finite time. A keypress cancels any pending rejoin, and a burst
    /// or resume can raise a "flick" event once per burst cooldown.
    /// </summary>
    public IReadOnlyList<TypingLayerEvent> RecordKeyPress(double now, bool wasPaused)
    {
        if (!double.IsFinite(now)) return Array.Empty<TypingLayerEvent>();
        var events = new List<TypingLayerEvent>(2);
        _lastKeyAt = now;
        _didHoverScreenGlance = false;
        _rejoinRequested = false;
        _rejoinEmitted = false;
        _tailRejoinLocked = false;

        _recentKeyTimes.Add(now);
        // Only keys strictly older than one second are dropped, so a key exactly one second old
        // still counts toward a burst.
        var cutoff = now - 1.0;
        _recentKeyTimes.RemoveAll(t => t < cutoff);
        var resumedFromHoverWait = wasPaused || _wasPausedState;
        _wasPausedState = false;
        if (resumedFromHoverWait || _recentKeyTimes.Count >= Params.TypingTailBurstKeysPerSecond)
        {
            if (now - _lastBurstAt >= Params.TypingTailBurstCooldownSeconds)
            {
                _lastBurstAt = now;
                _burstUntil = now + Params.TypingTailBurstDurationSeconds;
                events.Add(new("flick", resumedFromHoverWait ? "reason=resume" : "reason=burst", now));
            }
        }

        // A downward glance is queued only on resume from a pause and is started later by
        // StepHeadClock.
        if (resumedFromHoverWait
            && now - _lastGlanceDownAt >= Params.TypingHeadGlanceCooldownSeconds)
            _queuedGlanceDown = true;

        // Any half-lid state wakes at once; a screen glance is cut short on resume.
        switch (HeadMode)
        {
            case TypingHeadMode.HalfLidEnter or TypingHeadMode.HalfLidHold or TypingHeadMode.HalfLidBlink:
                BeginHalfLidExit();
                break;
            case TypingHeadMode.GlanceScreen when resumedFromHoverWait && !_rejoinRequested:
                InterruptActiveHeadSegment();
                break;
        }
        return events;
    }

    /// <summary>
    /// Ignored during a rejoin. It only queues a glance; the cooldown timestamp is updated when
    /// StepHeadClock actually starts it.
    /// </summary>
    public void RecordMouseNudge(double now)
    {
        if (!double.IsFinite(now) || _rejoinRequested) return;
        if (now - _lastGlanceMouseAt >= Params.TypingHeadGlanceCooldownSeconds)
            _queuedGlanceMouse = true;
    }

    /// <summary>
    /// If the tail is at frame 0 or 1, or the strip has one frame, it locks at 0 at once. Otherwise
    /// Step runs it forward at HardMaxRate to the end of the strip and locks there.
    /// </summary>
    public void BeginRejoin(double now)
    {
        _rejoinRequested = true;

        if (_tailFrameCount <= 1 || TailCursor <= 1)
        {
            _tailRejoinLocked = true;
            TailCursor = 0;
        }
        else _tailRejoinLocked = false;

        _queuedGlanceDown = false;
        _queuedGlanceMouse = false;
        _pendingDoubleBlink = false;

        // Blink, half-lid blink, exit and Reversing modes are not switched; they finish on their
        // own and CompleteActiveHeadSegmentToNeutral emits the rejoin event.
        switch (HeadMode)
        {
            case TypingHeadMode.NeutralDrift:
                HeadMode = TypingHeadMode.Rejoining;
                break;
            case TypingHeadMode.HalfLidEnter or TypingHeadMode.HalfLidHold:
                BeginHalfLidExit();
                break;
            case TypingHeadMode.GlanceDown or TypingHeadMode.GlanceScreen:
                InterruptActiveHeadSegment();
                break;
        }
    }

    /// <summary>
    /// Order matters: the pause flag is updated, the tail target is chosen, the spring advances
    /// TailRate, the tail cursor moves, and only then does the head clock step.
    /// </summary>
    public TypingLayerStepResult Step(double dt, double now, bool isTyping,
        bool isHoverWait, double hoverWaitElapsed, bool isFastTyping)
    {
        // Non-finite or negative dt becomes 0, which freezes the tail; steps above 0.1 s are
        // capped so a long stall cannot jump the clocks.
        var clampedDt = double.IsFinite(dt) && dt > 0 ? Math.Min(0.1, dt) : 0;
        var events = new List<TypingLayerEvent>(4);
        if (!isTyping && isHoverWait) _wasPausedState = true;
        else if (isTyping) _wasPausedState = false;

        // Lowest allowed tail rate, at least 0.05, used for clamping and as the locked rejoin
        // target.
        var tailIdle = Math.Max(0.05, Params.TypingTailIdleRate);
        double targetRate;
        if (isTyping) targetRate = Params.TypingTailTypingRate;
        else if (isHoverWait && hoverWaitElapsed >= Params.TypingTailIdleAfterSeconds)
            targetRate = Params.TypingTailIdleRate;
        else
        {
            // With no key recorded, the pause ramp counts as complete. Example: typing rate 1.2,
            // pause rate 0.6, 2 s ramp and 1 s since the last key give speedT 0.5 and pauseRate
            // 0.9.
            var sinceKey = double.IsFinite(_lastKeyAt) ? Math.Max(0, now - _lastKeyAt)
                : Params.TypingTailPauseRampSeconds;
            var speedT = Math.Min(1, sinceKey / Params.TypingTailPauseRampSeconds);
            var pauseRate = Params.TypingTailTypingRate
                            + (Params.TypingTailPauseRate - Params.TypingTailTypingRate) * speedT;
            // After the ramp, a hover wait blends from pauseRate toward the idle rate over the gap
            // up to TypingTailIdleAfterSeconds, with that gap floored at 0.5 s.
            targetRate = isHoverWait && hoverWaitElapsed > Params.TypingTailPauseRampSeconds
                ? pauseRate + (Params.TypingTailIdleRate - pauseRate)
                  * Math.Clamp((hoverWaitElapsed - Params.TypingTailPauseRampSeconds)
                               / Math.Max(0.5, Params.TypingTailIdleAfterSeconds
                                                - Params.TypingTailPauseRampSeconds), 0, 1)
                : pauseRate;
        }

        // Rejoin overrides a burst, and a burst overrides micro flicks; micro flicks only apply
        // while hovering without typing.
        if (_rejoinRequested) targetRate = _tailRejoinLocked ? tailIdle : HardMaxRate;
        else if (now < _burstUntil) targetRate = Math.Max(targetRate, Params.TypingTailBurstRate);
        else if (isHoverWait && !isTyping)
        {
            // Outside hover the next flick time does not advance, so an overdue flick fires on the
            // first hover step.
            if (now >= _nextMicroFlickAt)
            {
                _microFlickUntil = now + Params.TypingTailMicroDurationSeconds;
                _nextMicroFlickAt = now + _rng.NextRange(Params.IdleMicroMinSeconds, Params.IdleMicroMaxSeconds);
                events.Add(new("flick", "reason=micro", now));
            }
            if (now < _microFlickUntil) targetRate = Math.Max(targetRate, Params.TypingTailMicroRate);
        }
        targetRate = Math.Clamp(targetRate, tailIdle, HardMaxRate);

        if (clampedDt > 0)
        {
            // Closed form of a critically damped spring: x(t) = (x0 + b·t)·e^(−ωt) with b = v0 +
            // ω·x0, and velocity (v0 − b·ω·t)·e^(−ωt). It is exact for any dt; ω = 2/τ with τ
            // floored at 0.04, so ω is at most 50.
            var omega = 2 / Math.Max(0.04, Params.TypingTailDampingTauSeconds);
            var x = TailRate - targetRate;
            var expTerm = Math.Exp(-omega * clampedDt);
            var b = _tailRateVelocity + omega * x;
            var newX = (x + b * clampedDt) * expTerm;
            var newVelocity = (_tailRateVelocity - b * omega * clampedDt) * expTerm;
            // The clamp does not zero the velocity, so the spring keeps pushing toward the target.
            TailRate = Math.Clamp(targetRate + newX, tailIdle, HardMaxRate);
            _tailRateVelocity = newVelocity;
            // Example: rate 1.0 at 60 fps with dt 1/60 advances exactly one frame.
            var framesPerSecond = TailRate * _tailFps;
            var advance = framesPerSecond * clampedDt;

            if (_tailFrameCount > 1)
            {
                var max = (double)_tailFrameCount;
                // During a rejoin the tail does not wrap. When the next advance reaches the end it
                // snaps to 0 and locks.
                if (_rejoinRequested)
                {
                    if (_tailRejoinLocked) TailCursor = 0;
                    else if (TailCursor + advance >= max)
                    {
                        TailCursor = 0;
                        _tailRejoinLocked = true;
                    }
                    else TailCursor += advance;
                }
                else
                {
                    // Modulo wraps the loop; the guard keeps the result non-negative.
                    var wrapped = (TailCursor + advance) % max;
                    if (wrapped < 0) wrapped += max;
                    TailCursor = wrapped;
                }
            }
            else TailCursor = 0;
        }

        var tailFrame = Math.Clamp((int)Math.Floor(TailCursor), 0, _tailFrameCount - 1);
        StepHeadClock(clampedDt, now, isTyping, isHoverWait, hoverWaitElapsed, isFastTyping, events);
        // The head uses rounding rather than flooring; Math.Round sends halves to the even number.
        var headFrame = Math.Clamp((int)Math.Round(HeadCursor), 0, _headSpec.Frames - 1);

        return new TypingLayerStepResult(tailFrame, TailCursor, TailRate, headFrame, HeadCursor,
            HeadMode, IsHeadAtRejoinExit, events);
    }

    /// <summary>
    /// Example: blink A schedules blink B after a random delay and may set the double flag; when B
    /// fires, the flag gives a 0.14–0.22 s gap, so B and C form the double. Fast typing or half-lid
    /// scales the normal delay.
    /// </summary>
    private void ScheduleNextBlink(double now, bool isFastTyping, bool inHalfLid)
    {
        if (_pendingDoubleBlink)
        {
            _pendingDoubleBlink = false;
            _nextBlinkAt = now + _rng.NextRange(0.14, 0.22);
            return;
        }
        var delay = _rng.NextRange(Params.IdleBlinkMinSeconds, Params.IdleBlinkMaxSeconds);
        if (isFastTyping || inHalfLid) delay *= Params.TypingBlinkFastTypingScale;
        _nextBlinkAt = now + delay;
        if (_rng.NextUnit() < Params.TypingBlinkDoubleChance) _pendingDoubleBlink = true;
    }

    private TypingHeadSegmentSpec? PickBlinkSegment()
    {
        // With both blink segments present, they alternate on each call.
        if (_headSpec.Blink is not null && _headSpec.Blink2 is not null)
        {
            var s = _useAlternateBlink ? _headSpec.Blink2 : _headSpec.Blink;
            _useAlternateBlink = !_useAlternateBlink;
            return s;
        }
        return _headSpec.Blink ?? _headSpec.Blink2;
    }

    /// <summary>
    /// Returns false when the spec has no blink, leaving the mode unchanged. Example: 6 frames at
    /// 30 fps with a 0.1 s target gives rate 2.0, clamped to [0.8, HardMaxRate].
    /// </summary>
    private bool StartBlink(double now, bool fromHalfLid, List<TypingLayerEvent> events)
    {
        var seg = PickBlinkSegment();
        if (seg is null) return false;
        var naturalFrames = Math.Max(1, seg.ActiveEnd - seg.ActiveStart);
        var rate = naturalFrames / (_headSpec.Fps * Params.TypingBlinkDurationSeconds);
        _activeSegFrom = seg.ActiveStart;
        _activeSegTo = seg.ActiveEnd;
        _activeSegRate = Math.Clamp(rate, 0.8, HardMaxRate);
        HeadCursor = seg.ActiveStart;
        HeadMode = fromHalfLid ? TypingHeadMode.HalfLidBlink : TypingHeadMode.Blink;
        events.Add(new("blink", fromHalfLid ? "state=halfLid" : "state=open", now));
        return true;
    }

    /// <summary>
    /// Rates below 0.5 are raised, so a segment always moves.
    /// </summary>
    private void StartSegment(TypingHeadSegmentSpec seg, TypingHeadMode mode, double rate)
    {
        _activeSegFrom = seg.ActiveStart;
        _activeSegTo = seg.ActiveEnd;
        _activeSegRate = Math.Clamp(rate, 0.5, HardMaxRate);
        HeadCursor = seg.ActiveStart;
        HeadMode = mode;
    }

    /// <summary>
    /// Without a half-lid spec the mode switches and the cursor stays put. From a blink the cursor
    /// returns to the hold end; from hold it skips forward to HoldTo. Example: To 40, cursor 30, 30
    /// fps, 0.5 s wake gives 10/15 ≈ 0.67, raised to 1.5.
    /// </summary>
    private void BeginHalfLidExit()
    {
        var hl = _headSpec.HalfLid;
        if (hl is null) { HeadMode = _rejoinRequested ? TypingHeadMode.Rejoining : TypingHeadMode.NeutralDrift; return; }
        if (HeadMode == TypingHeadMode.HalfLidBlink) HeadCursor = hl.HoldTo ?? hl.HoldFrom ?? hl.PeakFrame;
        if (hl.HoldTo is { } ht && HeadCursor < ht && HeadMode == TypingHeadMode.HalfLidHold)
            HeadCursor = ht;
        var remaining = Math.Max(1, hl.To - (int)Math.Round(HeadCursor));
        var rate = remaining / Math.Max(0.01, _headSpec.Fps * Params.TypingHeadHalfLidWakeSeconds);
        _activeSegFrom = hl.From;
        _activeSegTo = hl.To;
        _activeSegRate = Math.Clamp(rate, 1.5, HardMaxRate);
        HeadMode = TypingHeadMode.HalfLidExit;
    }

    /// <summary>
    /// Example: segment 10–20 with the cursor at 15 gives progress 0.5, at most 0.62, so it
    /// reverses back to 10 at rate 2.3. At progress 0.7 the mode stays and the segment finishes
    /// forward at that rate.
    /// </summary>
    private void InterruptActiveHeadSegment()
    {
        var span = Math.Max(1, _activeSegTo - _activeSegFrom);
        var progress = (HeadCursor - _activeSegFrom) / span;
        _activeSegRate = Math.Min(HardMaxRate, SmartReversalRate);
        if (progress <= SmartReversalThreshold) HeadMode = TypingHeadMode.Reversing;
    }

    /// <summary>
    /// Head reached a terminal frame of the current segment.
    /// </summary>
    private void CompleteActiveHeadSegmentToNeutral(double now, List<TypingLayerEvent> events)
    {
        // The cursor snaps to NeutralFrom wherever the segment ended, and the rejoin event is
        // emitted at most once per request.
        HeadCursor = _headSpec.NeutralFrom;
        HeadMode = TypingHeadMode.NeutralDrift;
        _neutralDir = 1;
        if (_rejoinRequested && !_rejoinEmitted)
        {
            _rejoinEmitted = true;
            events.Add(new("rejoin", $"frame={_headSpec.NeutralFrom}", now));
        }
    }

    /// <summary>
    /// A mode switch here takes effect on the next step, so the new segment does not advance until
    /// then.
    /// </summary>
    private void StepHeadClock(double dt, double now, bool isTyping, bool isHoverWait,
        double hoverWaitElapsed, bool isFastTyping, List<TypingLayerEvent> events)
    {
        switch (HeadMode)
        {
            case TypingHeadMode.Unavailable:
                return;

            case TypingHeadMode.NeutralDrift:
                // Checked in priority order: rejoin, half-lid entry, blink, hover screen glance,
                // down glance, mouse glance, then drift.
                if (_rejoinRequested) { HeadMode = TypingHeadMode.Rejoining; return; }
                if (isHoverWait && !isTyping && hoverWaitElapsed >= Params.TypingTailIdleAfterSeconds
                    && _headSpec.HalfLid is { } hl)
                {
                    _activeSegFrom = hl.From;
                    // Entry plays from From up to the hold start, or to the peak if there is no
                    // hold.
                    _activeSegTo = hl.HoldFrom ?? hl.PeakFrame;
                    _activeSegRate = 1.2;
                    HeadCursor = hl.From;
                    HeadMode = TypingHeadMode.HalfLidEnter;
                    return;
                }
                if (now >= _nextBlinkAt)
                {
                    var started = StartBlink(now, false, events);
                    ScheduleNextBlink(now, isFastTyping, false);
                    // With no blink segment the blink is only rescheduled and the step goes on to
                    // the other options.
                    if (started) return;
                }
                if (isHoverWait && !isTyping && hoverWaitElapsed >= 0.4 && !_didHoverScreenGlance
                    && now - _lastGlanceScreenAt >= Params.TypingHeadGlanceCooldownSeconds
                    && _headSpec.GlanceScreen is { } glance)
                {
                    _didHoverScreenGlance = true;
                    _lastGlanceScreenAt = now;
                    StartSegment(glance, TypingHeadMode.GlanceScreen, 1.35);
                    events.Add(new("glance", "type=screen", now));
                    return;
                }
                if (_queuedGlanceDown
                    && now - _lastGlanceDownAt >= Params.TypingHeadGlanceCooldownSeconds
                    && _headSpec.GlanceDown is { } glanceDown)
                {
                    _queuedGlanceDown = false;
                    _lastGlanceDownAt = now;
                    StartSegment(glanceDown, TypingHeadMode.GlanceDown, 1.45);
                    events.Add(new("glance", "type=down", now));
                    return;
                }
                // An unstarted down glance is dropped here, so a queued glance lasts for one
                // NeutralDrift step.
                _queuedGlanceDown = false;
                if (_queuedGlanceMouse
                    && now - _lastGlanceMouseAt >= Params.TypingHeadGlanceCooldownSeconds
                    && _headSpec.GlanceScreen is { } glanceScreen)
                {
                    _queuedGlanceMouse = false;
                    _lastGlanceMouseAt = now;
                    StartSegment(glanceScreen, TypingHeadMode.GlanceScreen, 1.6);
                    events.Add(new("glance", "type=mouse", now));
                    return;
                }
                _queuedGlanceMouse = false;
                {
                    // Ping-pongs between NeutralFrom and NeutralTo; an empty range pins the cursor
                    // at NeutralFrom.
                    var baseF = _headSpec.NeutralFrom;
                    var endF = _headSpec.NeutralTo;
                    if (endF > baseF && dt > 0)
                    {
                        // Drift speed is rate × min(12, 0.4·fps) frames per second; at 30 fps the
                        // span is 12, at 20 fps it is 8.
                        var span = Math.Min(12, _headSpec.Fps * 0.4);
                        HeadCursor = HeadCursor + _neutralDir * Params.TypingHeadDriftRate * span * dt;
                        if (HeadCursor >= endF) { HeadCursor = endF; _neutralDir = -1; }
                        else if (HeadCursor <= baseF) { HeadCursor = baseF; _neutralDir = 1; }
                    }
                    else HeadCursor = baseF;
                }
                break;

            case TypingHeadMode.Blink or TypingHeadMode.GlanceDown or TypingHeadMode.GlanceScreen:
                // Plays forward and returns to neutral once the segment end is reached.
                HeadCursor += _activeSegRate * _headSpec.Fps * dt;
                if (HeadCursor >= _activeSegTo)
                    CompleteActiveHeadSegmentToNeutral(now, events);
                break;

            case TypingHeadMode.HalfLidEnter:
                // Typing, leaving the hover wait, or a rejoin wakes the eye at once.
                if (isTyping || !isHoverWait || _rejoinRequested) { BeginHalfLidExit(); return; }
                HeadCursor += _activeSegRate * _headSpec.Fps * dt;
                if (HeadCursor >= _activeSegTo)
                {
                    HeadCursor = _activeSegTo;
                    HeadMode = TypingHeadMode.HalfLidHold;
                    _halfLidDir = 1;
                    // A blink due within the next second is pushed back to a half-lid schedule, so
                    // the lid does not blink as soon as it settles.
                    if (_nextBlinkAt < now + 1) ScheduleNextBlink(now, false, true);
                }
                break;

            case TypingHeadMode.HalfLidHold:
                if (isTyping || !isHoverWait || _rejoinRequested) { BeginHalfLidExit(); return; }
                if (now >= _nextBlinkAt)
                {
                    var started = StartBlink(now, true, events);
                    ScheduleNextBlink(now, false, true);
                    if (started) return;
                }
                // The hold sways between HoldFrom and HoldTo at 0.35 × fps frames per second, but
                // only when both are set and HoldTo exceeds HoldFrom.
                if (_headSpec.HalfLid is { HoldFrom: { } hf, HoldTo: { } ht } && ht > hf && dt > 0)
                {
                    HeadCursor = HeadCursor + _halfLidDir * 0.35 * _headSpec.Fps * dt;
                    if (HeadCursor >= ht) { HeadCursor = ht; _halfLidDir = -1; }
                    else if (HeadCursor <= hf) { HeadCursor = hf; _halfLidDir = 1; }
                }
                break;

            case TypingHeadMode.HalfLidBlink:
                HeadCursor += _activeSegRate * _headSpec.Fps * dt;
                if (HeadCursor >= _activeSegTo)
                {
                    // After a half-lid blink the head goes back to hold if still idle-hovering;
                    // otherwise it goes to neutral.
                    if (isTyping || !isHoverWait || _rejoinRequested) CompleteActiveHeadSegmentToNeutral(now, events);
                    else if (_headSpec.HalfLid is { } halfLid)
                    {
                        HeadCursor = halfLid.HoldFrom ?? halfLid.PeakFrame;
                        HeadMode = TypingHeadMode.HalfLidHold;
                    }
                    else CompleteActiveHeadSegmentToNeutral(now, events);
                }
                break;

            case TypingHeadMode.HalfLidExit:
                HeadCursor += _activeSegRate * _headSpec.Fps * dt;
                if (HeadCursor >= _activeSegTo)
                    CompleteActiveHeadSegmentToNeutral(now, events);
                break;

            case TypingHeadMode.Reversing:
                // Runs backward to the segment start, then snaps to neutral.
                HeadCursor -= _activeSegRate * _headSpec.Fps * dt;
                if (HeadCursor <= _activeSegFrom)
                    CompleteActiveHeadSegmentToNeutral(now, events);
                break;

            case TypingHeadMode.Rejoining:
                // Moves toward NeutralFrom at a fixed speed, 2.3 × 12 = 27.6 frames/s at 30 fps,
                // and snaps once within max(0.5, step). With dt 0 it only snaps from within 0.5.
                var target = (double)_headSpec.NeutralFrom;
                var diff = target - HeadCursor;
                var fallbackRate = SmartReversalRate * Math.Min(12, _headSpec.Fps * 0.4);
                var step = fallbackRate * dt;
                if (Math.Abs(diff) <= Math.Max(0.5, step))
                {
                    HeadCursor = target;
                    HeadMode = TypingHeadMode.NeutralDrift;
                    if (_rejoinRequested && !_rejoinEmitted) { _rejoinEmitted = true; events.Add(new("rejoin", $"frame={_headSpec.NeutralFrom}", now)); }
                }
                else HeadCursor += (diff > 0 ? 1 : -1) * step;
                break;
        }
    }
}
