/*
 * Three critically damped springs follow a target: X and Y chase the point given to SetTarget, and
 * a tilt chases an angle taken from X velocity. SnapTo jumps to a point and clears all motion,
 * while SetTarget only moves the goal. Step clamps dt and advances all three springs. Once every
 * value is inside the settle tolerances, it pins them to the target and returns false so callers
 * can stop ticking.
 */
using System;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Smooths <see cref="PerchMouseFollow"/> target changes across frames.
/// Avoids per-frame teleport + body blend flipping perch/swing animations at low Hz.
/// </summary>
public sealed class PerchFollowSpring
{
    /// <summary>
    /// Dividing this by a half-life gives omega, so a shorter half-life makes a stiffer spring.
    /// </summary>
    private const double HalfLifeOmegaFactor = 1.6783469900166605;

    /// <summary>Default position follow half-life (seconds).</summary>
    public const double DefaultPositionHalfLifeSeconds = 0.018;

    /// <summary>Tilt eases slightly behind position for a tether-like turn.</summary>
    public const double DefaultTiltHalfLifeSeconds = 0.055;

    /// <summary>
    /// Example: vx = 500 gives a desired tilt of −2.25. The ±4 clamp is reached at |vx| ≈ 889.
    /// </summary>
    public const double VelocityToTiltGain = 0.0045;

    private readonly double _posOmega;
    private readonly double _tiltOmega;

    private double _x;
    private double _y;
    private double _vx;
    private double _vy;
    private double _targetX;
    private double _targetY;
    private double _tilt;
    private double _tiltVel;

    public double X => _x;

    public double Y => _y;

    public double VelocityX => _vx;

    public double VelocityY => _vy;

    public double TargetX => _targetX;

    public double TargetY => _targetY;

    public double TiltDegrees => _tilt;

    /// <summary>
    /// Settling also needs tilt near zero, so a spring still leaning keeps Step returning true.
    /// </summary>
    public bool IsSettled =>
        Math.Abs(_targetX - _x) < 0.15
        && Math.Abs(_targetY - _y) < 0.15
        && Math.Abs(_vx) < 1.0
        && Math.Abs(_vy) < 1.0
        && Math.Abs(_tilt) < 0.05
        && Math.Abs(_tiltVel) < 0.2;

    public PerchFollowSpring(
        double positionHalfLifeSeconds = DefaultPositionHalfLifeSeconds,
        double tiltHalfLifeSeconds = DefaultTiltHalfLifeSeconds)
    {
        // The minimum half-lives keep omega finite. Example: 0.018 s gives omega ≈ 93.2.
        _posOmega = HalfLifeOmegaFactor / Math.Max(0.004, positionHalfLifeSeconds);
        _tiltOmega = HalfLifeOmegaFactor / Math.Max(0.01, tiltHalfLifeSeconds);
    }

    public void SnapTo(double x, double y)
    {
        // Non-finite input is ignored, which keeps NaN out of the spring state.
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }

        _x = _targetX = x;
        _y = _targetY = y;
        _vx = _vy = 0;
        _tilt = _tiltVel = 0;
    }

    public void SetTarget(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }

        _targetX = x;
        _targetY = y;
    }

    /// <summary>
    /// Advances spring position toward target. Returns false when settled and snapped.
    /// </summary>
    public bool Step(double dt, bool allowTilt = true)
    {
        if (!double.IsFinite(dt) || dt <= 0)
        {
            // Invalid dt advances nothing and just reports whether motion remains.
            return !IsSettled;
        }

        // A long frame gap advances at most 50 ms per call.
        var step = Math.Clamp(dt, 0, 0.05);
        StepCriticallyDamped(ref _x, ref _vx, _targetX, _posOmega, step);
        StepCriticallyDamped(ref _y, ref _vy, _targetY, _posOmega, step);

        var desiredTilt = allowTilt
            ? Math.Clamp(-_vx * VelocityToTiltGain, -4.0, 4.0)
            : 0.0;
        StepCriticallyDamped(ref _tilt, ref _tiltVel, desiredTilt, _tiltOmega, step);
        // The spring can carry tilt past its clamped target, so the ±4 range is enforced again
        // here.
        _tilt = Math.Clamp(_tilt, -4.0, 4.0);

        if (IsSettled)
        {
            _x = _targetX;
            _y = _targetY;
            _vx = _vy = 0;
            _tilt = _tiltVel = 0;
            return false;
        }

        return true;
    }

    private static void StepCriticallyDamped(ref double pos, ref double vel, double target, double omega, double dt)
    {
        var diff = pos - target;
        var exp = Math.Exp(-omega * dt);
        var temp = vel + omega * diff;
        pos = target + (diff + temp * dt) * exp;
        // These are the exact closed-form solutions of a critically damped spring over dt, so
        // results do not depend on frame rate.
        vel = (vel - omega * temp * dt) * exp;
    }
}
