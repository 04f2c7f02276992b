using System.Text.Json.Serialization;

namespace FenvoLia.Core.Fish;

/// <summary>Wallet block of fish report / wallet responses.</summary>
public sealed record FishWallet(
    [property: JsonPropertyName("earned")] int Earned = 0,
    [property: JsonPropertyName("bought")] int Bought = 0,
    [property: JsonPropertyName("spendable")] int? Spendable = null,
    [property: JsonPropertyName("pending")] int Pending = 0,
    [property: JsonPropertyName("paused")] bool Paused = false);

/// <summary>Today block: day, awarded count and daily cap.</summary>
public sealed record FishToday(
    [property: JsonPropertyName("day")] string Day = "",
    [property: JsonPropertyName("awarded")] int Awarded = 0,
    [property: JsonPropertyName("cap")] int Cap = 8,
    [property: JsonPropertyName("standMask")] int? StandMask = null);

/// <summary>Fact of a dropped report entry.</summary>
public sealed record FishDroppedFact(
    [property: JsonPropertyName("id")] string Id = "",
    [property: JsonPropertyName("why")] string Why = "");

/// <summary>
/// Fish report response.
/// </summary>
public sealed record FishReportResponse(
    [property: JsonPropertyName("ack")] IReadOnlyList<string> Ack,
    [property: JsonPropertyName("dropped")] IReadOnlyList<FishDroppedFact> Dropped,
    [property: JsonPropertyName("wallet")] FishWallet Wallet,
    [property: JsonPropertyName("today")] FishToday Today,
    [property: JsonPropertyName("rules")] int Rules = 1,
    [property: JsonPropertyName("catalog")] int? Catalog = null);

/// <summary>Catalogue view item.</summary>
public sealed record FishCatalogItem(
    [property: JsonPropertyName("id")] string Id = "",
    [property: JsonPropertyName("kind")] string Kind = "",
    [property: JsonPropertyName("price")] int Price = 0,
    [property: JsonPropertyName("available")] bool Available = false);
