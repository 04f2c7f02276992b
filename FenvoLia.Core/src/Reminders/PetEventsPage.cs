namespace FenvoLia.Core.Reminders;

/// <summary>One page of pet-world events after a cursor, and the cursor to ask from next.</summary>
public sealed record PetEventsPage(IReadOnlyList<PetEventRow> Events, long Next);
