/*
 * Detects a tracked point sweeping across the swinging ball and turns the sweep into a signed
 * pendulum impulse. Sample keeps a reference point and time, measures speed along the segment from
 * that reference, and fires when speed is at least 40 DIP/s, the segment passes within hitRadius
 * of the ball centre, and the cooldown has passed. BallCenter gives the rotated centre to test
 * against. ObserveSuppressed, MarkExternalTrigger and the two resets move the reference state, so
 * later samples start fresh or wait out the cooldown.
 */
namespace FenvoLia.Core.Motion;

/// <summary>他ウィンドウ座標の移動サンプルから丸タイトルバーへの横なぞりを検出する（Flutter 統合）。</summary>
public sealed class TreeBallBrushDetector
{
    public const double DefaultHitRadius = 32.0;
    public const double MinSpeedDipPerSec = 40.0;
    public const double MaxSpeedDipPerSec = 1100.0;
    public const double MinImpulse = 2.6;
    public const double MaxImpulse = 7.2;
    public const double CooldownSeconds = 0.22;
    public const double MaxSampleGapSeconds = 0.25;
    public const double StationaryRefreshSeconds = 0.04;

    /// <summary>
    /// The point that speed is measured from; it moves only on real movement or after a pause while
    /// standing still.
    /// </summary>
    private (double X, double Y)? _lastPoint;
    /// <summary>
    /// The latest raw sample, used to tell small jitter apart from standing still.
    /// </summary>
    private (double X, double Y)? _lastRawPoint;
    private double _lastTime;
    /// <summary>
    /// Time of the last sample that counted as moving; the stationary refresh is measured from it.
    /// </summary>
    private double _lastMovingAt = double.NegativeInfinity;
    /// <summary>
    /// Starting at negative infinity lets the first hit fire without a cooldown.
    /// </summary>
    private double _lastTriggeredAt = double.NegativeInfinity;

    /// <summary>回転前の丸窓中心を、タイトルバー回転後の座標へ移す。</summary>
    public static (double X, double Y) BallCenter(
        double pivotX,
        double pivotY,
        double restX,
        double restY,
        double angleRadians)
    {
        // Rotates the offset from the pivot by the angle; at angle 0 the rest point comes back
        // unchanged.
        var dx = restX - pivotX;
        var dy = restY - pivotY;
        var c = Math.Cos(angleRadians);
        var s = Math.Sin(angleRadians);
        return (
            pivotX + dx * c - dy * s,
            pivotY + dx * s + dy * c);
    }

