/*
 * The host calls Sample every cycle. CalmFor(now) becomes the calmFor argument of
 * CursorPlayGate.Check, while Speed and InputWithoutMove feed CursorPlayTargets.LosesInterest.
 * When Check passes, the static target helpers turn the watcher's cursor position, the pet
 * position and the floor or work area into a landing or leap point, plus random chase and stare
 * lengths. Times are seconds on one shared clock and positions are pixels with Y growing downward.
 * Every threshold comes from MotionParams.
 */
namespace FenvoLia.Core.Motion;

// 「猫顺着你鼠标」的纯逻辑：
// (1) 状态核 CursorWatcher —— 鼠标速度 EMA + 输入静默判定 + 累计静息时长
// (2) 随机守门 CursorPlayGate —— 随机间隔 + 静息闸 + 概率
// (3) 目标计算 CursorPlayTargets —— dodge 落点 / pounce 起跳点 / 追逐步数与凝视时长
// 不引用任何 UI 框架；像素由宿主传入，随机源可注入，便于单元测试。

/// <summary>
/// 全局鼠标速度 + 输入静默。
/// <para>
/// EMA：每次采样按 0.6/0.4 平滑，速度以身体长度/秒规范化；
/// 高于 <see cref="MotionParams.CursorPlaySlowBodiesPerSecond"/> 即视为在动，静息计时重置。</para>
/// <para>**输入静默**：LastInput 变化而光标几乎没动（移动不足 2 像素）。</para>
/// </summary>
public sealed class CursorWatcher
{
    /// <summary>身体长度 L（px · 速度以身体/秒规范化）。</summary>
    private readonly double _body;

    /// <summary>
    /// State of the previous sample. _speed is the running average and starts at 0.
    /// </summary>
    private double _x, _y, _speed;
    private uint _lastInput;
    /// <summary>
    /// _t stays NaN until the first Sample, which is how Sample recognises that call.
    /// </summary>
    private double _t = double.NaN;
    /// <summary>
    /// _calmSince is NaN before any sample, so CalmFor returns 0. After that it holds the time of
    /// the most recent busy sample.
    /// </summary>
    private double _calmSince = double.NaN;

    /// <summary>
    /// bodyLen is in pixels and is the unit of Speed, so the same cursor travel gives a lower speed
    /// for a larger body.
    /// </summary>
    public CursorWatcher(double bodyLen) { _body = bodyLen; }

    /// <summary>EMA 平滑后的速度（身体/秒）。</summary>
    public double Speed => _speed;

    /// <summary>输入静默：LastInput 有变化但位置几乎不变。</summary>
    public bool InputWithoutMove { get; private set; }

    /// <summary>当前已连续静息的秒数（尚未采样时为 0）。</summary>
    public double CalmFor(double now) => double.IsNaN(_calmSince) ? 0 : now - _calmSince;

    /// <summary>最近一次采样的光标 X（像素）。</summary>
    public double X => _x;

    /// <summary>最近一次采样的光标 Y（像素）。</summary>
    public double Y => _y;

    /// <summary>宿主每个周期传入当前时间、光标像素位置与 LastInput 计数。</summary>
    public void Sample(double now, double x, double y, uint lastInput)
    {
        // The first call only records a baseline and starts the calm clock. Speed stays 0 until
        // the second call.
        if (double.IsNaN(_t)) { _t = now; _x = x; _y = y; _lastInput = lastInput; _calmSince = now; return; }
        // dt is floored at 1 ms so two samples with the same timestamp cannot divide by zero.
        double dt = Math.Max(0.001, now - _t);
        double dist = Math.Sqrt((x - _x) * (x - _x) + (y - _y) * (y - _y));
        // Example: 50 px in 0.1 s with a 100 px body gives 5 bodies/s.
        double speed = dist / _body / dt;
        // Each sample moves the average 40% toward the instant speed: from 0, two samples at 5
        // bodies/s give 2 and then 3.2.
        _speed = _speed * 0.6 + speed * 0.4;
        // The flag is recomputed on every sample, so it holds for one sample only. It needs a
        // changed input counter together with under 2 px of travel.
        InputWithoutMove = lastInput != _lastInput && dist < 2;
        // Smoothed speed above the slow threshold, or input without movement, restarts the calm
        // clock. Because of the smoothing, calm begins only once the average has decayed below the
        // threshold, not the moment the cursor stops.
        if (_speed > MotionParams.CursorPlaySlowBodiesPerSecond || InputWithoutMove)
        {
            _calmSince = now;
        }
        // The baseline is updated after the comparisons so the next sample measures from this one.
        _t = now; _x = x; _y = y; _lastInput = lastInput;
    }
}

