/*
 * Advances a tick-driven state machine from caller-supplied IdleSample values, tracking idle,
 * continuous-active and sedentary seconds and returning the events raised by that tick.
 * SedentaryReached opens a 20-minute window. Inside it, either 2 minutes away from the screen or 2
 * minutes of real input idleness yields one IdleBreakStand. Losing the screen or being idle for
 * 300 s resets the sedentary streak and raises UserLeft once, until a later tick shows input
 * again. ResetSedentaryStreak lets callers restart the streak from outside.
 */
namespace FenvoLia.Core.Idle;

/// <summary>单拍输入，由壳侧采集后传入（壳侧 Win32 采集不在本类型内）。</summary>
public readonly record struct IdleSample(
    double ElapsedSeconds,
    double? IdleSeconds,
    bool ScreenAvailable,
    bool FullscreenOrPresenting,
    int? SedentaryTargetMinutes,
    bool InSleepHours);

/// <summary>久坐 / 离开 / 回来检测：按拍推进，产出强类型事件。</summary>
public sealed class SedentaryTracker
{
    /// <summary>系统级输入空闲超过该阈值视为用户离开。</summary>
    public const double AwayResetThreshold = 300;
    /// <summary>持续活跃达到该秒数视为正在认真使用。</summary>
    public const double ActiveFollowThreshold = 120;
    /// <summary>进入 pause-notice（短暂停顿状态）的阈值。</summary>
    public const double PauseNoticeThreshold = 60;
    /// <summary>久坐提醒的最小分钟数（目标分钟数低于此值时按此值）。</summary>
    public const int MinimumSedentaryMinutes = 15;

    /// <summary>久坐提醒后，离开或空闲可计作起身休息的窗口（秒）。</summary>
    public const double IdleBreakWindowSeconds = 20 * 60;

    /// <summary>计作起身休息所需的离开或空闲秒数。</summary>
    public const double IdleBreakDurationSeconds = 2 * 60;

    /// <summary>
    /// Set once idle reaches 60 s. It is cleared when the screen is lost, or on return with
    /// ReturnedFromPause.
    /// </summary>
    private bool _pausedOverMinute;
    private bool _firedSedentaryThisStreak;
    /// <summary>
    /// Suppresses repeated UserLeft events. It is cleared only when a screen-available tick reports
    /// idle under 30 s.
    /// </summary>
    private bool _firedLeft;
    // 久坐提醒后的起身休息检测状态。
    private double? _sinceSedentaryReachedSeconds;
    private bool _firedIdleBreakForCurrentSedentary;
    /// <summary>
    /// Seconds accumulated across consecutive screen-unavailable ticks. It is cleared on the first
    /// tick with the screen back.
    /// </summary>
    private double _screenUnavailableSeconds;
    /// <summary>
    /// Records that the screen went away while the break window was still open.
    /// </summary>
    private bool _leftDuringIdleBreakWindow;

    public double IdleSeconds { get; private set; }
    public double SedentarySeconds { get; private set; }
    public double ContinuousActiveSeconds { get; private set; }
    public bool FullscreenOrPresenting { get; private set; }
    /// <summary>未上报 idle 秒时为 true——视为活跃，不累加空闲；调用方应降低置信度。</summary>
    public bool UsingCoarseFallback { get; private set; }
    /// <summary>屏幕可用、非全屏、有真实空闲数据，且持续活跃至少两分钟。</summary>
    public bool IsSeriouslyUsing
        => ScreenAvailable && !FullscreenOrPresenting && !UsingCoarseFallback
           && ContinuousActiveSeconds >= ActiveFollowThreshold;

    public bool ScreenAvailable { get; private set; } = true;

    /// <summary>重置久坐计时与本轮提醒状态，之后可再次触发 SedentaryReached。</summary>
    public void ResetSedentaryStreak()
    {
        SedentarySeconds = 0;
        _firedSedentaryThisStreak = false;
        _sinceSedentaryReachedSeconds = null;
        _firedIdleBreakForCurrentSedentary = false;
        _leftDuringIdleBreakWindow = false;
    }

