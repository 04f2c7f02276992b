using System.Text.Json.Serialization;

namespace FenvoLia.Core.Store;

/// <summary>
/// The defaults let a field missing from JSON become an empty value instead of failing
/// deserialization.
/// </summary>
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
