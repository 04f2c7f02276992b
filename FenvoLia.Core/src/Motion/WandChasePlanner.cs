/*
 * Pure decision helpers for a pet chasing a dragged wand: they sort the wand's height into tiers
 * and decide when to jump off a perch, start hanging on a drag, climb back or drop, interrupt a
 * climb, where to go after release, and how far to tilt. Y grows downward, so heights are a
 * surface or window top minus a smaller coordinate, measured in multiples of petSizeDip. The class
 * keeps no state, so the caller must track timers such as settled and total hang seconds and pass
 * them in on every tick.
 */
using System;
using System.Linq;

namespace FenvoLia.Core.Motion;

/// <summary>杖の高さを低・中・高の 3 段階に分け、止まり木・ぶら下がり・登攀の判断を行う。</summary>
public static class WandChasePlanner
{
    /// <summary>床から 1.25 身体分までは低段。</summary>
    public const double LowMaxBodies = 1.25;

    /// <summary>床から 2.35 身体分未満は中段。</summary>
    public const double MidMaxBodies = 2.35;

    /// <summary>ドラッグ累計がこの距離（DIP）以上なら hang を開始。</summary>
    public const double HangDragSlopDip = 4.0;

    /// <summary>ぶら下がりがこの秒数以上続いたら登り直し・ドロップを判断。</summary>
    public const double HangSettleSeconds = 0.35;

    /// <summary>累積 hang がこの秒数以上なら登らずドロップに倒す。</summary>
    public const double MaxClimbBackHangSeconds = 6.5;

    /// <summary>登り戻しに必要なウィンドウ上余白（体の倍数）。未満なら登らずドロップ。</summary>
    public const double HangHeadroomMinBodies = 0.86;

    /// <summary>振り落としに必要な下向き速度（DIP/秒）。</summary>
    public const double HangShakeOffSpeedDipPerSec = 2500.0;

    /// <summary>登攀中の 1 ティック移動がこれ以上なら「引っ張られた」と割り込み。</summary>
    public const double ClimbInterruptStepDip = 2.2;

    /// <summary>登攀開始位置からの累積ドリフトのキャンセル閾値（DIP）。ティック単体の小さな引っ掛かりでは発火しない。</summary>
    public const double ClimbInterruptTotalDriftDip = 4.0;

    /// <summary>道具を離したとき、足と床の差がこの幅（DIP）以内なら tree へ戻る。</summary>
    public const double WandReleaseGroundSnapDip = 28.0;

    /// <summary>傾きの最大角（度）。</summary>
    public const double MaxTiltDegrees = 4.0;

    /// <summary>
    /// Converts the wand's rise above the surface into body heights. For example, with size 100 and
    /// surfaceY 500, a wandY of 300 gives 2.0 bodies (Mid) and a wandY of 250 gives 2.5 bodies
    /// (High). A wand below the surface gives a negative value, which is Low.
    /// </summary>
    public static WandHeightTier ClassifyHeight(
        double surfaceY,
        double wandY,
        double petSizeDip)
    {
        // Non-finite coordinates or a size of zero or less cannot be divided meaningfully, so they
        // fall back to Low.
        if (!double.IsFinite(surfaceY) || !double.IsFinite(wandY)
            || !double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return WandHeightTier.Low;
        }
        var delta = surfaceY - wandY;
        var bodies = delta / petSizeDip;
        // The 1e-9 nudges make exactly 1.25 bodies count as Low and exactly 2.35 bodies count as
        // High.
        if (bodies <= LowMaxBodies + 1e-9)
        {
            return WandHeightTier.Low;
        }
        if (bodies < MidMaxBodies - 1e-9)
        {
            return WandHeightTier.Mid;
        }
        return WandHeightTier.High;
    }