    /// <summary>
    /// サンプルを記録し、速度・半径が条件を満たしたら振り子用の力を返す。
    /// </summary>
    public double? Sample(
        double x,
        double y,
        double nowSeconds,
        double ballX,
        double ballY,
        double hitRadius = DefaultHitRadius)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)
            || !double.IsFinite(nowSeconds)
            || !double.IsFinite(ballX) || !double.IsFinite(ballY)
            || !double.IsFinite(hitRadius) || hitRadius <= 0)
        {
            return null;
        }
        // The first sample only seeds the reference and never fires.
        if (_lastPoint is not { } last)
        {
            _lastPoint = (x, y);
            _lastRawPoint = (x, y);
            _lastTime = nowSeconds;
            _lastMovingAt = nowSeconds;
            return null;
        }

        var dt = nowSeconds - _lastTime;
        // A time step of 0.5 ms or less is dropped without touching any state, so a repeated
        // timestamp cannot produce a huge speed.
        if (dt <= 0.0005)
        {
            return null;
        }
        // A gap of more than 0.25 s seeds the reference again instead of measuring across the gap.
        if (dt > MaxSampleGapSeconds)
        {
            _lastPoint = (x, y);
            _lastRawPoint = (x, y);
            _lastTime = nowSeconds;
            _lastMovingAt = nowSeconds;
            return null;
        }

        var dx = x - last.X;
        var dy = y - last.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        var prevSensor = _lastRawPoint ?? last;
        var sensorDist = Math.Sqrt(
            (x - prevSensor.X) * (x - prevSensor.X) + (y - prevSensor.Y) * (y - prevSensor.Y));

        // 微小な移動は速度 0 扱い。静止が続いたときだけ基準位置を更新し、動いていれば移動時刻だけ進める。
        _lastRawPoint = (x, y);
        // A move of 0.5 DIP or less from the reference counts as still. The reference moves
        // forward only after 0.04 s without raw movement of 0.05 DIP or more.
        if (dist <= 0.5)
        {
            if (sensorDist < 0.05)
            {
                if (nowSeconds - _lastMovingAt >= StationaryRefreshSeconds)
                {
                    _lastPoint = (x, y);
                    _lastTime = nowSeconds;
                }
            }
            else
            {
                _lastMovingAt = nowSeconds;
            }
            return null;
        }

        _lastPoint = (x, y);
        _lastTime = nowSeconds;
        _lastMovingAt = nowSeconds;

        // For example, 10 DIP in 0.02 s gives 500 DIP/s.
        var speed = dist / dt;
        if (speed < MinSpeedDipPerSec)
        {
            return null;
        }

        // Uses the distance from the ball to the whole swept segment, so a fast sweep that jumps
        // past the ball between samples still hits.
        var closest = DistancePointToSegment(ballX, ballY, last.X, last.Y, x, y);
        if (closest > hitRadius)
        {
            return null;
        }

        if (nowSeconds - _lastTriggeredAt < CooldownSeconds)
        {
            return null;
        }

        var vx = dx / dt;
        // 横のなぞりが十分速いときはその符号を使い、それ以外は衝突点から払う方向を使う。
        int direction;
        // A horizontal speed of at least 20 DIP/s decides the sign: moving left gives +1 and
        // moving right gives −1. Slower sweeps use the side of the ball the point is on.
        if (Math.Abs(vx) >= MinSpeedDipPerSec * 0.5)
        {
            direction = vx < 0 ? 1 : -1;
        }
        else
        {
            direction = x < ballX ? -1 : 1;
        }
        // For example, 500 DIP/s gives t = 460 / 1060 ≈ 0.434 and a magnitude of about 2.6 + 0.434
        // × 4.6 ≈ 4.60.
        var t = Math.Clamp((speed - MinSpeedDipPerSec) / (MaxSpeedDipPerSec - MinSpeedDipPerSec), 0, 1);
        var magnitude = MinImpulse + t * (MaxImpulse - MinImpulse);
        // The cooldown starts only when an impulse is returned.
        _lastTriggeredAt = nowSeconds;
        return direction * magnitude;
    }

    /// <summary>検出を抑制している間も位置と時刻を記録し、再開時の誤検出を防ぐ。</summary>
    public void ObserveSuppressed(double x, double y, double nowSeconds)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(nowSeconds))
        {
            return;
        }
        _lastPoint = (x, y);
        _lastRawPoint = (x, y);
        _lastTime = nowSeconds;
        _lastMovingAt = nowSeconds;
    }

    public void MarkExternalTrigger(double nowSeconds)
    {
        // Clearing the reference makes the next Sample seed again, and setting the trigger time
        // starts a cooldown as if the detector had fired.
        _lastPoint = null;
        _lastRawPoint = null;
        _lastTime = nowSeconds;
        _lastMovingAt = double.NegativeInfinity;
        _lastTriggeredAt = nowSeconds;
    }

    public void ResetTracking()
    {
        // Keeps _lastTriggeredAt and _lastTime, so a cooldown already running still applies.
        _lastPoint = null;
        _lastRawPoint = null;
        _lastMovingAt = double.NegativeInfinity;
    }

    public void Reset()
    {
        _lastPoint = null;
        _lastRawPoint = null;
        _lastTime = 0;
        _lastMovingAt = double.NegativeInfinity;
        _lastTriggeredAt = double.NegativeInfinity;
    }

    public static double DistancePointToSegment(
        double px, double py, double ax, double ay, double bx, double by)
    {
        var abx = bx - ax;
        var aby = by - ay;
        var abLen2 = abx * abx + aby * aby;
        // A segment shorter than 0.01 DIP is treated as its start point.
        if (abLen2 <= 1e-4)
        {
            return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
        }
        // The projection parameter is clamped to 0..1, so the closest point stays on the segment.
        var t = Math.Clamp(((px - ax) * abx + (py - ay) * aby) / abLen2, 0, 1);
        var cx = ax + t * abx;
        var cy = ay + t * aby;
        var ddx = px - cx;
        var ddy = py - cy;
        return Math.Sqrt(ddx * ddx + ddy * ddy);
    }
}
