namespace FenvoLia.Core.Reminders;

/// <summary>
/// One pet-world event row: sequence number, id, type, originating device,
/// timestamp and an optional payload.
/// </summary>
public sealed record PetEventRow(
    long Seq,
    string Id,
    string Type,
    string DeviceId,
    long At,
    PetEventPayloadDto? Payload = null);
