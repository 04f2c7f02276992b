/*
 * Plans where the pet stops to type and how fast it walks there. Plan picks a screen through
 * MonitorAt, from the pet's X and the optional foreground window centre. It clamps the target X
 * inside that screen's work area minus body-length margins, and lifts the target Y when props
 * cannot overhang the taskbar. The walk helpers turn a per-frame dx table into distance per frame
 * and into body speed. WalkRateForDistance uses that speed to raise the playback rate for long
 * walks.
 */
namespace FenvoLia.Core.Motion;

/// <summary>某一块屏幕：work = 任务栏以外的工作区；full = 含任务栏的整块。逻辑坐标、Y 下正。</summary>
public readonly record struct ScreenMonitor(
    double WorkLeft,
    double WorkRight,
    double WorkBottom,
    double FullBottom,
    bool CanCoverTaskbar = true)
{
    /// <summary>底部任务栏高度（full - work），无底部任务栏时为 0。</summary>
    public double BottomTaskbarHeight => Math.Max(0, FullBottom - WorkBottom);

    /// <summary>
    /// Keeps only the work-area span that NearEdge.Plan takes, dropping FullBottom and
    /// CanCoverTaskbar.
    /// </summary>
    public ScreenSpan ToSpan() => new(WorkLeft, WorkRight, WorkBottom);
}

/// <summary>
/// 走近 typing 目标（★）：
/// 需要走过去时，默认把 ★ 定在主屏上、窗口确定的那块屏；
/// 窗口在副屏就定副屏，避免走近之后宠物被传送去别的屏、视觉上像在撞边界。
/// </summary>
public readonly record struct TypingPlacement(
    double TargetX,
    double TargetY,
    bool Raised,
    bool JumpDownRight,
    bool SameScreen);

/// <summary>
/// typing 走位与行走速度：
/// - 距离/行走总时间 ≤ <see cref="MaxSingleWalkSeconds"/>（≤10s）。
/// - loco.walkR：clipRate=1。
/// - loco.trotR：clipRate=1.15。
/// 行走播放速度 ∈ [1, <see cref="MaxWalkPlaybackRate"/>]（x1 ~ x2.5）。
/// </summary>
public static class TypingSpot
{
    /// <summary>单跳整段行走总时间上限（秒）；距离、动画 duration、HD rate 联动收敛。</summary>
    public const double MaxSingleWalkSeconds = 10.0;

    /// <summary>按距离抬速时的最大倍数。</summary>
    public const double MaxWalkSpeedMultiplier = 2.0;

    /// <summary>行走 clip 播放速度绝对上限（x2.5）。</summary>
    public const double MaxWalkPlaybackRate = 2.5;

    public const double DefaultWalkRateBoost = 1.0;

    /// <summary>HD walk 的基线播放速度；仍 ≤<see cref="MaxWalkPlaybackRate"/>。</summary>
    public const double HdWalkBaseRate = 2.30;

    /// <summary>Run clipRate=1.35 的基线。</summary>
    public const double RunBaseRate = 1.35;

    /// <summary>wl clip 的基线播放速度。</summary>
    public const double WlBaseRate = 2.25;

    /// <summary>HD walk 位移增益。</summary>
    public const double HdWalkTravelGain = 1.0;

    /// <summary>Run 位移增益。</summary>
    public const double RunTravelGain = 1.0;

    /// <summary>wl 位移增益。</summary>
    public const double WlTravelGain = 1.0;

    /// <summary>距离 ≥ 3.5 个身长才切换 run；更近保留 walk。</summary>
    public const double RunTierMinBodies = 3.5;

    /// <summary>追逐魔杖时切换 run 的距离阈值（身长倍数）。</summary>
    public const double WandRunTierMinBodies = 2.5;

    /// <summary>
    /// Margins are counted in body lengths. With bodyLen 100, the target X stays at least 65 DIP
    /// right of WorkLeft and 85 DIP left of WorkRight.
    /// </summary>
    private const double LeftMarginBodies = 0.65;

    private const double RightMarginBodies = 0.85;

