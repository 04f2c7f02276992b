/*
 * Keeps a window's foot X inside a work area, with a margin measured in pet body lengths.
 * SafeHorizontalRange builds the range [left + margin, right − margin] for a single span, and
 * ClampFootX and IsOutsideSafeHorizontalBounds clamp to that range or test against it. The
 * across-screens pair works the same way on the screen that NearEdge.At picks for the foot, but
 * drops the margin on any side where another screen's edge meets within the seam tolerance.
 * Non-finite input falls back to a range centre, or counts as outside.
 */
namespace FenvoLia.Core.Motion;

/// <summary>ウィンドウ行き先が画面外扱いにならないよう安全域へ収める（Flutter 統合 ScreenBoundsGuard 相当）。</summary>
public static class ScreenBoundsGuard
{
    /// <summary>
    /// A margin in body lengths; with a 100 DIP pet it leaves 72 DIP at each edge.
    /// </summary>
    public const double SafeEdgeMarginBodies = 0.72;

    /// <summary>
    /// A foot X may pass the safe range by up to this much and still count as inside.
    /// </summary>
    private const double OuterEdgeToleranceDip = 1.0;
    /// <summary>
    /// Two screens count as adjacent when one's right edge and the other's left edge lie within
    /// this distance.
    /// </summary>
    private const double SeamToleranceDip = 4.0;

    public static (double Min, double Max) SafeHorizontalRange(
        double workLeft,
        double workRight,
        double petSizeDip,
        double marginBodies = SafeEdgeMarginBodies)
    {
        // A size of 1 DIP or less, or one that is NaN or infinite, falls back to
        // MotionParams.PetSizePt.
        var size = double.IsFinite(petSizeDip) && petSizeDip > 1
            ? petSizeDip
            : MotionParams.PetSizePt;
        // A negative margin is floored at 0, and a non-finite one uses the default; for example
        // 0.72 × 100 gives 72 DIP.
        var margin = Math.Max(0, double.IsFinite(marginBodies) ? marginBodies : SafeEdgeMarginBodies) * size;
        var minX = workLeft + margin;
        var maxX = workRight - margin;
        // When the span is narrower than two margins, both bounds collapse to its centre; for
        // example a span of 0..100 with 72 DIP margins gives 72 > 28, so the range is (50, 50).
        if (minX > maxX)
        {
            var center = (workLeft + workRight) * 0.5;
            return (center, center);
        }
        return (minX, maxX);
    }

    public static double ClampFootX(
        double x,
        double workLeft,
        double workRight,
        double petSizeDip,
        double marginBodies = SafeEdgeMarginBodies)
    {
        var (min, max) = SafeHorizontalRange(workLeft, workRight, petSizeDip, marginBodies);
        // A non-finite x gets the middle of the safe range instead of being clamped.
        if (!double.IsFinite(x))
        {
            return (min + max) * 0.5;
        }
        return Math.Clamp(x, min, max);
    }

    public static bool IsOutsideSafeHorizontalBounds(
        double footX,
        double workLeft,
        double workRight,
        double petSizeDip,
        double marginBodies = SafeEdgeMarginBodies)
    {
        if (!double.IsFinite(footX))
        {
            return true;
        }
        var (min, max) = SafeHorizontalRange(workLeft, workRight, petSizeDip, marginBodies);
        return footX < min - OuterEdgeToleranceDip || footX > max + OuterEdgeToleranceDip;
    }

    public static double ClampAcrossScreens(
        double x,
        IReadOnlyList<ScreenSpan>? screens,
        double petSizeDip,
        double marginBodies = SafeEdgeMarginBodies)
    {
        if (screens == null || screens.Count == 0)
        {
            return x;
        }
        // A non-finite x is replaced by the first screen's centre, but only for choosing the home
        // screen.
        var footX = double.IsFinite(x) ? x : (screens[0].Left + screens[0].Right) * 0.5;
        var home = NearEdge.At(screens, footX);
        var hasLeftAdjacent = false;
        var hasRightAdjacent = false;
        for (var i = 0; i < screens.Count; i++)
        {
            var s = screens[i];
            if (s == home)
            {
                continue;
            }
            // A screen whose right edge touches the home screen's left edge opens the left side;
            // the next check does the same for the right side.
            if (Math.Abs(s.Right - home.Left) <= SeamToleranceDip)
            {
                hasLeftAdjacent = true;
            }
            if (Math.Abs(s.Left - home.Right) <= SeamToleranceDip)
            {
                hasRightAdjacent = true;
            }
        }
        var size = double.IsFinite(petSizeDip) && petSizeDip > 1 ? petSizeDip : MotionParams.PetSizePt;
        var margin = Math.Max(0, double.IsFinite(marginBodies) ? marginBodies : SafeEdgeMarginBodies) * size;
        // On a side with an adjacent screen, the bound is the raw screen edge, so no margin holds
        // the foot back from the seam.
        var minX = hasLeftAdjacent ? home.Left : home.Left + margin;
        var maxX = hasRightAdjacent ? home.Right : home.Right - margin;
        // If the margins cross on a narrow home screen, the result is that screen's centre,
        // whatever x was.
        if (minX > maxX)
        {
            return (home.Left + home.Right) * 0.5;
        }
        return double.IsFinite(x) ? Math.Clamp(x, minX, maxX) : (minX + maxX) * 0.5;
    }

    public static bool IsOutsideAcrossScreens(
        double footX,
        IReadOnlyList<ScreenSpan>? screens,
        double petSizeDip,
        double marginBodies = SafeEdgeMarginBodies)
    {
        if (screens == null || screens.Count == 0)
        {
            // With no screens, nothing counts as outside, which matches ClampAcrossScreens
            // returning x unchanged.
            return false;
        }
        if (!double.IsFinite(footX))
        {
            return true;
        }
        // A foot counts as outside when clamping would move it by more than 1 DIP.
        return Math.Abs(ClampAcrossScreens(footX, screens, petSizeDip, marginBodies) - footX) > OuterEdgeToleranceDip;
    }
}
