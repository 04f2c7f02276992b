namespace FenvoLia.Core.Fish;

/// <summary>从 API 摘要映射的 UI 状态。</summary>
public readonly record struct FishDisplayState(int Balance, int TodayAwarded, int TodayCap, bool Paused)
{
}