    /// <summary>
    /// Gap between the bottom of the props and the taskbar top; it is also added to the lift when
    /// the target is raised.
    /// </summary>
    private const double BottomOverlayClearanceDip = 2;

    /// <summary>按 clip 解析 (基础播放速度, 位移增益)。</summary>
    public static (double baseClipRate, double travelGain) ResolveWalkGait(string clipId) => clipId switch
    {
        "loco.walkR" => (1.0, HdWalkTravelGain),
        "loco.trotR" => (1.15, HdWalkTravelGain),
        "run" => (RunBaseRate, RunTravelGain),
        "walk" => (HdWalkBaseRate, HdWalkTravelGain),
        "wl" => (WlBaseRate, WlTravelGain),
        _ => (Math.Min(2.5, MotionParams.WalkAverageRate * 1.0), MotionParams.WalkTravelGain),
    };

    /// <summary>距离达到 run 阈值（身长倍数）且有 run clip 时选 run，否则用 walk。</summary>
    public static string SelectLocomotionClipId(
        double distanceDip,
        double petSizeDip,
        bool isWandChase,
        bool hasRunClip,
        string fallbackWalkId,
        string runClipId = "run")
    {
        var tierBodies = isWandChase ? WandRunTierMinBodies : RunTierMinBodies;
        // Requires a positive pet size. With petSize 80, a normal walk switches to run from 280
        // DIP (3.5 bodies) and a wand chase from 200 DIP (2.5 bodies). Without a run clip the walk
        // clip is always returned.
        if (hasRunClip && petSizeDip > 0 && distanceDip >= petSizeDip * tierBodies)
        {
            return runClipId;
        }

        return fallbackWalkId;
    }

    /// <summary>计算 typing 目标位置：前台窗口所在屏优先，在树上时停到树旁，必要时抬高避开任务栏。</summary>
    public static TypingPlacement Plan(
        IReadOnlyList<ScreenMonitor> screens,
        double petX,
        double bodyLen,
        double propsDepthDip,
        bool onTree = false,
        (double Left, double Right)? treeRect = null,
        double? fgWindowCenterX = null)
    {
        // MonitorAt needs at least one screen, so an empty list is rejected here.
        if (screens.Count == 0)
        {
            throw new ArgumentException("no screens", nameof(screens));
        }

        var petScreen = MonitorAt(screens, petX);
        // Without a window centre the window counts as being on the pet's screen, so sameScreen is
        // true. In both branches below, screen ends up equal to the window's screen.
        var windowScreen = fgWindowCenterX is { } fgX ? MonitorAt(screens, fgX) : petScreen;
        var sameScreen = windowScreen == petScreen;
        var screen = sameScreen ? petScreen : windowScreen;
        var leftMargin = LeftMarginBodies * bodyLen;
        var rightMargin = RightMarginBodies * bodyLen;
        var minX = screen.WorkLeft + leftMargin;
        var maxX = Math.Max(minX, screen.WorkRight - rightMargin);

        double targetX;
        bool jumpDownRight;
        if (sameScreen)
        {
            if (onTree && treeRect is { } tree)
            {
                var edge = NearEdge.Plan(
                    screens.Select(s => s.ToSpan()).ToList(),
                    (tree.Left + tree.Right) / 2,
                    bodyLen,
                    tree);
                // A StopX from NearEdge is used as is. Otherwise the takeoff point is clamped into
                // the margins and checked against the tree widened by a quarter body on each side.
                if (edge.StopX is { } stopX)
                {
                    targetX = stopX;
                    jumpDownRight = edge.Side == EdgeSide.Right;
                }
                else
                {
                    var takeoffX = Math.Clamp(edge.TakeoffX, minX, maxX);
                    var overTree = takeoffX >= tree.Left - 0.25 * bodyLen
                        && takeoffX <= tree.Right + 0.25 * bodyLen;
                    if (!overTree)
                    {
                        targetX = takeoffX;
                        jumpDownRight = edge.Side == EdgeSide.Right;
                    }
                    else
                    {
                        // The takeoff would still land on the tree, so the pet stops
                        // NearEdgeStopBesideBodies body lengths outside the tree, on the side
                        // opposite edge.Side, and the jump direction flips to match.
                        targetX = edge.Side == EdgeSide.Right
                            ? tree.Left - MotionParams.NearEdgeStopBesideBodies * bodyLen
                            : tree.Right + MotionParams.NearEdgeStopBesideBodies * bodyLen;
                        jumpDownRight = edge.Side == EdgeSide.Left;
                    }
                }
            }
            else
            {
                // Off the tree the pet types where it stands. The flag is true when petX is at or
                // left of maxX: with minX 65 and maxX 1835, petX 10 gives true and petX 1900 gives
                // false.
                targetX = petX;
                jumpDownRight = Math.Clamp(petX, minX, maxX) >= petX;
            }
        }
        else
        {
            // On another screen, a pet left of it targets minX, a pet right of it targets maxX,
            // and a pet within it keeps its X.
            if (petX < screen.WorkLeft)
                targetX = minX;
            else if (petX > screen.WorkRight)
                targetX = maxX;
            else
                targetX = petX;
            jumpDownRight = Math.Clamp(targetX, minX, maxX) >= petX;
        }

        var clampedX = Math.Clamp(targetX, minX, maxX);
        var depth = Math.Max(0, propsDepthDip);
        // Raised only when the props have depth and the screen cannot take them over the taskbar.
        // With a taskbar of 40 and depth 30, 40 ≥ 32, so Y stays at WorkBottom. With depth 45 the
        // target is raised to WorkBottom − 47.
        var raised = !(screen.CanCoverTaskbar && screen.BottomTaskbarHeight >= depth + BottomOverlayClearanceDip)
            && depth > 0;
        var targetY = raised ? screen.WorkBottom - (depth + BottomOverlayClearanceDip) : screen.WorkBottom;
        return new TypingPlacement(clampedX, targetY, raised, jumpDownRight, sameScreen);
    }

