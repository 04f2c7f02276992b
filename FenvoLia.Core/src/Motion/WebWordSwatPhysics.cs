/*
 * Decaying wobble for a swatted word group as a function of time. Sample turns elapsed time into
 * offsets and an angle, and reports done from 0.48 s on. TotalDuration sizes a combo of up to
 * three swats spaced 0.34 s apart.
 */
namespace FenvoLia.Core.Motion;

/// <summary>一个词组在拍打中的瞬间采样。IsDone 表示拍打 beat 已结束，下一拍应由外部恢复小猫。</summary>
public readonly record struct WebWordSwatSample(double OffsetX, double OffsetY, double AngleDegrees, bool IsDone);

/// <summary>
/// 一次或连续至多三次“掌击拍打”的纯函数时间线。被拍中的文字词组在 0.48 秒 beat 内
/// 做衰减摆动（横推至多 5 px、下压至多 2 px、角度至多 8°），随后回到原位；
/// 不产生词语替换，也不产生粗体、颜色或新状态标记。
/// </summary>
public static class WebWordSwatPhysics
{
    public const double MaxAngleDegrees = 8;
    /// <summary>主漂移与角度衰减周期共 0.48 秒。</summary>
    public const double SettleDuration = 0.48;
    public const double ComboHitGapSeconds = 0.34;

    public static double TotalDuration(int swatCount)
    {
        var clamped = Math.Clamp(swatCount, 1, 3);
        // The count is clamped to 1–3: three swats give 2 × 0.34 + 0.48 = 1.16 s, and zero or
        // negative counts give 0.48 s.
        return (clamped - 1) * (clamped > 1 ? ComboHitGapSeconds : 0) + SettleDuration;
    }

    public static WebWordSwatSample Sample(double elapsed, double directionX = 1, double strength = 1)
    {
        // 文字词组拍打 beat（0.48 秒）：衰减摆动；
        // ≥0.48 秒回到零形变并标记完成。
        var safeElapsed = Math.Max(0, elapsed);
        if (safeElapsed >= SettleDuration)
        {
            return new WebWordSwatSample(0, 0, 0, true);
        }
        var signedDirection = directionX >= 0 ? 1 : -1;
        // Strength is clamped to 0.25–1, so even a weak hit still moves the word.
        var safeStrength = Math.Clamp(strength, 0.25, 1.0);
        // 指数衰减的正弦摆动；反向半周的角度缩小到 0.72 倍。
        var amplitude = Math.Exp(-6.2 * safeElapsed / SettleDuration) * (1 - safeElapsed / SettleDuration);
        var clickPhase = Math.Sin(safeElapsed / SettleDuration * Math.PI * 3.5);
        var clickScale = clickPhase >= 0 ? 1.0 : 0.72;
        // The clamp keeps the angle within ±8°. The vertical offset uses the phase's absolute
        // value, so the word only ever dips downward.
        var angle = Math.Clamp(signedDirection * MaxAngleDegrees * safeStrength * amplitude * clickScale * clickPhase,
            -MaxAngleDegrees, MaxAngleDegrees);
        return new WebWordSwatSample(
            signedDirection * 5 * safeStrength * amplitude * clickPhase,
            2 * safeStrength * amplitude * Math.Abs(clickPhase),
            angle,
            false);
    }
}
