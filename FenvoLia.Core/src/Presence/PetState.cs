namespace FenvoLia.Core.Presence;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A pet's traveling state: from which node and device it left, where it is headed, when it
/// started and why, plus the optional announced departure time (<see cref="DepartBy"/>).
/// </summary>
public sealed partial record PetTravel(
    string From, string FromDeviceId,
    string To, string ToDeviceId,
    long StartedAt,
    string Reason,
    /// <summary>
    /// The announced time by which the pet expects to have left <see cref="From"/>.
    ///
    /// Nullable for back-compat with travel records written before the field existed.
    /// </summary>
    long? DepartBy = null);

/// <summary>
/// A pet visiting a friend's node: which friend, where it came from, when the visit started,
/// and when the record expires (<see cref="ExpiresAt"/>, null = no expiry).
/// </summary>
public sealed record PetVisit(
    string FriendId, string FriendName,
    string From, string FromDeviceId,
    long StartedAt,
    long? ExpiresAt);

/// <summary>
/// A pet leaving a node: who it went to, from where, when, and why.
/// </summary>
public sealed record PetNote(
    string From, string To, string FriendName,
    long LeftAt, string Reason);

/// <summary>
/// The pet's replicated state — everything a pet is.
/// </summary>
public sealed record PetState(
    /// <summary>Skin switcher — the id of the active skin; a fresh pet uses "builtin.77art".</summary>
    string ActiveSkinId,
    long SkinUpdatedAt,
    string SkinUpdatedBy,
    /// <summary>Node id where the pet is, or where it rode out from while <see cref="Travel"/> is set.</summary>
    string Location,
    /// <summary>The device currently holding the pet.</summary>
    string HolderDeviceId,
    /// <summary>Active traveling state. Null once it's settled.</summary>
    PetTravel? Travel,
    /// <summary>Active visit at a friend's node. Null = at home.</summary>
    PetVisit? Visit,
    /// <summary>The last farewell note.</summary>
    PetNote? Note,
    /// <summary>The pet's last arrival time. Null when there is none.</summary>
    long? LastArrivedAt,
    long Version,
    string UpdatedBy,
    long UpdatedAt,
    /// <summary>The pet's follow-you setting, replicated. Default on.</summary>
    bool FollowYouEnabled = true,
    /// <summary>The follow setting's own version, kept separate from <see cref="Version"/>.</summary>
    long FollowUpdatedAt = 0,
    string FollowUpdatedBy = "")
{
    /// <summary>A fresh pet: the builtin 77art skin at the default location, with no holder,
    /// no travel, visit or note, and the follow setting on.</summary>
    public static PetState Default { get; }
        = new(
            ActiveSkinId: "builtin.77art", SkinUpdatedAt: 0, SkinUpdatedBy: "",
            Location: "iphone",
            HolderDeviceId: null,
            Travel: null, Visit: null, Note: null, LastArrivedAt: null,
            Version: 0, UpdatedBy: "", UpdatedAt: 0);

    /// <summary>
    /// CamelCase turns each positional property into its lowerCamel JSON name, so ActiveSkinId is
    /// written as "activeSkinId"; renaming a parameter changes the stored key and older stored
    /// state will no longer bind to it. JsonIgnoreCondition.Never writes every property even when
    /// it is null or zero, so a settled pet still carries "travel": null, "visit": null and
    /// "lastArrivedAt": null, and a fresh pet writes "version": 0. Reading with these same options
    /// restores the record through its constructor; a key missing from older stored state takes the
    /// parameter default where one is declared, such as FollowYouEnabled = true and DepartBy =
    /// null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
