using System.Text.Json.Serialization;

namespace FenvoLia.Core.Presence;

public sealed partial record PetTravel
{
    /// <summary>The trip has an announced departure, so the pet is still on stage at <see cref="PetTravel.From"/>.</summary>
    [JsonIgnore]
    public bool Departing => DepartBy is not null;
}

/// <summary>
/// Last-writer-wins order of the preference fields that merge on their own version: positive when
/// <c>a</c> was written later than <c>b</c>, negative when earlier, 0 when the same write.
/// Equal times are ordered by the writing device id, so every device settles on the same winner.
/// </summary>
public static class PetStateMerge
{
    public static int CompareSkin(PetState a, PetState b) =>
        Compare(a.SkinUpdatedAt, a.SkinUpdatedBy, b.SkinUpdatedAt, b.SkinUpdatedBy);

    public static int CompareFollow(PetState a, PetState b) =>
        Compare(a.FollowUpdatedAt, a.FollowUpdatedBy, b.FollowUpdatedAt, b.FollowUpdatedBy);

    private static int Compare(long aAt, string? aBy, long bAt, string? bBy)
    {
        var byTime = aAt.CompareTo(bAt);
        return byTime != 0 ? byTime : string.CompareOrdinal(aBy ?? "", bBy ?? "");
    }
}
