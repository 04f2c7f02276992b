using System;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Maps horizontal cursor position inside a <see cref="MouseScrub"/> region
/// onto an in-between frame range, using a time-based critically damped spring
/// (frame-rate independent) and an eased return to the mouse-down pose.
/// </summary>
public sealed class MouseScrubTracker
{
    /// <summary>
    /// Convert catch-up half-life (seconds) to spring omega (rad/s) for a critically damped transition.
    /// </summary>
    private const double HalfLifeOmegaFactor = 1.6783469900166605;

    /// <summary>Default position half-life (seconds).</summary>
    public const double DefaultHalfLifeSeconds = 0.02;

    /// <summary>Default rolling window span (DIP).</summary>
    public const double DefaultSpanDip = 480;

    /// <summary>Default max seconds for the ease back to center.</summary>
    public const double MaxReturnSeconds = 0.18;

    /// <summary>
    /// Spring stiffness in rad/s, fixed at construction from the clamped half-life. For example, a
    /// 0.02 s half-life gives about 83.9.
    /// </summary>
    private readonly double _omega;
    private double _pos;
    private double _vel;
    /// <summary>
    /// NaN marks "no window yet". NormalizeWindow anchors on the first finite cursor it sees.
    /// </summary>
    private double _winLeft = double.NaN;

    // Return-to-center easing state.
    private double _returnStartU;
    private double _returnElapsed;
    private double _returnDuration;

    public int FromFrame { get; }

    public int ToFrame { get; }

    public int CenterFrame { get; }

    public double SpanDip { get; }

    /// <summary>Current rolling window left edge (DIP). NaN before first anchor/normalize.</summary>
    public double WindowLeft => _winLeft;

    /// <summary>Current normalized position in track [0, 1].</summary>
    public double Position => _pos;

    /// <summary>Normalized velocity d(pos)/d(t).</summary>
    public double Velocity => _vel;

    /// <summary>Normalized center u for CenterFrame.</summary>
    public double CenterU { get; }

    public int CurrentFrame { get; private set; }

    /// <summary>True while easing back to mouse-down pose.</summary>
    public bool Returning { get; private set; }

    public MouseScrubTracker(
        int fromFrame,
        int toFrame,
        int? centerFrame = null,
        double halfLifeSeconds = DefaultHalfLifeSeconds,
        double spanDip = DefaultSpanDip)
    {
        // Reversed bounds are swapped, so FromFrame <= ToFrame always holds after this point.
        if (toFrame < fromFrame)
        {
            (fromFrame, toFrame) = (toFrame, fromFrame);
        }

        FromFrame = fromFrame;
        ToFrame = toFrame;

        // Integer midpoint rounds toward FromFrame. For example, frames 10..15 give 12.
        var mid = fromFrame + (toFrame - fromFrame) / 2;
        CenterFrame = centerFrame is { } c
            ? Math.Clamp(c, fromFrame, toFrame)
            : mid;

        CenterU = UForFrame(CenterFrame);
        // A non-finite span or one below 1 DIP falls back to the default, which keeps the
        // divisions in NormalizeWindow well defined.
        SpanDip = double.IsFinite(spanDip) && spanDip >= 1 ? spanDip : DefaultSpanDip;

        // The half-life is clamped to 5–500 ms so omega stays between about 3.4 and 336 rad/s.
        var halfLife = Math.Clamp(halfLifeSeconds, 0.005, 0.5);
        _omega = HalfLifeOmegaFactor / halfLife;

        _pos = CenterU;
        _vel = 0;
        CurrentFrame = CenterFrame;
    }

    public double UForFrame(int frame)
    {
        var span = ToFrame - FromFrame;
        // A single-frame range has no axis to map onto, so every frame sits at the middle.
        if (span <= 0)
        {
            return 0.5;
        }

        return Math.Clamp((frame - FromFrame) / (double)span, 0.0, 1.0);
    }

    public int FrameForU(double u)
    {
        var span = ToFrame - FromFrame;
        if (span <= 0)
        {
            return FromFrame;
        }

        // Non-finite input maps to the center pose rather than an edge. Rounding is away from
        // zero: with frames 10..20, u=0.55 gives 5.5, which rounds to frame 16.
        var clamped = double.IsFinite(u) ? Math.Clamp(u, 0.0, 1.0) : CenterU;
        return FromFrame + (int)Math.Round(clamped * span, MidpointRounding.AwayFromZero);
    }

