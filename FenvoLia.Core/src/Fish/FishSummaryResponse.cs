/*
 * Describes the summary JSON. Wallet and Today are the only parameters without defaults; Pro,
 * Rules, Owned, Catalog, Events and Welcome use their defaults when absent, with Rules defaulting
 * to 1.
 */
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Fish;

public sealed record FishSummaryResponse(
    [property: JsonPropertyName("wallet")] FishWallet Wallet,
    [property: JsonPropertyName("today")] FishToday Today,
    [property: JsonPropertyName("pro")] bool Pro = false,
    [property: JsonPropertyName("rules")] int Rules = 1,
    [property: JsonPropertyName("owned")] IReadOnlyList<string>? Owned = null,
    [property: JsonPropertyName("catalog")] IReadOnlyList<FishCatalogItem>? Catalog = null,
    [property: JsonPropertyName("events")] IReadOnlyList<FishEventProgress>? Events = null,
    [property: JsonPropertyName("welcome")] FishWelcomeStatus? Welcome = null);
