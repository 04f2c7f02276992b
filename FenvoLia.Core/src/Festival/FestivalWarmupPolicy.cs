/*
 * Picks the festival season and warm-up phase for a calendar date, then lets collaboration
 * progress and a redeemed code raise that phase. NaturalSeasonAndPhase gives the date-based phase,
 * and ResolvedPhase takes it as input and only ever raises it. ValidateSecretCode maps a typed
 * code to its season on its own.
 */
namespace FenvoLia.Core.Festival;

/// <summary>
/// 节日预热的纯规则：季节窗口、协作进度阈值、口令表。
/// 这一层不涉及任何 UI 或存储。
/// </summary>
public static class FestivalWarmupPolicy
{
    /// <summary>
    /// OrdinalIgnoreCase makes the lookup ignore letter case, and each code maps to exactly one
    /// season.
    /// </summary>
    private static readonly Dictionary<string, FestivalSeason> ValidSecretCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1224"] = FestivalSeason.Christmas,
        ["PINECONE"] = FestivalSeason.Christmas,
        ["SNOW77"] = FestivalSeason.Christmas,
        ["0201"] = FestivalSeason.ChineseNewYear,
        ["JUZI"] = FestivalSeason.ChineseNewYear,
        ["CNY77"] = FestivalSeason.ChineseNewYear,
    };

    /// <summary>算法：日历自然窗口（不含协作进度/口令）</summary>
    public static (FestivalSeason Season, FestivalWarmupPhase Phase) NaturalSeasonAndPhase(int month, int day)
    {
        // 圣诞窗口：12.4–12.31
        if (month == 12)
        {
            // Thresholds are checked from the latest day down, so the first match wins. December 1
            // to 3 fail every check and fall through to no season.
            if (day >= 18) return (FestivalSeason.Christmas, FestivalWarmupPhase.LiveFestival);    // 12.18 起
            if (day >= 14) return (FestivalSeason.Christmas, FestivalWarmupPhase.InteractiveProps); // 12.14–12.17
            if (day >= 10) return (FestivalSeason.Christmas, FestivalWarmupPhase.AmbientDecor);     // 12.10–12.13
            if (day >= 4) return (FestivalSeason.Christmas, FestivalWarmupPhase.BareTeaser);        // 12.4–12.9
        }

        // 春节窗口：1.20–2.14
        if (month == 1 && day >= 20)
        {
            if (day >= 29) return (FestivalSeason.ChineseNewYear, FestivalWarmupPhase.InteractiveProps); // 1.29–1.31
            if (day >= 25) return (FestivalSeason.ChineseNewYear, FestivalWarmupPhase.AmbientDecor);     // 1.25–1.28
            return (FestivalSeason.ChineseNewYear, FestivalWarmupPhase.BareTeaser);                      // 1.20–1.24
        }
        if (month == 2 && day <= 14) return (FestivalSeason.ChineseNewYear, FestivalWarmupPhase.LiveFestival); // 2.1–2.14

        // Outside both windows the season is None, and the phase is reported as BareTeaser.
        return (FestivalSeason.None, FestivalWarmupPhase.BareTeaser);
    }

    /// 算法：自然阶段 + 协作进度（40/75/100%）+ 口令直接点亮，取最高阶段
    public static FestivalWarmupPhase ResolvedPhase(
        FestivalWarmupPhase naturalPhase,
        int coopPercent,
        bool hasRedeemedCodeForSeason)
    {
        var phase = naturalPhase;
        // The else-if chain applies at most one raise, and every branch only raises. For example,
        // natural AmbientDecor with 80 percent becomes InteractiveProps, while natural
        // LiveFestival with 40 percent stays LiveFestival. Comparisons use the enum's underlying
        // order.
        if (coopPercent >= 100 && phase < FestivalWarmupPhase.LiveFestival)
            phase = FestivalWarmupPhase.LiveFestival;
        else if (coopPercent >= 75 && phase < FestivalWarmupPhase.InteractiveProps)
            phase = FestivalWarmupPhase.InteractiveProps;
        else if (coopPercent >= 40 && phase < FestivalWarmupPhase.AmbientDecor)
            phase = FestivalWarmupPhase.AmbientDecor;

        // A redeemed code lifts the phase to at least InteractiveProps. Only the calendar or 100
        // percent coop reaches LiveFestival.
        if (hasRedeemedCodeForSeason && phase < FestivalWarmupPhase.InteractiveProps)
            phase = FestivalWarmupPhase.InteractiveProps;
        return phase;
    }

    /// 口令校验——未能通过返 null；忽略大小写与首尾空白。
    public static FestivalSeason? ValidateSecretCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Surrounding whitespace is trimmed before the lookup, so " pinecone " yields Christmas.
        // Unknown codes give null.
        return ValidSecretCodes.TryGetValue(raw.Trim(), out var season) ? season : null;
    }
}