    /// <summary>k-pet VisualSide.finalizeFacingPlan：dx 死区带内保持当前 facing，外方向才 retarget。</summary>
    public static bool ResolveRetargetFacing(double footX, double targetX,
        bool currentFacingRight, double deadzoneDip = 1.0)
    {
        // Inside the dead zone (1 DIP by default) the current facing is kept; beyond it the pet
        // faces the target.
        if (Math.Abs(targetX - footX) > deadzoneDip) return targetX > footX;
        return currentFacingRight;
    }

    /// <summary>
    /// 按帧位置在 dx 采样表上做 floor/ceil 线性插值，返回绝对值。
    /// </summary>
    public static double SampleMonotonicWalkDx(IReadOnlyList<double> dx, double frame)
    {
        if (dx is null || dx.Count == 0) return 0;
        var last = dx.Count - 1;
        // The frame is clamped to the table and then interpolated. For dx [0, 4, 10] at frame 1.5
        // the result is 4 + 6·0.5 = 7.
        var t = Math.Clamp(frame, 0.0, last);
        var rawFrame = (int)Math.Floor(t);
        var nextFrame = Math.Min(last, rawFrame + 1);
        var frac = t - rawFrame;
        return Math.Abs(dx[rawFrame] + (dx[nextFrame] - dx[rawFrame]) * frac);
    }

    /// <summary>
    /// 帧推进位移：顺播 = dx(cur) − dx(prev)；
    /// 跨环回头 = (|dx[loopTo+1 或 last]| − dx(prev)) + (dx(cur) − |dx[loopFrom]|)，各段不小于 0。
    /// 结果乘以 dipPerPx 与 gain。
    /// </summary>
    public static double WalkFrameDeltaDip(IReadOnlyList<double> dx, double prevFrame, double curFrame,
        double dipPerPx, double gain = 1.0, int? loopFrom = null, int? loopTo = null)
    {
        if (dx is null || dx.Count < 2 || dipPerPx <= 0 || gain <= 0) return 0;
        var last = dx.Count - 1;
        var prevF = Math.Clamp(prevFrame, 0.0, last);
        var curF = Math.Clamp(curFrame, 0.0, last);

        // Forward play takes the sampled growth. A backward step is treated as a loop wrap: prev
        // up to the loop end (dx at loopTo+1, or the last entry) plus the loop start (loopFrom,
        // default 0) up to cur, each part floored at 0. For dx [0, 4, 10, 16], prev 2.5 and cur
        // 0.5, this gives (16 − 13) + (2 − 0) = 5 px.
        var deltaPx = curF >= prevF
            ? Math.Max(0, SampleMonotonicWalkDx(dx, curF) - SampleMonotonicWalkDx(dx, prevF))
            : Math.Max(0, Math.Abs(dx[loopTo is { } loopToFrame ? Math.Clamp(loopToFrame + 1, 0, last) : last]) -
                    SampleMonotonicWalkDx(dx, prevF)) +
                Math.Max(0, SampleMonotonicWalkDx(dx, curF) - Math.Abs(dx[Math.Clamp(loopFrom ?? 0, 0, last)]));

        return deltaPx * dipPerPx * gain;
    }

