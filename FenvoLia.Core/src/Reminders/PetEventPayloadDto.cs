using System.Text.Json.Serialization;

namespace FenvoLia.Core.Reminders;

/// <summary>
/// Payload of a pet-world event: the amount and source of a logged drink.
/// </summary>
public sealed record PetEventPayloadDto(
    [property: JsonPropertyName("ml")] int? Ml = null,
    [property: JsonPropertyName("drinkSource")] string? DrinkSource = null);
