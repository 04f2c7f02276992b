namespace FenvoLia.Core.Fish;

/// <summary>当日得分档位聚合.</summary>
public readonly record struct DailyFishResult(
    int Base,
    int Awarded,
    int Cap,
    bool Active);
