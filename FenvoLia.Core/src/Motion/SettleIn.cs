/*
 * Builds a random settle plan. The plan holds a time budget between SettleMinSeconds and
 * SettleMaxSeconds, a flag for sleeping directly, and, when a wide enough span is given, a list of
 * X positions where strolls stop. Strolls switch direction after each segment, and each segment is
 * limited by the room left on that side and by the distance the budget allows at walkSpeed. The
 * flag and the strolls are drawn independently from the same rng, in a fixed order, so a seeded
 * Random gives the same plan.
 */
namespace FenvoLia.Core.Motion;

/// <summary>休息前に画面を数秒眺める計画（Flutter 統合 SettleIn 相当）。</summary>
/// <param name="SleepDirectly">散歩せず即おやすみ</param>
/// <param name="StrollXs">散歩で立ち止まって眺めるウィンドウ左上 X</param>
public sealed record SettlePlan(bool SleepDirectly, IReadOnlyList<double> StrollXs, double BudgetSeconds);

public static class SettleIn
{
    public static SettlePlan Plan(Random rng, double footX, (double Left, double Right)? span, double bodyLen, double walkSpeed)
    {
        var budget = Lerp(MotionParams.SettleMinSeconds, MotionParams.SettleMaxSeconds, rng.NextDouble());
        var direct = rng.NextDouble() < MotionParams.SleepDirectChance;
        var strolls = new List<double>();
        if (span is { } sp)
        {
            // Stroll stops stay SettleStrollEndMarginBodies body lengths away from each end of the
            // span.
            var minX = sp.Left + MotionParams.SettleStrollEndMarginBodies * bodyLen;
            var maxX = sp.Right - MotionParams.SettleStrollEndMarginBodies * bodyLen;
            var segMin = MotionParams.SettleStrollSegmentMinBodies * bodyLen;
            // A span whose usable width is below SettleStrollMinSpanBodies body lengths gets no
            // strolls.
            if (maxX - minX >= MotionParams.SettleStrollMinSpanBodies * bodyLen)
            {
                // Strolling starts from the current foot position, clamped into the stroll range.
                var strollX = Math.Clamp(footX, minX, maxX);
                var count = rng.Next((int)MotionParams.SettleStrollSegmentsMin, (int)MotionParams.SettleStrollSegmentsMax + 1);
                // The total walking distance is the budget times the speed; for example 5 s × 60
                // DIP/s = 300 DIP.
                var budgetDist = budget * walkSpeed;
                // The first segment heads toward the side with more room, and a tie goes right.
                var dir = (maxX - strollX >= strollX - minX) ? 1 : -1;
                for (var i = 0; i < count; i++)
                {
                    var room = dir > 0 ? maxX - strollX : strollX - minX;
                    var segRequest = Lerp(segMin, MotionParams.SettleStrollSegmentMaxBodies * bodyLen, rng.NextDouble());
                    var dist = Math.Min(Math.Min(segRequest, room), budgetDist);
                    // A segment shorter than segMin is not taken. If the remaining budget is
                    // itself below segMin the plan ends; otherwise the other direction is tried
                    // once, and the plan ends if that is also too short.
                    if (dist < segMin)
                    {
                        if (budgetDist < segMin)
                        {
                            break;
                        }
                        dir = -dir;
                        room = dir > 0 ? maxX - strollX : strollX - minX;
                        dist = Math.Min(Math.Min(segRequest, room), budgetDist);
                        if (dist < segMin)
                        {
                            break;
                        }
                    }
                    strollX += dir * dist;
                    strolls.Add(strollX);
                    budgetDist -= dist;
                    // Direction flips after every taken segment, so the stops zigzag back and
                    // forth.
                    dir = -dir;
                }
            }
        }
        return new SettlePlan(direct, strolls, budget);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
