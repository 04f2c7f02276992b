/*
 * Simulates the round title bar's swing as a damped pendulum and schedules kicks from animation
 * frames. TreeBallPendulum moves angle and velocity forward in Step with four Euler substeps,
 * bounces off uneven angle limits with energy loss, and goes inactive once it is nearly at rest.
 * Kick and KickFromTreeRecoil add velocity and wake it up. TreeBallHitTracker walks a hit list
 * sorted by frame and returns the summed impulse of the hits passed since its last call; Reset
 * rewinds it.
 */
namespace FenvoLia.Core.Motion;

/// <summary>丸いタイトルバーの振り子式の揺れ（Flutter TreeBallPendulum）。</summary>
public sealed class TreeBallPendulum
{
    /// <summary>
    /// Angular acceleration is −32·sin(angle) − 1.85·velocity.
    /// </summary>
    public const double GravityOverLength = 32.0;
    public const double Damping = 1.85;
    /// <summary>
    /// Positive angles are limited to 28° and negative angles to −32°.
    /// </summary>
    public const double MaxLeftDegrees = 28.0;
    public const double MaxRightDegrees = 32.0;
    public const double PostBounceRestitution = 0.45;
    /// <summary>
    /// When both angle and velocity fall below these limits after a step, the pendulum snaps to
    /// zero and becomes inactive.
    /// </summary>
    public const double SettleAngleRadians = 0.002;
    public const double SettleVelocityRadians = 0.015;

    public double AngleRadians { get; private set; }
    public double AngularVelocity { get; private set; }
    public bool IsActive { get; private set; }

    public double AngleDegrees => AngleRadians * 180.0 / Math.PI;

    public void Kick(double impulse, bool overrideOpposing = true)
    {
        // An impulse of magnitude 0.001 or less, or a non-finite one, is ignored and does not wake
        // the pendulum.
        if (!double.IsFinite(impulse) || Math.Abs(impulse) <= 0.001)
        {
            return;
        }
        var incoming = AngularVelocity + impulse;
        double next;
        if (overrideOpposing)
        {
            // With override on, a kick against the current swing still leaves at least 65% of the
            // impulse in its own direction; for example velocity −3 with impulse 2 gives −1, which
            // is raised to 1.3.
            var directedMin = impulse * 0.65;
            next = impulse > 0 ? Math.Max(incoming, directedMin) : Math.Min(incoming, directedMin);
        }
        else
        {
            next = incoming;
        }
        AngularVelocity = Math.Clamp(next, -14.0, 14.0);
        IsActive = true;
    }

    public void KickFromTreeRecoil(double intensity = 0.85, double direction = 1.0)
    {
        // Intensity is clamped, so the impulse lies between 0.4125 and 2.2275; the default 0.85
        // gives 1.4025.
        var strength = Math.Clamp(intensity, 0.25, 1.35);
        var sign = direction >= 0 ? 1.0 : -1.0;
        Kick(sign * 1.65 * strength, overrideOpposing: false);
    }

    public bool Step(double dt)
    {
        if (!IsActive)
        {
            return false;
        }
        // dt is capped at 0.05 s. A zero or negative dt leaves the state as it is but still
        // reports the pendulum as active.
        var clamped = Math.Clamp(dt, 0.0, 0.05);
        if (clamped <= 0)
        {
            return true;
        }
        const int subSteps = 4;
        var sub = clamped / subSteps;
        for (var i = 0; i < subSteps; i++)
        {
            // Velocity is updated before the angle, so the angle moves using the new velocity.
            var angularAccel = -GravityOverLength * Math.Sin(AngleRadians) - Damping * AngularVelocity;
            AngularVelocity += angularAccel * sub;
            AngleRadians += AngularVelocity * sub;
            var minRad = -MaxRightDegrees * Math.PI / 180.0;
            var maxRad = MaxLeftDegrees * Math.PI / 180.0;
            if (AngleRadians > maxRad)
            {
                AngleRadians = maxRad;
                // Only velocity that keeps pushing past the limit is reversed and scaled by 0.45;
                // velocity already heading back is left alone.
                if (AngularVelocity > 0)
                {
                    AngularVelocity = -AngularVelocity * PostBounceRestitution;
                }
            }
            else if (AngleRadians < minRad)
            {
                AngleRadians = minRad;
                if (AngularVelocity < 0)
                {
                    AngularVelocity = -AngularVelocity * PostBounceRestitution;
                }
            }
        }
        if (Math.Abs(AngleRadians) < SettleAngleRadians && Math.Abs(AngularVelocity) < SettleVelocityRadians)
        {
            AngleRadians = 0;
            AngularVelocity = 0;
            IsActive = false;
            return false;
        }
        return true;
    }

    public void Reset()
    {
        AngleRadians = 0;
        AngularVelocity = 0;
        IsActive = false;
    }
}

/// <summary>アニメーションのフレーム位置をタイミングにした振り子への力（Flutter TreeBallHitTracker）。</summary>
public sealed class TreeBallHitTracker
{
    public readonly record struct Hit(double Frame, double Impulse);

    public static readonly IReadOnlyList<Hit> Tb1Hits =
    [
        new(40, 5.4),
        new(60, 3.6),
        new(202, 5.6),
        new(236, 4.6),
        new(260, 4.0),
    ];

    private readonly Hit[] _hits;
    private int _nextIndex;

    public TreeBallHitTracker(IEnumerable<Hit>? hits = null)
    {
        // Hits are sorted by frame, so ConsumeImpulse can stop at the first hit still ahead.
        _hits = (hits ?? Tb1Hits).OrderBy(h => h.Frame).ToArray();
    }

    public void Reset()
    {
        _nextIndex = 0;
    }

    public double? ConsumeImpulse(double frame)
    {
        var total = 0.0;
        // Hits passed in one call are summed; for example, jumping from frame 0 to frame 70
        // returns 5.4 + 3.6 = 9.0. The index only moves back on Reset, so frames that go backward
        // return null until Reset is called.
        while (_nextIndex < _hits.Length && frame >= _hits[_nextIndex].Frame)
        {
            total += _hits[_nextIndex].Impulse;
            _nextIndex++;
        }
        return total > 0 ? total : null;
    }
}