    /// <summary>
    /// k-pet VisualSide.walkSpeedDipPerSec ∧ Flutter walkSpeedDipPerSec:单 cycle 真实身体速。
    /// duration=frames/(fps*rate); 返回 0 当 rate/frames 不可用。
    /// </summary>
    public static double WalkSpeedDipPerSec(double walkRate, double dipPerPx, double cyclePx, int frames,
        int fps, double gain)
    {
        if (walkRate <= 0 || dipPerPx <= 0 || cyclePx <= 0 || frames <= 0 || fps <= 0 || gain <= 0) return 0;
        // For cyclePx 120, dipPerPx 0.5, gain 1, 24 frames at 24 fps and rate 2, the pet covers 60
        // DIP in 0.5 s, which is 120 DIP/s.
        var bodyDipPerCycle = cyclePx * dipPerPx * gain;
        var duration = frames / (fps * walkRate);
        return duration <= 0 ? 0 : bodyDipPerCycle / duration;
    }

    /// <summary>
    /// k-pet VisualSide.walkRateForDistance ∧ Flutter walkRateForDistance:
    /// 若以 baseRate 播完距离需 t>maxSeconds 则抬速（最多 <see cref="MaxWalkSpeedMultiplier"/> 倍），被 <see cref="MaxWalkPlaybackRate"/> 钳住
    /// (x1 ~ x2.5)。maxSeconds 默认 <see cref="MaxSingleWalkSeconds"/>。
    /// </summary>
    public static double WalkRateForDistance(
        double distanceDip,
        double baseRate,
        double dipPerPx,
        double cyclePx,
        int frames,
        int fps,
        double gain,
        double maxSeconds = 10.0)
    {
        // Bad input returns the base rate capped at 2.5, the same value as MaxWalkPlaybackRate.
        if (distanceDip <= 0 || baseRate <= 0 || maxSeconds <= 0) return Math.Min(2.5, baseRate);
        var normalizedBase = Math.Min(2.5, baseRate);
        var speed = WalkSpeedDipPerSec(normalizedBase, dipPerPx, cyclePx, frames, fps, gain);
        if (speed <= 0) return normalizedBase;
        // For base 1, speed 100 DIP/s and distance 1500, the walk takes 15 s, the ratio is 1.5 and
        // the rate is 1.5. At distance 3000 the ratio caps at 2. A base of 2.3 × 2 is capped to
        // 2.5.
        var expected = distanceDip / speed;
        var ratio = expected <= maxSeconds ? 1.0 : Math.Min(MaxWalkSpeedMultiplier, expected / maxSeconds);
        return Math.Min(2.5, normalizedBase * ratio);
    }

    /// <summary>
    /// Returns the first screen whose work span holds x, with the left edge inclusive and the right
    /// edge exclusive. Otherwise it returns the screen with the nearest work edge; on a tie the
    /// earlier screen wins, because OrderBy is stable.
    /// </summary>
    private static ScreenMonitor MonitorAt(IReadOnlyList<ScreenMonitor> screens, double x)
    {
        foreach (var screen in screens)
        {
            if (x >= screen.WorkLeft && x < screen.WorkRight)
            {
                return screen;
            }
        }

        return screens
            .OrderBy(s => Math.Min(Math.Abs(x - s.WorkLeft), Math.Abs(x - s.WorkRight)))
            .First();
    }
}
