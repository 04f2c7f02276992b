/*
 * Multiplies a base dwell time by a random factor, spread evenly in log space between the
 * configured minimum and maximum jitter factors.
 */
namespace FenvoLia.Core.Motion;

/// <summary>滞在時間の乗算ジッター。</summary>
public static class Dwell
{
    /// <summary>log(min) + U(0,1)·(log(max) − log(min)) を指数化して baseSeconds を乗算する。</summary>
    public static double Seconds(Random rng, double baseSeconds)
    {
        var logMin = Math.Log(MotionParams.DwellJitterMinFactor);
        var logMax = Math.Log(MotionParams.DwellJitterMaxFactor);
        return baseSeconds * Math.Exp(logMin + (logMax - logMin) * rng.NextDouble());
    }
}
