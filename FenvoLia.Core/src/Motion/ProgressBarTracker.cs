/*
 * Does two independent jobs. IsLiveProgress keeps one record per window handle and reports whether
 * that bar has risen enough since it was first seen to count as moving. Step follows one active
 * bar and turns each sample into an action: approach, track or paw its leading edge, celebrate
 * completion, or give up. Step never reads the per-handle records, and Reset clears both.
 */
namespace FenvoLia.Core.Motion;

public readonly record struct ProgressBarSample(
    double Left,
    double Top,
    double Width,
    double Height,
    double NormalizedValue,
    long WindowHandle);

public readonly record struct ProgressBarDecision(
    ProgressBarAction Action,
    double TargetX,
    bool FaceRight);

public sealed class ProgressBarTracker
{
    // 以「一段時間內的淨增量」判定活進度表。
    public const double LiveProgressMinDelta = 0.012;
    public const double LiveProgressMaxValue = 0.98;

    public const double CompleteThreshold = 0.99;
    public const double StallTimeoutSeconds = 12.0;
    public const double PawMinIntervalSeconds = 3.2;
    public const double PawMaxIntervalSeconds = 4.8;
    public const double WatchLeadOffsetBodies = 0.35;
    public const double RetrackThresholdBodies = 0.45;
    private const double ObserveExpireSeconds = 60.0;
    private const double RecentAdvanceWindowSeconds = 5.0;

    // 活進度表判定：記錄進度表首次與最近一次的數值、最後觀察時間與是否已確認。
    private sealed class ObservedBar
    {
        /// <summary>
        /// FirstValue is the base for the rise test, while LastValue only moves up and is the
        /// reference for spotting a restart.
        /// </summary>
        public double FirstValue;
        public double LastValue;
        public double LastSeenAt;
        public bool ConfirmedLive;
    }

    // 每個進度表的觀察記錄，各自獨立。
    private readonly Dictionary<long, ObservedBar> _observed = new();

    /// <summary>
    /// This is the handle of the bar Step is following. A sample with a different handle restarts
    /// all of Step's per-bar state.
    /// </summary>
    private long? _activeHandle;
    private double _lastValue;
    private double _lastProgressAt;
    private double _lastPawAt;
    private double _nextPawInterval = 3.6;
    private bool _hasApproached;
    private bool _celebrated;
    private int _pawCount;

    /// <summary>
    /// 判定該進度表是否為真的在推進的活進度表。
    /// 可見的多個進度表各自獨立計算；自首次觀察起淨增量達門檻即確認為活進度表，
    /// 數值明顯回退時重新開始觀察。
    /// </summary>
    public bool IsLiveProgress(long handle, double normalizedValue, double nowSeconds)
    {
        if (handle == 0 || !double.IsFinite(normalizedValue) || !double.IsFinite(nowSeconds))
        {
            return false;
        }

        var value = Math.Clamp(normalizedValue, 0, 1);
        // Pruning runs before the lookup, so this handle's own record can be dropped if it has
        // gone unseen for more than 60 s, and the call then starts a fresh observation.
        PruneObserved(nowSeconds);

        // 接近完成的條不視為活進度。
        if (value >= LiveProgressMaxValue)
        {
            _observed.Remove(handle);
            return false;
        }

        // A missing record, or a drop of more than 0.05 below the highest value seen, starts
        // observation over and returns false. Smaller dips keep the record.
        if (!_observed.TryGetValue(handle, out var record) || value < record.LastValue - 0.05)
        {
            _observed[handle] = new ObservedBar
            {
                FirstValue = value,
                LastValue = value,
                LastSeenAt = nowSeconds,
                ConfirmedLive = false,
            };
            return false;
        }

        record.LastSeenAt = nowSeconds;
        if (value > record.LastValue)
        {
            record.LastValue = value;
        }

        // Confirmation is sticky: from a start of 0.300, a reading of 0.312 or higher confirms the
        // bar, and later dips within 0.05 still return true.
        if (!record.ConfirmedLive && value - record.FirstValue >= LiveProgressMinDelta)
        {
            record.ConfirmedLive = true;
        }

        return record.ConfirmedLive;
    }

