/*
 * Detects whether a dragged window is being flung or shaken from a stream of movement deltas.
 * Observe gathers deltas into buckets of at least 0.05 s. Each closed bucket adds a sample of
 * horizontal displacement and speed, kept for 0.85 s, and its total speed feeds a fling run
 * counter. EvaluateSustainedShake groups those samples into alternating horizontal half swings.
 * Calls must come in time order: a step back in time clears all state, as Reset does on demand.
 */
namespace FenvoLia.Core.Motion;

public sealed class WindowShakeDetector
{
    public const double RollingWindowSeconds = 0.85;

    public const double MeasureWindowSeconds = 0.05;

    public const int RequiredConsecutiveFlingBuckets = 2;
    public const int RequiredReversals = 3;
    public const double MinHalfSwingDip = 22.0;
    public const double MinHalfSwingPeakSpeedDipPerSec = 260.0;
    private const double NoiseThresholdDip = 0.5;

    private readonly record struct MoveSample(double TimeSeconds, double DxDip, double SpeedDipPerSec);

    /// <summary>
    /// Closed-bucket samples, oldest first, trimmed to the rolling window each time a bucket
    /// closes.
    /// </summary>
    private readonly List<MoveSample> _samples = new(32);

    private double _lastObservedTime = double.NegativeInfinity;

    /// <summary>
    /// Sums for the open bucket. They are discarded if more than 0.1 s passes between observations.
    /// </summary>
    private bool _bucketHasData;
    private double _bucketStartTime;
    private double _bucketLastTime;
    private double _bucketDx;
    private double _bucketDy;
    private double _bucketElapsed;

    private int _consecutiveFlingBuckets;

    public bool IsSustainedShake { get; private set; }

    public bool IsFlung { get; private set; }

    public void Reset()
    {
        _samples.Clear();
        _bucketHasData = false;
        _bucketStartTime = 0.0;
        _bucketLastTime = 0.0;
        _bucketDx = 0.0;
        _bucketDy = 0.0;
        _bucketElapsed = 0.0;
        _lastObservedTime = double.NegativeInfinity;
        _consecutiveFlingBuckets = 0;
        IsSustainedShake = false;
        IsFlung = false;
    }

