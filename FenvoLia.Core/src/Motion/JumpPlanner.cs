/*
 * Turns a signed height difference in body units into a JumpPlan, drawing every random value from
 * the passed Random. Negative rises are drops, planned as StepDown or Down. Rises become Small or
 * Big, and Big interpolates look and air time across the range up to MaxLeapRiseBodies. Timing
 * ranges and the give-up chance come from MotionParams. midAir zeroes the pause, look and landing
 * settle and rules out giving up.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// Random は依存注入（テストでは決定論的な rng を渡す）。
/// </summary>
public static class JumpPlanner
{
    /// <summary>跳躍決断。toWindow はウィンドウ向けの構え時間を使う。
    /// preferSmallHop は標高差が小さいターゲット向け。</summary>
    public static JumpPlan Plan(
        double riseBodies,
        Random rng,
        bool midAir = false,
        bool toWindow = false,
        bool preferSmallHop = false)
    {
        // randomIn(a, b) = a + (b - a) * U(0,1)
        double R(double a, double p) => a + (p - a) * rng.NextDouble();
        // Landing settle is drawn first, so on the ground it always consumes the first random
        // number.
        double land = midAir
            ? 0.0
            : R(MotionParams.LandSettleMinSeconds, MotionParams.LandSettleMaxSeconds);

        if (riseBodies < 0.0)
        {
            var dropBodies = -riseBodies;
            // preferSmallHop makes every drop a StepDown. Air time grows 0.15 s per body from 0.25
            // s, so 1 body gives 0.40 s unless the cap is lower.
            if (preferSmallHop || dropBodies <= MotionParams.JumpStepDownMaxDropBodies)
            {
                var air = Math.Min(
                    MotionParams.JumpStepDownAirMaxSeconds,
                    0.25 + 0.15 * dropBodies);
                return new JumpPlan(JumpKind.StepDown, 0.0, 0.0, false, false, 0.0, air, land);
            }

            // Longer drops use 0.35 + 0.1 s per body, held between the Small and Big air maxima.
            // For example, 3 bodies gives 0.65 s before clamping.
            var downAir = Math.Clamp(
                0.35 + 0.1 * dropBodies,
                MotionParams.JumpSmallAirMaxSeconds,
                MotionParams.JumpBigAirMaxSeconds);
            return new JumpPlan(
                JumpKind.Down,
                midAir ? 0.0 : R(
                    MotionParams.JumpSmallPauseMinSeconds,
                    MotionParams.JumpSmallPauseMaxSeconds),
                0.0, false, true,
                0.0, downAir, land);
        }

        if (preferSmallHop || riseBodies <= MotionParams.JumpSmallMaxRiseBodies)
        {
            // k places the rise inside the Small range. A rise beyond it under preferSmallHop
            // clamps k to 1, so it gets the longest Small air time.
            var k = Math.Clamp(riseBodies / MotionParams.JumpSmallMaxRiseBodies, 0.0, 1.0);
            var pause = midAir ? 0.0 : R(
                MotionParams.JumpSmallPauseMinSeconds,
                MotionParams.JumpSmallPauseMaxSeconds);
            return new JumpPlan(
                JumpKind.Small,
                pause,
                0.0,
                false,
                true,
                MotionParams.JumpSmallApexBodies,
                Lerp(MotionParams.JumpSmallAirMinSeconds, MotionParams.JumpSmallAirMaxSeconds, k),
                land);
        }
        else
        {
            // k runs from 0 at the Small limit to 1 at MaxLeapRiseBodies. Look time follows k plus
            // up to ±15% of its range as jitter, then is clamped back into the range.
            var k = Math.Clamp(
                (riseBodies - MotionParams.JumpSmallMaxRiseBodies)
                / (MotionParams.MaxLeapRiseBodies - MotionParams.JumpSmallMaxRiseBodies),
                0.0, 1.0);
            var (lookMin, lookMax) = toWindow
                ? (
                    MotionParams.JumpWindowLookMinSeconds,
                    MotionParams.JumpWindowLookMaxSeconds)
                : (MotionParams.JumpBigLookMinSeconds, MotionParams.JumpBigLookMaxSeconds);
            var look = midAir ? 0.0 : Math.Clamp(
                Lerp(lookMin, lookMax, k) + R(-0.15, 0.15) * (lookMax - lookMin),
                lookMin, lookMax);
            // Giving up is possible only for grounded, non-window Big jumps. Short-circuiting
            // means the random number is drawn only in that case.
            var giveUp = !midAir && !toWindow && rng.NextDouble() < MotionParams.JumpBigGiveUpChance;
            return new JumpPlan(
                JumpKind.Big,
                0.0, look, giveUp, true,
                MotionParams.JumpBigApexBodies,
                Lerp(MotionParams.JumpBigAirMinSeconds, MotionParams.JumpBigAirMaxSeconds, k),
                land);
        }
    }

    /// <summary>飛び石の間隔（秒）。</summary>
    public static double StepStoneGap(Random rng) =>
        MotionParams.StepStoneGapMinSeconds
            + (MotionParams.StepStoneGapMaxSeconds - MotionParams.StepStoneGapMinSeconds) * rng.NextDouble();

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
