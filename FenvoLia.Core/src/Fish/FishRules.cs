/*
 * Scores one day of break activity. EvaluateDay keeps the facts that IsValidForScoring accepts and
 * places each in a local hour via LocalDayAndHour. It then passes the 24-bit hour masks and the
 * drink and meet flags to ComputeDaily, which applies per-kind limits, the daily cap and the pro
 * doubling. Timezone helpers clamp and snap second offsets, and GetEarningWays lists which kinds a
 * device can earn.
 */
using System.Runtime.InteropServices;

namespace FenvoLia.Core.Fish;

/// <summary>
/// 唤鱼积分档位规则。
/// 纯值类型；这一版只交付得分算法，<c>ComputeDaily</c> 直算结果（不含发奖时机/去重）。
/// </summary>
public static class FishRules
{
    public const int Version = 1;

    public const string KindStand = "stand";
    public const string KindStretch = "stretch";
    public const string KindDrinkGoal = "drinkGoal";
    public const string KindMeet = "meet";

    public const string SourceIdleBreak = "idleBreak";
    public const string DeviceWindows = "windows";
    public const string DeviceMac = "mac";
    public const string DeviceIphone = "iphone";
    public const string DeviceWatch = "watch";

    public const int StandPoints = 1;
    public const int StandMaxCount = 4;
    public const int StretchPoints = 2;
    public const int StretchMaxCount = 2;
    public const int DrinkPoints = 2;
    public const int MeetPoints = 1;
    public const int DailyFreeCap = 8;
    public const int ProMultiplier = 2;
    /// <summary>
    /// Pro doubles both points and cap: 8 × 2 = 16.
    /// </summary>
    public const int DailyProCap = DailyFreeCap * ProMultiplier;
    public const int ActiveDayMinBase = 3;

    /// <summary>
    /// Offsets range from −12 h to +14 h in 15-minute steps. Normalizing and validating share these
    /// bounds.
    /// </summary>
    public const int TzMinSeconds = -43_200;
    public const int TzMaxSeconds = 50_400;
    public const int TzStepSeconds = 15 * 60;

    public const int DefaultSleepStartHour = 22;
    public const int DefaultSleepEndHour = 8;

    /// <summary>24 位小时桶里置了几位。</summary>
    public static int PopCount24(int mask) => System.Numerics.BitOperations.PopCount((uint)(mask & 0xFF_FFFF));

    /// <summary>把设备原始时差钳到合法范围并对齐 15 分钟格。</summary>
    public static int NormalizeTimezoneOffset(int rawSeconds)
    {
        var clamped = Math.Clamp(rawSeconds, TzMinSeconds, TzMaxSeconds);
        // Rounding goes to the nearest 900 s step, away from zero at midpoints: 450 becomes 900
        // and −450 becomes −900. The bounds are step multiples, so a clamped value stays in range
        // after rounding.
        var rounded = Math.Round(clamped / (double)TzStepSeconds, MidpointRounding.AwayFromZero);
        return (int)rounded * TzStepSeconds;
    }

    /// <summary>
    /// Accepts exactly the values NormalizeTimezoneOffset can return.
    /// </summary>
    public static bool IsValidTimezoneOffset(int tzSeconds) =>
        tzSeconds >= TzMinSeconds &&
        tzSeconds <= TzMaxSeconds &&
        tzSeconds % TzStepSeconds == 0;

    /// <summary>算档 1：直接喂分档掩码算当日分（纯跑分）。</summary>
    public static DailyFishResult ComputeDaily(
        int standMask, int stretchMask, bool drink, bool meet, bool pro)
    {
        // Bits above 23 are ignored. Stand hours cap at 4 and stretch hours at 2 before points
        // apply.
        var standCount = Math.Min(PopCount24(standMask), StandMaxCount);
        var stretchCount = Math.Min(PopCount24(stretchMask), StretchMaxCount);
        var standSub = standCount * StandPoints;
        var stretchSub = stretchCount * StretchPoints;
        var drinkSub = drink ? DrinkPoints : 0;
        var meetSub = meet ? MeetPoints : 0;
        // Example: five stand hours, three stretch hours, drink and meet give 4 + 4 + 2 + 1 = 11.
        // That is capped to a base of 8, and with pro the award is 16 against a cap of 16.
        var baseValue = Math.Min(standSub + stretchSub + drinkSub + meetSub, DailyFreeCap);
        var awarded = pro ? baseValue * ProMultiplier : baseValue;
        var cap = pro ? DailyProCap : DailyFreeCap;
        // Active is judged on the base, so pro never makes an inactive day active.
        return new DailyFishResult(baseValue, awarded, cap, baseValue >= ActiveDayMinBase);
    }

    /// <summary>算档 1 便捷入口：传当日有记录的小时（0-23）数组，超出范围的忽略。</summary>
    public static DailyFishResult ComputeDaily(
        IEnumerable<int> standHours, IEnumerable<int> stretchHours,
        bool drinkGoal, bool meet, bool pro)
    {
        var standMask = 0;
        foreach (var h in standHours)
        {
            // Hours outside 0–23 are skipped. A repeated hour sets the same bit and earns once.
            if (h is >= 0 and <= 23)
                standMask |= 1 << h;
        }

        var stretchMask = 0;
        foreach (var h in stretchHours)
        {
            if (h is >= 0 and <= 23)
                stretchMask |= 1 << h;
        }

        return ComputeDaily(standMask, stretchMask, drinkGoal, meet, pro);
    }

    /// <summary>手表/iPhone 上可报立姿的来源。</summary>
    private static readonly HashSet<string> AppleStandSources = new()
    {
        "standHour", "activitySummary", "pedometer", "motionActivity", "moveGame",
    };