    public IReadOnlyList<IdleEvent> Tick(IdleSample s)
    {
        var events = new List<IdleEvent>(2);
        // Negative gaps become 0 but are not capped, so the window clock and away time use the
        // full gap. Active and sedentary time use the capped value: a 45 s gap adds 45 to the
        // window clock but only 10 to the streak.
        var elapsed = Math.Max(0, s.ElapsedSeconds);
        // 超大间隔不按原值累加，每拍最多计 10 秒。
        var credited = Math.Clamp(s.ElapsedSeconds, 0, 10);
        FullscreenOrPresenting = s.FullscreenOrPresenting;

        ScreenAvailable = s.ScreenAvailable;

        // 久坐提醒后的计时无论屏幕状态都推进；
        // 超过窗口且未在窗口内离开则清除。
        if (_sinceSedentaryReachedSeconds is { } gap)
        {
            _sinceSedentaryReachedSeconds = gap + elapsed;
            // Once the window passes 1200 s it closes, unless a departure inside it was already
            // recorded.
            if (!_leftDuringIdleBreakWindow
                && (_sinceSedentaryReachedSeconds ?? 0) > IdleBreakWindowSeconds)
                _sinceSedentaryReachedSeconds = null;
        }

        if (!s.ScreenAvailable)
        {
            // 久坐提醒后在窗口内离开屏幕，记为窗口内离开。
            if (_sinceSedentaryReachedSeconds is { } real)
                if (real - elapsed <= IdleBreakWindowSeconds && !_firedIdleBreakForCurrentSedentary)
                    _leftDuringIdleBreakWindow = true;
            // Losing the screen zeroes the active and sedentary streak and re-arms
            // SedentaryReached for the next streak.
            _screenUnavailableSeconds += elapsed;
            ContinuousActiveSeconds = 0;
            SedentarySeconds = 0;
            _firedSedentaryThisStreak = false;
            _pausedOverMinute = false;
            FireLeftOnce(events);
            // 窗口内离开累计达到时长 → 触发一次起身休息。
            if (_leftDuringIdleBreakWindow && !_firedIdleBreakForCurrentSedentary
                && _screenUnavailableSeconds >= IdleBreakDurationSeconds)
            {
                _firedIdleBreakForCurrentSedentary = true;
                _leftDuringIdleBreakWindow = false;
                _sinceSedentaryReachedSeconds = null;
                events.Add(IdleEvent.IdleBreakStand);
            }
            // Returning early leaves IdleSeconds and UsingCoarseFallback at their previous values.
            return events;
        }

        // 回到屏幕：离开累计达到时长则补发起身休息，再清除离开状态。
        if (_screenUnavailableSeconds > 0)
        {
            // This tick's elapsed counts toward the total: 115 s away plus a 10 s return tick
            // gives 125 ≥ 120, so the event fires on return.
            if (_leftDuringIdleBreakWindow && !_firedIdleBreakForCurrentSedentary
                && _screenUnavailableSeconds + elapsed >= IdleBreakDurationSeconds)
            {
                _firedIdleBreakForCurrentSedentary = true;
                _leftDuringIdleBreakWindow = false;
                _sinceSedentaryReachedSeconds = null;
                events.Add(IdleEvent.IdleBreakStand);
            }
            // Away state is cleared whether or not the event fired, so short absences never add up
            // across returns.
            _screenUnavailableSeconds = 0;
            _leftDuringIdleBreakWindow = false;
        }

        // A missing idle reading is treated as 0 idle, so the user counts as active.
        UsingCoarseFallback = s.IdleSeconds is null;
        IdleSeconds = s.IdleSeconds ?? 0;

        // 窗口内真实输入空闲达到时长，也计作一次起身休息。
        if (_sinceSedentaryReachedSeconds is { } gapRef)
            if (!_firedIdleBreakForCurrentSedentary && !UsingCoarseFallback
                && IdleSeconds >= IdleBreakDurationSeconds
                && gapRef <= IdleBreakWindowSeconds)
            {
                _firedIdleBreakForCurrentSedentary = true;
                _sinceSedentaryReachedSeconds = null;
                events.Add(IdleEvent.IdleBreakStand);
            }

        // ReturnedFromPause needs idle to reach 60 s and then fall below 3 s. Readings between 3
        // and 60 s leave the flag set.
        if (IdleSeconds >= PauseNoticeThreshold)
        {
            _pausedOverMinute = true;
        }
        else if (_pausedOverMinute && IdleSeconds < 3)
        {
            _pausedOverMinute = false;
            events.Add(IdleEvent.ReturnedFromPause);
        }

        // Active time grows only while idle stays under 30 s; anything longer restarts it.
        if (IdleSeconds < 30)
        {
            _firedLeft = false;
            ContinuousActiveSeconds += credited;
        }
        else
        {
            ContinuousActiveSeconds = 0;
        }

        // Returning here skips sedentary accumulation for this tick. UserLeft still fires only
        // once.
        if (IdleSeconds >= AwayResetThreshold)
        {
            SedentarySeconds = 0;
            _firedSedentaryThisStreak = false;
            FireLeftOnce(events);
            return events;
        }

        // The threshold is target minutes times 60, with a 15-minute floor: a target of 10 gives
        // 900 s and 45 gives 2700 s. A null target or sleep hours block the event, but seconds
        // still accumulate.
        SedentarySeconds += credited;
        if (!_firedSedentaryThisStreak && s.SedentaryTargetMinutes is { } minutes
            && !s.InSleepHours
            && SedentarySeconds >= Math.Max(MinimumSedentaryMinutes, minutes) * PauseNoticeThreshold)
        {
            _firedSedentaryThisStreak = true;
            // 从提醒时刻开始计起身休息窗口。
            _sinceSedentaryReachedSeconds = 0;
            _firedIdleBreakForCurrentSedentary = false;
            _leftDuringIdleBreakWindow = false;
            events.Add(IdleEvent.SedentaryReached);
        }
        return events;
    }

    private void FireLeftOnce(List<IdleEvent> events)
    {
        if (_firedLeft) return;
        _firedLeft = true;
        events.Add(IdleEvent.UserLeft);
    }
}