    /// <summary>
    /// Returns true when either state holds after this call. Invalid input or a non-positive dt
    /// leaves state untouched and returns false. IsFlung is cleared on every call that does not
    /// close a bucket, while IsSustainedShake keeps its last value until the next close.
    /// </summary>
    public bool Observe(double timeSeconds, double dxDip, double dyDip, double dtSeconds)
    {
        if (!double.IsFinite(timeSeconds) || !double.IsFinite(dxDip)
            || !double.IsFinite(dyDip) || !double.IsFinite(dtSeconds) || dtSeconds <= 0)
        {
            return false;
        }

        if (timeSeconds < _lastObservedTime)
        {
            Reset();
        }

        // A pause of over 0.1 s breaks continuity: the partial bucket is dropped and the fling run
        // restarts. The run also restarts when no bucket was open.
        if (_bucketHasData && (timeSeconds - _bucketLastTime) > 0.1)
        {
            _bucketHasData = false;
            _bucketDx = 0.0;
            _bucketDy = 0.0;
            _bucketElapsed = 0.0;
            _consecutiveFlingBuckets = 0;
        }
        else if (!_bucketHasData
                 && double.IsFinite(_lastObservedTime)
                 && (timeSeconds - _lastObservedTime) > 0.1)
        {
            _consecutiveFlingBuckets = 0;
        }

        _lastObservedTime = timeSeconds;

        if (!_bucketHasData)
        {
            _bucketHasData = true;
            _bucketStartTime = timeSeconds;
            _bucketDx = 0.0;
            _bucketDy = 0.0;
            _bucketElapsed = 0.0;
        }

        _bucketDx += dxDip;
        _bucketDy += dyDip;
        _bucketElapsed += dtSeconds;
        _bucketLastTime = timeSeconds;

        // Uses the larger of the summed dt and the wall-clock span, so sparse calls still close
        // buckets. At 60 Hz, three frames of 1/60 s sum to 0.05 up to rounding, which the 1e-9
        // tolerance absorbs.
        double bucketElapsed = Math.Max(_bucketElapsed, timeSeconds - _bucketStartTime);
        if (bucketElapsed < MeasureWindowSeconds - 0.000000001)
        {
            IsFlung = false;
            return false;
        }

        double bucketDx = _bucketDx;
        double bucketDy = _bucketDy;

        _bucketHasData = false;
        _bucketDx = 0.0;
        _bucketDy = 0.0;
        _bucketElapsed = 0.0;

        // Fling detection uses total speed, while shake samples keep only the horizontal part.
        // Example: 150 dip over 0.05 s is 3000 dip/s, above the 2500 fling threshold.
        double bucketSpeed = double.Hypot(bucketDx, bucketDy) / bucketElapsed;
        double bucketAbsDx = Math.Abs(bucketDx) / bucketElapsed;

        _samples.Add(new MoveSample(timeSeconds, bucketDx, bucketAbsDx));

        double cutoff = timeSeconds - RollingWindowSeconds;
        int firstIndex = 0;
        while (firstIndex < _samples.Count && _samples[firstIndex].TimeSeconds < cutoff)
        {
            firstIndex++;
        }

        if (firstIndex > 0)
        {
            _samples.RemoveRange(0, firstIndex);
        }

        bool flingThisBucket = bucketSpeed >= 2500.0;
        if (flingThisBucket)
        {
            _consecutiveFlingBuckets++;
        }
        else
        {
            _consecutiveFlingBuckets = 0;
        }

        // Two consecutive fast buckets, about 0.1 s of fast motion, count as a fling.
        bool isFlung = _consecutiveFlingBuckets >= RequiredConsecutiveFlingBuckets;

        bool isSustainedShake = EvaluateSustainedShake();

        IsFlung = isFlung;
        IsSustainedShake = isSustainedShake;
        return isFlung || isSustainedShake;
    }

    /// <summary>
    /// A run of same-sign horizontal samples forms a half swing, and samples under 0.5 dip are
    /// skipped without breaking the run. A swing counts if it covers 22 dip and peaks at 260 dip/s.
    /// A reversal is a valid swing opposite to the previous valid one, so three reversals need four
    /// alternating valid swings within 0.85 s; invalid swings in between are ignored.
    /// </summary>
    private bool EvaluateSustainedShake()
    {
        int validSwingCount = 0;
        int lastValidSign = 0;
        int reversals = 0;

        int curSign = 0;
        double curDist = 0.0;
        double curPeakSpeed = 0.0;

        void CommitSwing()
        {
            if (curSign == 0)
            {
                return;
            }

            if (curDist >= MinHalfSwingDip && curPeakSpeed >= MinHalfSwingPeakSpeedDipPerSec)
            {
                if (validSwingCount > 0 && curSign == -lastValidSign)
                {
                    reversals++;
                }

                lastValidSign = curSign;
                validSwingCount++;
            }
        }

        for (int index = 0; index < _samples.Count; index++)
        {
            MoveSample sample = _samples[index];
            if (Math.Abs(sample.DxDip) < NoiseThresholdDip)
            {
                continue;
            }

            int sampleSign = sample.DxDip > 0 ? 1 : -1;
            if (curSign == 0)
            {
                curSign = sampleSign;
                curDist = Math.Abs(sample.DxDip);
                curPeakSpeed = sample.SpeedDipPerSec;
                continue;
            }

            if (sampleSign == curSign)
            {
                curDist += Math.Abs(sample.DxDip);
                if (sample.SpeedDipPerSec > curPeakSpeed)
                {
                    curPeakSpeed = sample.SpeedDipPerSec;
                }
            }
            else
            {
                CommitSwing();
                curSign = sampleSign;
                curDist = Math.Abs(sample.DxDip);
                curPeakSpeed = sample.SpeedDipPerSec;
            }
        }

        CommitSwing();

        return reversals >= RequiredReversals;
    }
}