    /// <summary>
    /// Decides whether a perched pet should leave its perch. It checks three cases in order: the
    /// wand is well below the perch, the wand is beyond the ends of a walkable surface, or the wand
    /// is far sideways from the feet on a non-walkable perch. Any non-finite position or size
    /// returns false.
    /// </summary>
    public static bool ShouldJumpDownFromPerch(
        double footX,
        double surfaceY,
        double minX,
        double maxX,
        bool walkable,
        double wandX,
        double wandY,
        double petSizeDip)
    {
        if (!double.IsFinite(footX) || !double.IsFinite(surfaceY)
            || !double.IsFinite(wandX) || !double.IsFinite(wandY)
            || !double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return false;
        }
        // Ordering the bounds means a caller can pass minX and maxX swapped and still get the same
        // test.
        var minSurf = Math.Min(minX, maxX);
        var maxSurf = Math.Max(minX, maxX);

        // The wand must be more than 0.35 body heights below the surface, for example more than 35
        // DIP when the size is 100.
        if (wandY > surfaceY + (HangSettleSeconds * petSizeDip))
        {
            // 杖が足場より下にあれば飛び降りる。
            return true;
        }

        if (walkable)
        {
            // With size 100 and a surface spanning 200 to 600, a wandX of 110 or less, or of 690
            // or more, triggers the jump.
            var left = wandX < minSurf - (0.9 * petSizeDip);
            var right = wandX > maxSurf + (0.9 * petSizeDip);
            return left || right;
        }

        // Without a walkable span, only the horizontal distance from the feet counts, and the wand
        // must be more than 1.6 bodies away (160 DIP at size 100).
        return Math.Abs(wandX - footX) > (1.6 * petSizeDip);
    }

    /// <summary>
    /// Measures the gap between the window top and the work-area top. At size 100, at least 86 DIP
    /// is required. Any non-finite input returns false, which also makes the later methods treat
    /// the window as having no room.
    /// </summary>
    public static bool HasClimbHeadroom(double windowTop, double workAreaTop, double petSizeDip)
    {
        if (!double.IsFinite(windowTop) || !double.IsFinite(workAreaTop) || !double.IsFinite(petSizeDip)
            || petSizeDip <= 0)
        {
            return false;
        }
        return (windowTop - workAreaTop) >= (HangHeadroomMinBodies * petSizeDip);
    }

    /// <summary>
    /// Climbing is considered only after the hang has settled for at least 0.35 s. A NaN timer
    /// counts as not settled.
    /// </summary>
    public static bool ShouldClimbUp(
        double settledSeconds,
        double windowTop,
        double workAreaTop,
        double petSizeDip)
    {
        if (!double.IsFinite(settledSeconds) || settledSeconds < HangSettleSeconds)
        {
            return false;
        }
        return HasClimbHeadroom(windowTop, workAreaTop, petSizeDip);
    }