    /// <summary>Anchor rolling window at cursor (mouse-down or scrub start).</summary>
    public void AnchorWindow(double cursorX)
    {
        if (double.IsFinite(cursorX))
        {
            _winLeft = cursorX - SpanDip * 0.5;
        }
    }

    /// <summary>
    /// Normalize cursor using drag-aware rolling window.
    /// </summary>
    public double NormalizeWindow(double cursorX)
    {
        if (!double.IsFinite(cursorX))
        {
            return CenterU;
        }

        // The window only slides when the cursor leaves it, so small back-and-forth drags keep the
        // same mapping. Overshoot drags the edge along with the cursor.
        if (double.IsNaN(_winLeft))
        {
            _winLeft = cursorX - SpanDip * 0.5;
        }
        else if (cursorX < _winLeft)
        {
            _winLeft = cursorX;
        }
        else if (cursorX > _winLeft + SpanDip)
        {
            _winLeft = cursorX - SpanDip;
        }

        return Math.Clamp((cursorX - _winLeft) / SpanDip, 0.0, 1.0);
    }

    /// <summary>Static bounds-based normalize (for callers without a drag session).</summary>
    public double Normalize(double cursorX, double minX, double maxX)
    {
        if (!double.IsFinite(cursorX) || !double.IsFinite(minX) || !double.IsFinite(maxX))
        {
            return CenterU;
        }

        var span = maxX - minX;
        // A degenerate or inverted range returns the center instead of dividing by about zero.
        if (span <= 1e-6)
        {
            return CenterU;
        }

        return Math.Clamp((cursorX - minX) / span, 0.0, 1.0);
    }

    /// <summary>Reset to center (mouse-down pose).</summary>
    public void Reset(int? frame = null)
    {
        var start = frame is { } value
            ? Math.Clamp(value, FromFrame, ToFrame)
            : CenterFrame;

        // Clearing the window makes the next NormalizeWindow re-anchor at the cursor.
        _winLeft = double.NaN;
        _pos = UForFrame(start);
        _vel = 0;
        CurrentFrame = start;
        Returning = false;
        _returnElapsed = 0;
        _returnDuration = 0;
    }

    /// <summary>
    /// Snap position to cursor immediately (no lag). Used after click-to-calm return
    /// so released frames do not fight an instant velocity reversal.
    /// </summary>
    public int SnapToCursor(double cursorX, bool recenterWindow = true)
    {
        if (recenterWindow)
        {
            // Anchoring first centers the window on the cursor, so the snap lands at u=0.5 unless
            // recenterWindow is false.
            AnchorWindow(cursorX);
        }

        var normalized = NormalizeWindow(cursorX);
        _pos = normalized;
        _vel = 0;
        Returning = false;
        CurrentFrame = FrameForU(normalized);
        return CurrentFrame;
    }

    /// <summary>One time step toward the cursor's in-bounds normalized position (rotor body response).</summary>
    public (int Frame, bool Changed) StepInBounds(
        double cursorX,
        double minX,
        double maxX,
        double dt,
        double edgeMarginRatio = 0.24)
    {
        Returning = false;
        // The margin shrinks the active range from both sides, at most 40% each. With a 500 DIP
        // width and a 0.24 ratio, the cursor maps over the inner 260 DIP.
        var margin = Math.Clamp(edgeMarginRatio, 0, 0.4) * Math.Max(0, maxX - minX);
        var normalized = Normalize(cursorX, minX + margin, maxX - margin);
        return StepNormalized(normalized, dt);
    }

    /// <summary>Snap to cursor with stable in-bounds normalization (rotor press body).</summary>
    public int SnapToBounds(
        double cursorX,
        double minX,
        double maxX,
        double edgeMarginRatio = 0.24)
    {
        var margin = Math.Clamp(edgeMarginRatio, 0, 0.4) * Math.Max(0, maxX - minX);
        var normalized = Normalize(cursorX, minX + margin, maxX - margin);

        _pos = normalized;
        _vel = 0;
        Returning = false;
        CurrentFrame = FrameForU(normalized);
        return CurrentFrame;
    }

    /// <summary>One time step using drag-aware window normalization.</summary>
    public (int Frame, bool Changed) Step(double cursorX, double dt)
    {
        Returning = false;
        var target = NormalizeWindow(cursorX);
        return StepNormalized(target, dt);
    }

