/*
 * Stateless checks for a running web play session. IsTargetStillValid rejects the session when the
 * window is unreadable, too small or has moved. For target-based kinds it also checks that the
 * target is still visible in the window and near its starting edges.
 * ShouldJumpAwayOnSelectionCleared covers a Pounce whose selection vanishes.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// 判断诱惑会话绑定的目标与窗口是否仍然有效：窗口须有效、足够大且未明显移动；
/// Startle 与 BlankWait 只看窗口；其余玩法还要求目标在窗口内仍可见，且各边相对
/// 初始位置的偏移不超过容差。
/// </summary>
public static class WebPlaySessionGuard
{
    /// <param name="currentTarget">为 <c>null</c> 表示平台读靶失败 / 该轮即将重读。</param>
    /// <param name="currentWindow">页面窗口靶为 null 表示平台读 window 靶失败。</param>
    public static bool IsTargetStillValid(
        WebPlayKind kind,
        WebElementRect initialTarget,
        WebElementRect? currentTarget,
        WebElementRect initialWindow,
        WebElementRect? currentWindow,
        double petSize)
    {
        if (currentWindow is not { IsValid: true } window) return false;
        // Pet size is floored at 40 px. For example, petSize 100 requires a window of at least
        // 120×120, allows a window move of up to 65 px and a target edge drift of up to 35 px.
        var body = Math.Max(40, petSize);
        if (window.Width < body * 1.2 || window.Height < body * 1.2) return false;
        // Only the top-left corner's movement is checked, and the larger of the two axes is used;
        // window resizing alone passes.
        if (Math.Max(Math.Abs(window.Left - initialWindow.Left), Math.Abs(window.Top - initialWindow.Top)) >
            Math.Max(48, body * 0.65)) return false;
        if (kind is WebPlayKind.Startle or WebPlayKind.BlankWait) return true;
        if (currentTarget is not { IsValid: true } target) return false;

        var clippedLeft = Math.Max(target.Left, window.Left);
        var clippedTop = Math.Max(target.Top, window.Top);
        var clippedRight = Math.Min(target.Right, window.Right);
        var clippedBottom = Math.Min(target.Bottom, window.Bottom);
        // The target is clipped to the window, and the visible part must be at least 10 px wide
        // and 6 px tall.
        if (clippedRight - clippedLeft < 10 || clippedBottom - clippedTop < 6) return false;

        var tolerance = Math.Max(28, body * 0.35);
        // The largest drift of any single edge is compared, so moving the target as a whole and
        // resizing it fail in the same way.
        return Math.Max(
            Math.Abs(target.Left - initialTarget.Left),
            Math.Max(Math.Abs(target.Top - initialTarget.Top),
                Math.Max(Math.Abs(target.Right - initialTarget.Right),
                    Math.Abs(target.Bottom - initialTarget.Bottom)))) <= tolerance;
    }

    /// <summary>
    /// 扑选区玩法在等待或按住阶段选区被清除时是否应跳开；
    /// <see cref="WebPlayVariant.PounceMissGroom"/> 变体不跳开。
    /// </summary>
    public static bool ShouldJumpAwayOnSelectionCleared(
        WebPlayKind kind,
        WebPlayVariant variant,
        bool isWaitingOrHolding,
        WebElementRect? currentSelection)
    {
        if (kind != WebPlayKind.Pounce || !isWaitingOrHolding) return false;
        if (variant == WebPlayVariant.PounceMissGroom) return false;
        // Null means the selection was cleared; any non-null rectangle keeps the pounce going.
        return currentSelection == null;
    }
}
