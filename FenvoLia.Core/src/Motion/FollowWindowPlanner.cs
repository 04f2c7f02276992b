/*
 * Decides, one polling call at a time, when the pet should follow the user into the foreground
 * window. Observe tracks which window is in front, when it was entered, and at most one input
 * sample per second. It returns true only once the window has been held for the dwell time with
 * input spread across that span, and only outside the bounce-back, backoff and cooldown periods.
 * Observe does not latch its own result, so the caller must call CommitTriggered after acting or
 * the same window keeps returning true; RecordAbandoned reports a failed attempt. All times are
 * caller-supplied seconds on one clock.
 */
namespace FenvoLia.Core.Motion;

public sealed class FollowWindowPlanner
{
    public const double BounceBackWindowSeconds = 30.0;
    public const double MinWindowWidthBodies = 1.2;
    public const double InputBucketSeconds = 10.0;
    public const double MinActiveBucketRatio = 0.5;
    public const double FailureBackoffSeconds = 30.0;

    private long? _currentWindowId;
    private double _enteredAt = double.NegativeInfinity;
    private readonly List<double> _recentInputTimes = new();
    private double _bounceBackUntil = double.NegativeInfinity;
    private bool _triggeredForCurrent;
    private double _lastTriggeredAt = double.NegativeInfinity;
    private double _backoffUntil = double.NegativeInfinity;
    /// <summary>
    /// Departure time per window id, consumed when that window comes back to the front and trimmed
    /// by PruneDeparted.
    /// </summary>
    private readonly Dictionary<long, double> _lastDepartedByWindow = new();