/// <summary>
/// 随机守门：随机间隔 + 静息闸 + 概率。
/// </summary>
public sealed class CursorPlayGate
{
    /// <summary>
    /// One injectable source drives both the interval draws and the pass roll.
    /// </summary>
    private readonly Random _rng;
    /// <summary>
    /// _nextChance is the earliest time Check may spend a round. _needCalm is that round's calm
    /// requirement, redrawn on every Reschedule.
    /// </summary>
    private double _nextChance;
    private double _needCalm;
    /// <summary>
    /// Set only by ForceChance and cleared by the next round Check spends.
    /// </summary>
    private bool _forced;

    /// <summary>下一次检查点。</summary>
    public double NextChanceAt => _nextChance;

    public CursorPlayGate(Random rng, double now)
    {
        _rng = rng;
        // The first chance therefore comes at least the minimum interval after construction.
        Reschedule(now);
    }

    /// <summary>
    /// 宿主每次评估调一次：<paramref name="eligible"/> 为宿主侧条件是否满足；
    /// <paramref name="calmFor"/> = 当前已连续静息秒数。
    /// **间隔到点、条件满足且静息够久才消耗这一票并重排下一轮间隔**——条件不满足时一票不浪费；
    /// 消耗后按概率决定是否放行（强制放行时必过）。
    /// </summary>
    public bool Check(double now, bool eligible, double calmFor)
    {
        // A failing condition returns without touching state, so the round stays open for a later
        // call.
        if (now < _nextChance || !eligible || calmFor < _needCalm) return false;
        // The roll is skipped when forced. Otherwise, if the chance were 0.25, about one spent
        // round in four would pass.
        bool pass = _forced || _rng.NextDouble() < MotionParams.CursorPlayChance;
        // The force flag and the round are both spent even when the roll fails, so the next try
        // waits a fresh random interval.
        _forced = false;
        Reschedule(now);
        return pass;
    }

    /// <summary>重排下一轮随机间隔 + 静息闸。</summary>
    public void Reschedule(double now)
    {
        // Interval bounds are configured in minutes and converted to seconds to match now.
        double lo = MotionParams.CursorPlayIntervalMinMinutes * 60, hi = MotionParams.CursorPlayIntervalMaxMinutes * 60;
        // Uniform draw between lo and hi: with 10 and 20 minutes, a roll of 0.5 puts the next
        // chance 900 s after now.
        _nextChance = now + lo + (hi - lo) * _rng.NextDouble();
        // The calm requirement is drawn independently, directly in seconds.
        _needCalm = MotionParams.CursorPlayStillMinSeconds
            + (MotionParams.CursorPlayStillMaxSeconds - MotionParams.CursorPlayStillMinSeconds) * _rng.NextDouble();
    }

    /// <summary>诊断按钮：下一次 Check 直接放行（不受间隔/静息闸/概率，宿主条件照挡）。</summary>
    public void ForceChance(double now) { _nextChance = now; _needCalm = 0; _forced = true; }

    /// <summary>清掉当前间隔与静息闸，但不强制放行。</summary>
    public void ResetCooldown(double now) { _nextChance = now; _needCalm = 0; _forced = false; }
}

/// <summary>
/// 守门通过后的目标计算。
/// </summary>
public static class CursorPlayTargets
{
    /// <summary>
    /// dodge 落点 X：站到鼠标的另一侧（相对猫），离鼠标 <see cref="MotionParams.CursorPlayKeepClearBodies"/> 个身体。
    /// </summary>
    public static double StandX(double petX, double cursorX, double bodyLen)
    {
        // A pet at or left of the cursor gets a target to the cursor's left, otherwise to its
        // right. If keep-clear were 2, a pet at 100 with the cursor at 300 and an 80 px body gets
        // 140.
        int sign = petX <= cursorX ? -1 : 1;
        return cursorX + sign * MotionParams.CursorPlayKeepClearBodies * bodyLen;
    }

