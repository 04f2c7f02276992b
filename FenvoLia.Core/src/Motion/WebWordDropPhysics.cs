/*
 * Pose of a word box knocked off the page, as a function of elapsed time only. The timeline is a
 * 0.28 s eased sideways slide, a 0.92 s gravity fall with one bounce and a fade-out, then a hidden
 * wait of 2–4 s. It ends with a 0.35 s cross-fade that brings the word back and removes its cover.
 * TotalDuration and RecommendedSessionHoldSeconds use the same constants, so a session can be
 * sized to cover the whole timeline.
 */
namespace FenvoLia.Core.Motion;

/// <summary>一个词盒掉落采样值。百分比用 1 表示覆盖层完全可见或词盒完成状态。</summary>
public readonly record struct WebWordDropSample(
    double OffsetX,
    double OffsetY,
    double AngleDegrees,
    double Opacity,
    double CoverOpacity,
    bool IsDone);

/// <summary>
/// 纯函数词盒掉落时间线。
/// 0-0.28 秒：爪子把词盒横向推离原位；0.28-1.20 秒：受重力加速下落；
/// 词盒消失后才启动正确周期的页面恢复。
/// </summary>
public static class WebWordDropPhysics
{
    public const double SlideDuration = 0.28;
    public const double FallDuration = 0.92;
    public const double GravityDipPerSec2 = 1150;

    /// <summary>恢复阶段渐显的时长（秒）。</summary>
    public const double FadeInRestoreDuration = 0.35;

    public static double TotalDuration(double restoreDelay = 3)
    {
        // restoreDelay is clamped to 2–4 s; the default gives 0.28 + 0.92 + 3 + 0.35 = 4.55 s.
        return SlideDuration + FallDuration + Math.Clamp(restoreDelay, 2, 4) + FadeInRestoreDuration;
    }

    public static double RecommendedSessionHoldSeconds(double pawImpactDelay = 0.88, double restoreDelay = 3, double margin = 0.3)
    {
        // Defaults give 0.88 + 4.55 + 0.3 = 5.73 s; a negative delay or margin counts as zero.
        return Math.Max(0, pawImpactDelay) + TotalDuration(restoreDelay) + Math.Max(0, margin);
    }

    /// <summary>采样掉落动画。<paramref name="bounceDropY"/> 为落到反弹点之前的下落量（像素，至少 24）。</summary>
    public static WebWordDropSample Sample(double elapsed, double directionX = 1, double bounceDropY = 90, double restoreDelay = 3)
    {
        // 0-0.28 秒横推；0.28-1.20 秒下落、反弹并淡出；之后保持透明直到恢复延迟结束，
        // 再让词盒渐显、覆盖层渐隐。
        var safeElapsed = Math.Max(0, elapsed);
        var signedDirection = directionX >= 0 ? 1 : -1;
        var safeBounceDropY = Math.Max(24, bounceDropY);
        var fallEnd = SlideDuration + FallDuration;
        var restoreStart = fallEnd + Math.Clamp(restoreDelay, 2, 4);
        var restoreEnd = restoreStart + FadeInRestoreDuration;
        if (safeElapsed <= SlideDuration)
        {
            var t = safeElapsed / SlideDuration;
            // Ease-out curve: at t = 0.5 eased is about 0.78. At the end of the slide the box sits
            // 28 px out at 4°, which is where the fall branch picks up.
            var eased = 1 - Math.Pow(1 - t, 2.2);
            return new WebWordDropSample(signedDirection * 28 * eased, 0, signedDirection * 4 * eased, 1, 1, false);
        }
        if (safeElapsed <= fallEnd)
        {
            var t = safeElapsed - SlideDuration;
            var gravityX = signedDirection * 68;
            // Time to free-fall bounceDropY: the default 90 px gives √(180/1150) ≈ 0.396 s.
            var bounceTime = Math.Sqrt(2 * safeBounceDropY / GravityDipPerSec2);
            double fallY;
            double angle;
            if (t <= bounceTime)
            {
                // 下弧（自由落体）。
                fallY = 0.5 * GravityDipPerSec2 * t * t;
                angle = signedDirection * Math.Min(14, 4 + t * 22);
            }
            else
            {
                // 反弹后的弧线。
                var u = t - bounceTime;
                var v0 = GravityDipPerSec2 * bounceTime;
                // After the bounce, the arc starts at the bounce depth. Its starting velocity is
                // the impact speed multiplied by -SlideDuration, which sends the box upward before
                // gravity brings it back down.
                fallY = safeBounceDropY + (-v0 * SlideDuration) * u
                    + 0.5 * GravityDipPerSec2 * u * u;
                angle = signedDirection * Math.Min(18, 10 + u * 18);
            }
            // Opacity stays at 1 for 0.506 s into the fall, then falls linearly to 0 at 0.92 s,
            // which is exactly the end of the fall.
            var opacity = t <= 0.506 ? 1 : Math.Max(0, 1 - (t - 0.506) / 0.414);
            return new WebWordDropSample(
                signedDirection * 28 + gravityX * t,
                fallY,
                angle,
                opacity,
                1,
                false);
        }
        if (safeElapsed < restoreStart)
        {
            // During the wait the box is invisible with zero offset, and its cover stays fully
            // opaque.
            return new WebWordDropSample(0, 0, 0, 0, 1, false);
        }
        if (safeElapsed < restoreEnd)
        {
            var t = (safeElapsed - restoreStart) / FadeInRestoreDuration;
            // Cross-fade: halfway through, the word is at opacity 0.5 and the cover at 0.5.
            return new WebWordDropSample(0, 0, 0, t, Math.Max(0, 1 - t), false);
        }
        // From here on every sample is final: word fully visible, cover gone, IsDone set.
        return new WebWordDropSample(0, 0, 0, 1, 0, true);
    }
}