    /// <summary>
    /// A non-finite dt or dt &lt;= 0 leaves the spring untouched but still refreshes CurrentFrame
    /// from the current position.
    /// </summary>
    public (int Frame, bool Changed) StepNormalized(double targetU, double dt)
    {
        var target = double.IsFinite(targetU) ? Math.Clamp(targetU, 0.0, 1.0) : CenterU;

        if (double.IsFinite(dt) && dt > 0)
        {
            // Large gaps such as a stall or a resume are capped at 0.25 s so one step cannot jump
            // unrealistically.
            var clampedDt = Math.Min(dt, 0.25);
            var diff = _pos - target;
            // Closed-form critically damped step, which is exact for any dt. That is why the
            // result is frame-rate independent.
            var decay = Math.Exp(-_omega * clampedDt);
            var temp = _vel + _omega * diff;
            var pos = target + (diff + temp * clampedDt) * decay;
            var vel = (temp - _omega * (diff + temp * clampedDt)) * decay;
            pos = Math.Clamp(pos, 0.0, 1.0);
            // Velocity pushing into a clamped bound is dropped so it does not build up against the
            // wall.
            if ((pos <= 0.0 && vel < 0.0) || (pos >= 1.0 && vel > 0.0))
            {
                vel = 0.0;
            }

            // Near-rest values snap exactly to the target so Changed stops toggling on sub-frame
            // jitter.
            if (Math.Abs(pos - target) < 1e-4 && Math.Abs(vel) < 1e-3)
            {
                pos = target;
                vel = 0.0;
            }

            _pos = pos;
            _vel = vel;
        }

        var frame = FrameForU(_pos);
        var changed = frame != CurrentFrame;
        CurrentFrame = frame;
        return (CurrentFrame, changed);
    }

    public bool IsNearCenter(double maxNormalizedDistance = 0.22)
    {
        return Math.Abs(_pos - CenterU) <= Math.Max(0.0, maxNormalizedDistance);
    }

    /// <summary>
    /// Begin easing from current mapped position to the mouse-down pose.
    /// Duration is proportional to distance and capped at <paramref name="maxDurationSeconds"/> (at most 0.2s).
    /// </summary>
    public bool BeginReturnToCenter(double maxDurationSeconds = MaxReturnSeconds)
    {
        // Already on the center frame, so there is nothing to animate. The position is snapped and
        // false is returned.
        if (CurrentFrame == CenterFrame)
        {
            _pos = CenterU;
            _vel = 0;
            Returning = false;
            return false;
        }

        var distanceU = Math.Abs(_pos - CenterU);
        // The cap is held between 20 ms and 200 ms whatever the caller passes.
        var cap = Math.Clamp(maxDurationSeconds, DefaultHalfLifeSeconds, 0.2);
        _returnStartU = _pos;
        _returnElapsed = 0;
        // Scale with distance (full trip takes the cap), minimum ~40ms (or the cap if lower) so tiny offsets still animate.
        _returnDuration = Math.Clamp(cap * Math.Min(1.0, distanceU / 0.5), Math.Min(0.04, cap), cap);
        _vel = 0;
        Returning = true;
        return true;
    }

    /// <summary>
    /// Advance return easing. Call only while <see cref="Returning"/>.
    /// </summary>
    public (int Frame, bool Changed, bool Finished) StepReturn(double dt)
    {
        if (!Returning)
        {
            // Reports finished when not returning, so a caller can poll this safely.
            return (CurrentFrame, false, true);
        }

        if (double.IsFinite(dt) && dt > 0)
        {
            // Per-step progress is capped at 0.1 s so a hitch does not skip most of the ease.
            _returnElapsed += Math.Min(dt, 0.1);
        }

        var t = _returnDuration <= 1e-6
            ? 1.0
            : Math.Clamp(_returnElapsed / _returnDuration, 0.0, 1.0);

        // Cubic ease-out: fast at first, slowing into the center pose.
        var eased = 1.0 - Math.Pow(1.0 - t, 3.0);

        _pos = _returnStartU + (CenterU - _returnStartU) * eased;
        // The final step forces CenterFrame exactly, so rounding can never leave it one frame off.
        var frame = t >= 1.0 ? CenterFrame : FrameForU(_pos);
        var changed = frame != CurrentFrame;
        CurrentFrame = frame;

        if (t >= 1.0)
        {
            _pos = CenterU;
            _vel = 0;
            Returning = false;
            return (CenterFrame, changed, true);
        }

        return (CurrentFrame, changed, false);
    }
}
