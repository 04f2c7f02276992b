using System;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Timed magic-wand session. The "X seconds" the user sees in the tray item
/// maps directly to <see cref="ExpiresAt"/>; ticking past it forces a Stop so
/// the tray masks (which use <see cref="IsActive"/>) fade back to normal
/// without any extra callback chain.
/// 
/// The caller keeps owning the actual hit-masks / screenshot / refresh callbacks.
/// This class only owns the timer math.
/// </summary>
public sealed class TimedWandSession
{
    public bool IsActive { get; private set; }
    public double ExpiresAt => _expiresAt;
    public bool ShouldRegisterEscapeHotkey => IsActive;

    /// <summary>
    /// Negative infinity marks "no deadline", so an idle session never looks unexpired.
    /// </summary>
    private double _expiresAt = double.NegativeInfinity;

    /// <summary>
    /// True when this call transitioned idle → active.
    /// </summary>
    public bool Start(double nowSeconds, double durationSeconds = 10.0)
    {
        // A non-finite clock counts as zero, so the deadline stays finite.
        if (!double.IsFinite(nowSeconds)) nowSeconds = 0;
        // The duration has a floor of one second and falls back to ten when non-finite. Example:
        // now 5.0 with duration 0.3 expires at 6.0.
        var safeDuration = double.IsFinite(durationSeconds) ? Math.Max(1.0, durationSeconds) : 10.0;
        // Starting while already active extends the deadline but reports no transition.
        var wasIdle = !IsActive;
        IsActive = true;
        _expiresAt = nowSeconds + safeDuration;
        return wasIdle;
    }

    /// <summary>
    /// True when this call transitioned active → idle. Always safe to call.
    /// </summary>
    public bool Stop()
    {
        // Idle and already reset means nothing to do, so repeated calls stay cheap and return
        // false.
        if (!IsActive && double.IsNegativeInfinity(_expiresAt))
            return false;
        var wasActive = IsActive;
        IsActive = false;
        _expiresAt = double.NegativeInfinity;
        return wasActive;
    }

    public bool Toggle(double nowSeconds, double durationSeconds = 10.0)
    {
        if (IsActive)
        {
            // Toggling off never reports the state the caller gave up; the return value says
            // whether the session is now active.
            Stop();
            return false;
        }
        Start(nowSeconds, durationSeconds);
        return true;
    }

    /// <summary>
    /// Called on every tick. When the screen has gone away or the timer
    /// has expired, the session quietly resets — caller observes the state
    /// via <see cref="IsActive"/>.
    /// </summary>
    public bool Tick(double nowSeconds, bool available)
    {
        if (!IsActive) return false;
        // Reaching the deadline exactly counts as expired, and a lost screen or a non-finite clock
        // also ends the session.
        if (!available || !double.IsFinite(nowSeconds) || nowSeconds >= _expiresAt)
        {
            Stop();
            return true; // changed state
        }
        return false;
    }
}
