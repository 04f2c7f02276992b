/*
 * Decides when the pet may fall asleep. On a window, it must have been perched and left untouched
 * for fixed MotionParams thresholds. On the tree, both its time on top and the time since it was
 * last touched must reach a random quiet length; TreeQuietSeconds draws that length, and it is
 * passed to TreeMaySleep.
 */
namespace FenvoLia.Core.Motion;

/// <summary>おやすみ域への遷移（Flutter SleepRules 相当）。</summary>
public static class SleepRules
{
    public static bool WindowMaySleep(double perchedSeconds, double sinceTouchSeconds)
    {
        return perchedSeconds >= MotionParams.SleepWindowAfterSeconds
            && sinceTouchSeconds >= MotionParams.SleepWindowQuietSeconds;
    }

    public static double TreeQuietSeconds(Random rng)
    {
        return MotionParams.SleepTreeQuietMinSeconds
            + (MotionParams.SleepTreeQuietMaxSeconds - MotionParams.SleepTreeQuietMinSeconds) * rng.NextDouble();
    }

    public static bool TreeMaySleep(double onTopSeconds, double sinceTouchSeconds, double quietSeconds)
    {
        // Both times are checked against the same quiet length, so the shorter of the two decides
        // when sleep becomes possible.
        return onTopSeconds >= quietSeconds && sinceTouchSeconds >= quietSeconds;
    }
}
