/*
 * Immutable records, compared by value, that pair a PetState with each sync, push, device or
 * intent result.
 */
using System.Text.Json;

namespace FenvoLia.Core.Presence;

/// <summary>
/// QuietUntil and Reminders default to null, so callers may omit them.
/// </summary>
public sealed record PetSyncSnapshot(
    PetState State,
    IReadOnlyList<RegisteredDevice> Devices,
    long? QuietUntil = null,
    SyncedReminderPreferences? Reminders = null);

public sealed record PetPushResponse(PetState State, bool Applied, bool Conflict);

public sealed record DeviceUpsertResponse(RegisteredDevice Device, PetState PetState);

public sealed record IntentResponse(PetState State, bool Applied, string Reason);

public sealed record DeviceRemoveResponse(bool Removed, PetState PetState);