    /// <summary>
    /// dodge 落点 X（带工作区）：首选反侧；越出工作区安全范围则改走正侧；
    /// 仍越界时把反侧落点钳进安全范围。
    /// </summary>
    public static double StandX(double petX, double cursorX, double bodyLen,
        double workLeft, double workRight)
    {
        // lo..hi is the allowed target range that ScreenBoundsGuard returns for this work area and
        // body.
        var (lo, hi) = ScreenBoundsGuard.SafeHorizontalRange(workLeft, workRight, bodyLen, 0.72);
        double opp = StandX(petX, cursorX, bodyLen);
        if (opp >= lo && opp <= hi) return opp;
        // The fallback is the mirror position: the same distance on the cursor's other side.
        double same = cursorX + (petX <= cursorX ? 1 : -1) * MotionParams.CursorPlayKeepClearBodies * bodyLen;
        if (same >= lo && same <= hi) return same;
        // When neither candidate fits, the first one is clamped, so the result lies within lo..hi.
        return Math.Clamp(opp, lo, hi);
    }

    /// <summary>
    /// pounce 起跳点：鼠标须高于地面 0.8L 到 (<see cref="MotionParams.MaxLeapRiseBodies"/> + 0.5)L 之间，否则返回 null；
    /// 纵向站在鼠标下方 0.3L，但离地不超过最大跃升高度。
    /// </summary>
    public static (double dstX, double dstY)? Pounce(
        double petX, double cursorX, double cursorY, double floorY, double bodyLen)
    {
        // Height of the cursor above the floor in pixels, positive when the cursor is higher.
        double dist = floorY - cursorY;
        // A cursor lower than 0.8 bodies, or more than half a body beyond the maximum rise, gives
        // no pounce.
        if (dist < 0.8 * bodyLen || dist > (MotionParams.MaxLeapRiseBodies + 0.5) * bodyLen) return null;
        double standX = StandX(petX, cursorX, bodyLen);
        // Example with a 100 px body, floor 1000 and, say, max rise 3: cursor 680 gives max(710,
        // 700) = 710, and cursor 660 gives 700.
        double standY = Math.Max(cursorY + 0.3 * bodyLen,
                                 floorY - MotionParams.MaxLeapRiseBodies * bodyLen);
        return (standX, standY);
    }

    /// <summary>
    /// pounce 起跳点（带工作区）· 水平侧同带工作区的 StandX（反侧优先 · 越界改正侧再钳）。
    /// </summary>
    public static (double dstX, double dstY)? Pounce(
        double petX, double cursorX, double cursorY, double floorY, double bodyLen,
        double workLeft, double workRight)
    {
        double dist = floorY - cursorY;
        if (dist < 0.8 * bodyLen || dist > (MotionParams.MaxLeapRiseBodies + 0.5) * bodyLen) return null;
        // The height checks and vertical rule match the overload above; only the horizontal target
        // uses the work-area fallback.
        double standX = StandX(petX, cursorX, bodyLen, workLeft, workRight);
        double standY = Math.Max(cursorY + 0.3 * bodyLen, floorY - MotionParams.MaxLeapRiseBodies * bodyLen);
        return (standX, standY);
    }

    /// <summary>失去兴趣：有输入静默，或鼠标快过 <see cref="MotionParams.CursorPlayFastBodiesPerSecond"/>。</summary>
    public static bool LosesInterest(double speedBodiesPerSec, bool inputWithoutMove)
        => inputWithoutMove || speedBodiesPerSec > MotionParams.CursorPlayFastBodiesPerSecond;

    /// <summary>追逐步数：在最小与最大步数之间（含两端）随机取。</summary>
    public static int ChaseSteps(Random rng)
        => rng.Next((int)MotionParams.CursorPlayChaseStepsMin, (int)MotionParams.CursorPlayChaseStepsMax + 1);

    /// <summary>凝视时长（秒）：在最短与最长之间随机取。</summary>
    public static double StareSeconds(Random rng)
        => MotionParams.CursorPlayStareMinSeconds
            + (MotionParams.CursorPlayStareMaxSeconds - MotionParams.CursorPlayStareMinSeconds) * rng.NextDouble();
}
