namespace FenvoLia.Core.Fish;

/// <summary>花费小鱼干的结果类型</summary>
public enum FishSpendOutcomeKind
{
    /// <summary>
    /// Only Succeeded means fish were spent. Every other kind reports why the spend did not go
    /// through.
    /// </summary>
    Succeeded,
    AlreadyOwned,
    PriceChanged,
    Insufficient,
    Paused,
    Unavailable,
    Offline,
    Failed,
    /// <summary>The spend was not tried because the app's fish service was shutting down.</summary>
    Disposed
}