    public ProgressBarDecision Step(
        ProgressBarSample? sample,
        double petFootX,
        double petSizeDip,
        double nowSeconds)
    {
        var pet = double.IsFinite(petSizeDip) && petSizeDip > 1
            ? petSizeDip
            : MotionParams.PetSizePt;
        var feet = double.IsFinite(petFootX) ? petFootX : 0;
        var now = double.IsFinite(nowSeconds) ? nowSeconds : 0;

        // A missing or unusable sample ends any tracking with a single GiveUp, and later empty
        // samples return None.
        if (sample is not { } value || !double.IsFinite(value.Left) || !double.IsFinite(value.Width) || value.Width <= 1)
        {
            if (_activeHandle is not null)
            {
                _activeHandle = null;
                return new ProgressBarDecision(ProgressBarAction.GiveUp, feet, FaceRight: false);
            }

            return new ProgressBarDecision(ProgressBarAction.None, feet, FaceRight: false);
        }

        var normalized = double.IsFinite(value.NormalizedValue)
            ? Math.Clamp(value.NormalizedValue, 0, 1)
            : 0.0;
        // The watch point sits 0.35 bodies past the filled end and is kept within the bar. Left
        // 100, width 400, value 0.5 and pet 80 give leadX 300 and leading 328.
        var leadX = value.Left + value.Width * normalized;
        var leading = Math.Clamp(
            leadX + (WatchLeadOffsetBodies * pet),
            value.Left,
            value.Left + value.Width);
        // When the offset moves the watch point by more than 1 DIP, facing depends on leadX
        // against that point. Otherwise it depends on leadX against the feet.
        var faceRight = Math.Abs(leadX - leading) > 1
            ? leadX > leading
            : leadX >= feet;

        if (_activeHandle is null || _activeHandle != value.WindowHandle)
        {
            _activeHandle = value.WindowHandle;
            _lastValue = normalized;
            _lastProgressAt = now;
            _lastPawAt = now;
            _pawCount = 0;
            _nextPawInterval = NextPawInterval(0);
            _hasApproached = false;
            _celebrated = false;
        }

        // Completion refreshes the progress time so a finished bar never stalls out, and it
        // celebrates only once per bar.
        if (normalized >= CompleteThreshold)
        {
            _lastValue = normalized;
            _lastProgressAt = now;
            if (!_celebrated)
            {
                _celebrated = true;
                return new ProgressBarDecision(ProgressBarAction.CelebrateComplete, leading, faceRight);
            }

            return new ProgressBarDecision(ProgressBarAction.None, leading, faceRight);
        }

        if (normalized > _lastValue + 0.0001)
        {
            _lastValue = normalized;
            _lastProgressAt = now;
        }

        // GiveUp repeats on every stalled step because the active handle is kept. Any rise above
        // _lastValue + 0.0001 clears the stall.
        if (now - _lastProgressAt > StallTimeoutSeconds)
        {
            return new ProgressBarDecision(ProgressBarAction.GiveUp, leading, faceRight);
        }

        var tracked = Math.Abs(feet - leading);
        // The first step on a new bar returns Approach when the feet are more than 0.45 bodies
        // away, which is 36 DIP for an 80 DIP pet. Later steps return TrackLeadingEdge for the
        // same distance.
        if (!_hasApproached)
        {
            _hasApproached = true;
            if (tracked > RetrackThresholdBodies * pet)
            {
                return new ProgressBarDecision(ProgressBarAction.Approach, leading, faceRight);
            }
        }
        else if (tracked > RetrackThresholdBodies * pet)
        {
            return new ProgressBarDecision(ProgressBarAction.TrackLeadingEdge, leading, faceRight);
        }

        // 啪一下要「搆到」前緣：只在柴犬走到對齊後（近前緣）且近期確實有推進時才拍，
        // 避免未進度或卡住時還亂啪。
        var recentlyAdvanced = now - _lastProgressAt <= RecentAdvanceWindowSeconds;
        if (now - _lastPawAt >= _nextPawInterval && recentlyAdvanced)
        {
            _lastPawAt = now;
            _pawCount++;
            _nextPawInterval = NextPawInterval(_pawCount);
            return new ProgressBarDecision(ProgressBarAction.PawLeadingEdge, leading, faceRight);
        }

        return new ProgressBarDecision(ProgressBarAction.None, leading, faceRight);
    }

    public void Reset()
    {
        _observed.Clear();
        _activeHandle = null;
        _lastValue = 0;
        _lastProgressAt = 0;
        _lastPawAt = 0;
        _nextPawInterval = NextPawInterval(0);
        _hasApproached = false;
        _celebrated = false;
        _pawCount = 0;
    }

    private static double NextPawInterval(int index)
    {
        // For paw counts 0, 1, 2, 3 and 4 the intervals are 3.2, 4.2, 3.4, 4.4 and 3.6 s, always
        // within 3.2–4.8.
        var hash = (index * 5) % 9;
        return Math.Clamp(PawMinIntervalSeconds + ((double)hash * 0.2), PawMinIntervalSeconds, PawMaxIntervalSeconds);
    }

    private void PruneObserved(double nowSeconds)
    {
        // Nothing is pruned while 16 or fewer bars are recorded. Above that, only bars unseen for
        // more than 60 s are removed.
        if (_observed.Count <= 16)
        {
            return;
        }

        List<long>? expired = null;
        foreach (var (key, record) in _observed)
        {
            if (nowSeconds - record.LastSeenAt > ObserveExpireSeconds)
            {
                (expired ??= new List<long>()).Add(key);
            }
        }

        if (expired is null)
        {
            return;
        }

        foreach (var key in expired)
        {
            _observed.Remove(key);
        }
    }
}
