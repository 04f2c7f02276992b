/*
 * Defines the records exchanged with the store backend and the in-app offer shape. The JSON
 * records map camelCase wire names through JsonPropertyName and give every parameter a default, so
 * missing fields deserialize to empty strings, zero, false or null; a missing restore cooldown
 * becomes 60 seconds.
 */
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Store;

public sealed record StripeCatalogResponse(
    [property: JsonPropertyName("environment")] string Environment = "",
    [property: JsonPropertyName("prices")] Dictionary<string, StripeCatalogPriceEntry>? Prices = null);

public sealed record StripePortalSession(
    [property: JsonPropertyName("url")] string Url = "");

public sealed record StripeRestoreRequestResponse(
    [property: JsonPropertyName("sent")] bool Sent = false,
    [property: JsonPropertyName("cooldownSec")] int CooldownSec = 60);

public sealed record StripeRestoreVerifyResponse(
    [property: JsonPropertyName("restored")] bool Restored = false,
    [property: JsonPropertyName("merged")] int Merged = 0,
    [property: JsonPropertyName("entitlement")] StripeEntitlementResponse? Entitlement = null);

public sealed record StripeMergeResponse(
    [property: JsonPropertyName("merged")] int Merged = 0,
    [property: JsonPropertyName("entitlement")] StripeEntitlementResponse? Entitlement = null);

public sealed record StripeCatalogPriceEntry(
    [property: JsonPropertyName("priceId")] string? PriceId = null);

/// <summary>An offer on the store shelf; <c>Badge</c> is null for offers without one.</summary>
public sealed record StripeProductOffer(
    string ProductId,
    StripeProductKind Kind,
    string Title,
    string PriceLabel,
    string Subtitle,
    string? Badge = null);

public sealed record StripeCheckoutSession(string SessionId, Uri Url);

public sealed record StripeEntitlementResponse(
    [property: JsonPropertyName("pro")] StripeProEntitlement? Pro = null,
    [property: JsonPropertyName("items")] IReadOnlyList<string>? Items = null)
{
    /// <summary>
    /// SafeItems turns an absent items array into an empty list, so callers can enumerate it
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> SafeItems => Items ?? Array.Empty<string>();
}

/// <summary>The Pro entitlement: a product and its end (Unix ms); no end means lifetime.</summary>
public sealed record StripeProEntitlement(
    [property: JsonPropertyName("product")] string Product = "",
    [property: JsonPropertyName("expiresAtMs")] long? Expires = null)
{
    /// <summary>
    /// This is kept out of JSON because it is derived from Expires.
    /// </summary>
    [JsonIgnore]
    public bool IsLifetime => Expires is null;

    /// <summary>
    /// A lifetime entitlement is active at any time; otherwise it is active only strictly before
    /// expiry. For example, with Expires 1000, it is active at 999 but not at 1000.
    /// </summary>
    public bool IsActiveAt(long nowMs) => IsLifetime || Expires > nowMs;
}