    public bool Observe(
        double nowSeconds,
        long foregroundWindowId,
        double windowWidthDip,
        double petSizeDip,
        long? petAlreadyOnWindowId,
        bool userInputDetected,
        bool eligible,
        double dwellSeconds = 60.0,
        double cooldownSeconds = 600.0)
    {
        if (!double.IsFinite(nowSeconds))
        {
            return false;
        }

        // No usable foreground window: remember the departure and reset state.
        if (foregroundWindowId <= 0)
        {
            if (_currentWindowId is { } previous)
            {
                // Remembering when this window was left lets a quick return to it be treated as a
                // bounce-back.
                _lastDepartedByWindow[previous] = nowSeconds;
                _currentWindowId = null;
                _recentInputTimes.Clear();
                _bounceBackUntil = double.NegativeInfinity;
                _triggeredForCurrent = false;
            }

            return false;
        }

        if (_currentWindowId != foregroundWindowId)
        {
            if (_currentWindowId is { } previous)
            {
                _lastDepartedByWindow[previous] = nowSeconds;
            }

            // Remove consumes the entry, so each departure counts once. Leaving at 100 and
            // returning at 120 is within 30 s, so triggering stays blocked until 150.
            if (_lastDepartedByWindow.Remove(foregroundWindowId, out var leftAt) &&
                nowSeconds - leftAt <= BounceBackWindowSeconds)
            {
                _bounceBackUntil = nowSeconds + BounceBackWindowSeconds;
            }
            else
            {
                _bounceBackUntil = double.NegativeInfinity;
            }

            _currentWindowId = foregroundWindowId;
            _enteredAt = nowSeconds;
            _recentInputTimes.Clear();
            _triggeredForCurrent = false;
            PruneDeparted(nowSeconds);
            // The switch tick itself never triggers, so the dwell is always measured over later
            // calls.
            return false;
        }

        var dwell = Math.Max(1.0, double.IsFinite(dwellSeconds) ? dwellSeconds : MotionParams.FollowWindowDwellSeconds);

        // Input on the entry tick is ignored, and samples less than 1 s apart collapse into one,
        // so a burst of input cannot flood the list.
        if (userInputDetected && nowSeconds > _enteredAt &&
            (_recentInputTimes.Count == 0 || nowSeconds - _recentInputTimes[^1] >= 1.0))
        {
            _recentInputTimes.Add(nowSeconds);
        }

        var windowStart = nowSeconds - dwell;
        if (_recentInputTimes.Count > 0)
        {
            // Only samples within the last dwell seconds are kept; HasSustainedInput divides this
            // same span into buckets.
            _recentInputTimes.RemoveAll(t => t < windowStart);
        }

        if (_triggeredForCurrent ||
            !eligible ||
            petAlreadyOnWindowId == foregroundWindowId ||
            !double.IsFinite(petSizeDip) ||
            petSizeDip <= 0 ||
            !double.IsFinite(windowWidthDip) ||
            windowWidthDip < MinWindowWidthBodies * petSizeDip)
        {
            return false;
        }

        var cooldown = Math.Max(0.0, double.IsFinite(cooldownSeconds) ? cooldownSeconds : MotionParams.FollowWindowCooldownSeconds);
        // _lastTriggeredAt starts at negative infinity, which makes the cooldown gap infinite, so
        // the first trigger is never held back by the cooldown.
        if (nowSeconds - _enteredAt < dwell ||
            nowSeconds < _bounceBackUntil ||
            nowSeconds < _backoffUntil ||
            nowSeconds - _lastTriggeredAt < cooldown)
        {
            return false;
        }

        if (!HasSustainedInput(windowStart, dwell))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Splits the dwell span into buckets of at most 10 s and needs input in at least half of them,
    /// so activity at a single moment is not enough. A dwell of 60 gives 6 buckets of 10 s needing
    /// 3; a dwell of 25 gives 3 buckets of about 8.3 s needing 2.
    /// </summary>
    private bool HasSustainedInput(double windowStart, double dwellSeconds)
    {
        var bucketCount = Math.Max(1, (int)Math.Ceiling(dwellSeconds / InputBucketSeconds));
        var bucketSeconds = dwellSeconds / bucketCount;
        var required = Math.Max(1, (int)Math.Ceiling(bucketCount * MinActiveBucketRatio));
        var active = new HashSet<int>(bucketCount);
        for (var i = 0; i < _recentInputTimes.Count; i++)
        {
            var t = _recentInputTimes[i];
            if (t < windowStart)
            {
                continue;
            }

            // A sample taken exactly at the current time would land one past the last bucket, so
            // the clamp folds it into the last bucket.
            var bucket = Math.Clamp((int)Math.Floor((t - windowStart) / bucketSeconds), 0, bucketCount - 1);
            if (active.Add(bucket) && active.Count >= required)
            {
                return true;
            }
        }

        return false;
    }

    public void CommitTriggered(double nowSeconds, double cooldownSeconds = 600.0)
    {
        if (!double.IsFinite(nowSeconds))
        {
            return;
        }

        // Latching the window stops Observe from firing again until the foreground window changes.
        // _lastTriggeredAt starts the cooldown that Observe checks.
        _triggeredForCurrent = true;
        _lastTriggeredAt = nowSeconds;
    }

    public void RecordAbandoned(double nowSeconds, double backoffSeconds = FailureBackoffSeconds)
    {
        if (!double.IsFinite(nowSeconds))
        {
            return;
        }

        var backoff = Math.Max(0.0, double.IsFinite(backoffSeconds) ? backoffSeconds : FailureBackoffSeconds);
        // Max keeps a longer backoff that is already in force from being shortened.
        _backoffUntil = Math.Max(_backoffUntil, nowSeconds + backoff);
    }

    /// <summary>
    /// Returns the planner to its freshly built state, forgetting remembered departures as well as
    /// any cooldown or backoff.
    /// </summary>
    public void Reset()
    {
        _currentWindowId = null;
        _enteredAt = double.NegativeInfinity;
        _recentInputTimes.Clear();
        _bounceBackUntil = double.NegativeInfinity;
        _triggeredForCurrent = false;
        _lastTriggeredAt = double.NegativeInfinity;
        _backoffUntil = double.NegativeInfinity;
        _lastDepartedByWindow.Clear();
    }

    private void PruneDeparted(double nowSeconds)
    {
        // Pruning waits until more than 16 windows are remembered, then drops departures older
        // than 120 s (four bounce-back spans), which can no longer cause a bounce-back.
        if (_lastDepartedByWindow.Count <= 16)
        {
            return;
        }

        List<long>? stale = null;
        foreach (var (id, departedAt) in _lastDepartedByWindow)
        {
            if (nowSeconds - departedAt > BounceBackWindowSeconds * 4)
            {
                (stale ??= new()).Add(id);
            }
        }

        if (stale is null)
        {
            return;
        }

        for (var i = 0; i < stale.Count; i++)
        {
            _lastDepartedByWindow.Remove(stale[i]);
        }
    }
}
