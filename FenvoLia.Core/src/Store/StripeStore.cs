namespace FenvoLia.Core.Store;

/// <summary>
/// Failure categories a store call can report.
/// </summary>
public enum StripeStoreErrorKind
{
    AuthRequired,
    ClockSkew,
    RateLimited,
    Unavailable,
    InvalidResponse,
    InvalidRequest,
    ServerError,
    /// <summary>No signed store client yet (not attached to the relay), so nothing was sent.</summary>
    Uninitialized
}

public enum StripeEnvironment
{
    Development,
    Production
}

/// <summary>
/// Purchase kinds: recurring, one-time permanent, or single item.
/// </summary>
public enum StripeProductKind
{
    Subscription,
    Lifetime,
    Item
}
