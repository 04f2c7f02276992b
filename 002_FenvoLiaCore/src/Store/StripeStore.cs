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
    ServerError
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