    /// <summary>单种得分方式：分值与次数上限。</summary>
    public readonly record struct EarningWay(string Kind, int Points, int MaxCount, string Device);

    /// <summary>算法 §6：本设备可报的独立事件集合。</summary>
    public static IReadOnlyList<EarningWay> GetEarningWays(string device)
    {
        // A kind is offered when any of its listed sources is reportable on the device. Windows
        // gets only stand, Mac and watch get stand and stretch, and iPhone gets all four.
        var ways = new List<EarningWay>(4);
        if (new[] { "standHour", "activitySummary", "pedometer", "motionActivity", "moveGame", SourceIdleBreak }
            .Any(src => IsReportable(KindStand, src, device)))
            ways.Add(new EarningWay(KindStand, StandPoints, StandMaxCount, device));
        if (new[] { "squeeze", "together", "airpods" }
            .Any(src => IsReportable(KindStretch, src, device)))
            ways.Add(new EarningWay(KindStretch, StretchPoints, StretchMaxCount, device));
        if (IsReportable(KindDrinkGoal, "daily", device))
            ways.Add(new EarningWay(KindDrinkGoal, DrinkPoints, 1, device));
        // Meet goes through IsValidForScoring because IsReportable rejects it. Only an iPhone with
        // source "server" passes.
        if (IsValidForScoring(KindMeet, "server", device))
            ways.Add(new EarningWay(KindMeet, MeetPoints, 1, device));
        return ways;
    }

    /// <summary>算法 §6：按类型、来源与设备判定是否可报。</summary>
    public static bool IsReportable(string kind, string source, string device) => kind switch
    {
        KindStand => device switch
        {
            DeviceWatch or DeviceIphone => AppleStandSources.Contains(source),
            DeviceMac or DeviceWindows => source == SourceIdleBreak,
            _ => false,
        },
        KindStretch => device switch
        {
            DeviceWatch => source == "squeeze",
            DeviceIphone or DeviceMac => source is "together" or "airpods",
            _ => false,
        },
        KindDrinkGoal => device == DeviceIphone && source == "daily",
        _ => false,
    };

    /// <summary>algorithm §6：参与算分 = 可报 ∪ (meet/server/iphone).</summary>
    public static bool IsValidForScoring(string kind, string source, string device) =>
        kind == KindMeet
            ? source == "server" && device == DeviceIphone
            : IsReportable(kind, source, device);

    /// <summary>
    /// 把 atMs 转成用户本地日 ("yyyy-MM-dd") 和本地小时 (0-23).
    /// tz 存为秒偏移 (UTC = local - tz).
    /// </summary>
    public static (string Day, int Hour) LocalDayAndHour(long atMs, int tzSeconds)
    {
        var utc = DateTimeOffset.FromUnixTimeMilliseconds(atMs);
        // Example: atMs 0 with tz 28 800 gives day "1970-01-01" and hour 8. The hour is always
        // 0–23, so 1 << hour fits the mask.
        var local = utc.ToOffset(TimeSpan.FromSeconds(tzSeconds));
        return (local.ToString("yyyy-MM-dd"), local.Hour);
    }

    /// <summary>
    /// 判 atMs 是否落在 [start, end) 的本地睡眠窗口 (闭-开).
    /// 跨午夜窗 (22→8) 走 "晚≥start OR 朝&lt;end"; start==end 显式返 false (避免与"全天"混淆).
    /// </summary>
    public static bool IsInSleepHours(long atMs, int tzSeconds,
                                      int sleepStartHour = DefaultSleepStartHour,
                                      int sleepEndHour = DefaultSleepEndHour)
    {
        var (_, hour) = LocalDayAndHour(atMs, tzSeconds);
        // Equal start and end return false.
        if (sleepStartHour == sleepEndHour) return false;
        if (sleepStartHour < sleepEndHour)
            return hour >= sleepStartHour && hour < sleepEndHour;
        // With the defaults 22 and 8, hours 23 and 7 are inside the window, while 8 and 21 are
        // not.
        return hour >= sleepStartHour || hour < sleepEndHour;
    }

    /// <summary>
    /// With no targetDay, the first valid fact sets the day, and facts from any other day are
    /// skipped. Empty input, or no match, gives base 0 and an inactive day.
    /// </summary>
    public static DailyFishResult EvaluateDay(
        IEnumerable<FenvoLia.Core.Fish.FishFact> facts,
        bool pro,
        string? targetDay = null)
    {
        var standMask = 0;
        var stretchMask = 0;
        var drinkGoal = false;
        var meet = false;
        int? fallbackTz = null;
        string? day = targetDay;

        foreach (var fact in facts)
        {
            if (!IsValidForScoring(fact.K, fact.Src, fact.Dev)) continue;
            // Once a fact passes the day filter, its offset is used for every later fact instead
            // of their own, so the result depends on fact order.
            var tz = fallbackTz ?? fact.Tz;
            var (dFull, hour) = LocalDayAndHour(fact.At, tz);
            if (day != null)
            {
                if (dFull != day) continue;
            }
            else
            {
                day = dFull;
            }
            // This is set only after the day matches, so a skipped fact never fixes the offset.
            fallbackTz ??= tz;

            switch (fact.K)
            {
                case KindStand:
                    // Facts in the same hour set one bit, and drink and meet are flags, so repeats
                    // count once.
                    standMask |= 1 << hour;
                    break;
                case KindStretch:
                    stretchMask |= 1 << hour;
                    break;
                case KindDrinkGoal:
                    drinkGoal = true;
                    break;
                case KindMeet:
                    meet = true;
                    break;
            }
        }

        return ComputeDaily(standMask, stretchMask, drinkGoal, meet, pro);
    }
}
