namespace FenvoLia.Core.Motion;

public static class MotionSeamShift
{
    /// <summary>
    /// 播完的 transition 终点偏移：按之前的朝向给 <paramref name="fullEndOffsetX"/> 取符号；
    /// 缺省或近似为 0 时返回 0。
    /// </summary>
    public static double TransitionEndShiftPx(double? fullEndOffsetX, bool previousFacingRight)
    {
        var x = fullEndOffsetX;
        if (x is null || Math.Abs(x.Value) <= 1e-6)
            return 0;
        return (previousFacingRight ? 1.0 : -1.0) * x.Value;
    }

    /// <summary>
    /// 走路终点：站着时停在 <paramref name="targetX"/>；入坐时再左移
    /// <paramref name="sitEndShiftDip"/>。
    /// </summary>
    public static double PlanWalkStopX(double targetX, bool sitAtEnd, double sitEndShiftDip) =>
        sitAtEnd ? targetX - sitEndShiftDip : targetX;
}