    /// <summary>
    /// Once settled, this result is the exact opposite of ShouldDropFromHang, so at most one of
    /// them is true on a tick. Before settling, both return false. A non-finite total hang time
    /// does not block climbing.
    /// </summary>
    public static bool ShouldClimbUp(
        double settledSeconds,
        double totalHangSeconds,
        double windowTop,
        double workAreaTop,
        double petSizeDip)
    {
        if (!ShouldClimbUp(settledSeconds, windowTop, workAreaTop, petSizeDip))
        {
            return false;
        }
        if (double.IsFinite(totalHangSeconds) && totalHangSeconds >= MaxClimbBackHangSeconds)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks no headroom first, so a window with too little room drops even when the total hang
    /// time is short. With room, the pet drops only when the finite total hang time reaches 6.5 s.
    /// </summary>
    public static bool ShouldDropFromHang(
        double settledSeconds,
        double totalHangSeconds,
        double windowTop,
        double workAreaTop,
        double petSizeDip)
    {
        if (!double.IsFinite(settledSeconds) || settledSeconds < HangSettleSeconds)
        {
            return false;
        }
        if (!HasClimbHeadroom(windowTop, workAreaTop, petSizeDip))
        {
            return true;
        }
        return double.IsFinite(totalHangSeconds) && totalHangSeconds >= MaxClimbBackHangSeconds;
    }

    /// <summary>
    /// The possible ways out of a perch, hang or climb state when typing calls for it.
    /// PlanPerchHangExitForTyping picks one.
    /// </summary>
    public enum PerchHangTypingExit
    {
        AlreadyPerched,
        FinishClimbingWc,
        ClimbUpViaWc,
        SnapSitAtWindowTop,
    }

    /// <summary>
    /// Climbing is checked before hanging, so if both flags are set and a clip is present the
    /// result is FinishClimbingWc. Climbing without a clip, or hanging without a clip or without
    /// headroom, falls through to SnapSitAtWindowTop.
    /// </summary>
    public static PerchHangTypingExit PlanPerchHangExitForTyping(
        bool isHanging,
        bool isClimbing,
        bool hasWcClip,
        bool hasClimbHeadroom)
    {
        if (!isHanging && !isClimbing)
        {
            return PerchHangTypingExit.AlreadyPerched;
        }

        if (isClimbing && hasWcClip)
        {
            return PerchHangTypingExit.FinishClimbingWc;
        }

        if (isHanging && hasWcClip && hasClimbHeadroom)
        {
            return PerchHangTypingExit.ClimbUpViaWc;
        }

        return PerchHangTypingExit.SnapSitAtWindowTop;
    }

    /// <summary>
    /// 累計ドラッグが HangDragSlopDip 以上なら true。
    /// 高さが足りないウィンドウでは最初のティックから hang を許可。
    /// </summary>
    public static bool ShouldStartHangOnDrag(double accumDragDip, bool hasClimbHeadroom)
    {
        if (!hasClimbHeadroom)
        {
            return true;
        }
        // With headroom, a non-finite drag total never starts a hang.
        return double.IsFinite(accumDragDip) && accumDragDip >= HangDragSlopDip;
    }

    /// <summary>
    /// 登攀ティックで、抱っこ移動を示す動きが強ければ true。
    /// 方向は問わず「大きな割り込み」だけ判定。
    /// </summary>
    public static bool ShouldInterruptClimbOnDrag(double stepDistDip, double totalDriftFromOriginDip)
    {
        // The two tests are independent: a NaN step is ignored and the drift alone can still
        // interrupt.
        if (double.IsFinite(stepDistDip) && stepDistDip >= ClimbInterruptStepDip)
        {
            return true;
        }
        return double.IsFinite(totalDriftFromOriginDip)
            && totalDriftFromOriginDip >= ClimbInterruptTotalDriftDip;
    }

    /// <summary>
    /// Builds Euclidean lengths from the step and from the current position relative to the origin.
    /// For example, a step of (1.5, 1.5) is 2.12, which is below 2.2, but a drift of (3, 3) is
    /// 4.24, which interrupts. Unlike the scalar overload, any non-finite value here returns false.
    /// </summary>
    public static bool ShouldInterruptClimbOnDrag(
        double stepDx,
        double stepDy,
        double originLeft,
        double originTop,
        double currentLeft,
        double currentTop)
    {
        if (!double.IsFinite(stepDx) || !double.IsFinite(stepDy)
            || !double.IsFinite(originLeft) || !double.IsFinite(originTop)
            || !double.IsFinite(currentLeft) || !double.IsFinite(currentTop))
        {
            return false;
        }

        var stepDist = double.Hypot(stepDx, stepDy);
        var driftDist = double.Hypot(currentLeft - originLeft, currentTop - originTop);
        return ShouldInterruptClimbOnDrag(stepDist, driftDist);
    }

    /// <summary>
    /// 道具ドラッグ終了後の戻り先。跳躍中でなければ立ったまま、
    /// 足が床に近ければ tree へ戻り、それ以外は落下する。
    /// </summary>
    public static WandReleaseFallback PlanWandRelease(bool wasLeaping, double footY, double groundY)
    {
        if (!wasLeaping)
        {
            return WandReleaseFallback.KeepStanding;
        }
        // Without finite positions, snapping cannot be judged, so the pet falls.
        if (!double.IsFinite(footY) || !double.IsFinite(groundY))
        {
            return WandReleaseFallback.FallWithGravity;
        }
        // For example, with footY 400 and groundY 420 the gap is 20, which is within 28, so the
        // pet returns to the tree.
        if (Math.Abs(footY - groundY) > WandReleaseGroundSnapDip)
        {
            return WandReleaseFallback.FallWithGravity;
        }
        return WandReleaseFallback.ReturnToTree;
    }

    /// <summary>
    /// The tilt leans opposite to the horizontal offset at 0.15 degrees per DIP. A dx of 10 gives
    /// -1.5 degrees, and a dx of 40 would give -6, which is clamped to -4.
    /// </summary>
    public static double ComputePendulumTilt(double dxDip)
    {
        if (!double.IsFinite(dxDip))
        {
            return 0.0;
        }
        return Math.Clamp(-dxDip * 0.15, -MaxTiltDegrees, MaxTiltDegrees);
    }

    /// <summary>水平速度に応じた首根っこ揺れの傾き（度）。</summary>
    public static double ComputeScruffSwayTilt(double horizontalVelocityDipPerSec)
    {
        if (!double.IsFinite(horizontalVelocityDipPerSec))
        {
            return 0.0;
        }

        // At 0.004 degrees per DIP/s, a speed of 500 tilts by -2 degrees, and any speed of 1000 or
        // more in either direction reaches the 4-degree limit.
        return Math.Clamp(-horizontalVelocityDipPerSec * 0.004, -MaxTiltDegrees, MaxTiltDegrees);
    }
}
