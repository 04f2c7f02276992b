namespace FenvoLia.Core.Presence;

/// <summary>
/// What the local pet should SHOW on screen, as a pure UI state carried as field data.
///
/// Each UI state is a data record made of fields; the visual realises those
/// fields on screen. There are no methods here, only records composed of fields.
///
/// States:
///
///   - <see cref="Here"/>: the pet is at home, idle.
///   - <see cref="Visiting"/>: this device's pet is out, at a friend's.
///   - <see cref="Leaving"/>: the pet is heading to a friend.
///   - <see cref="Incoming"/>: a friend's pet is travelling to THIS home.
///   - <see cref="AwaitingDeparture"/>: a friend asked for this device's pet.
///   - <see cref="Window"/>: a peer is at home with an open window for a hand-off.
///   - <see cref="InTransitElsewhere"/>: a pet is travelling between two other devices.
/// </summary>
public abstract record LocalPetView
{
    /// <summary>Pet is at home. Nothing away-themed is on screen.</summary>
    public sealed record Here : LocalPetView;

    /// <summary>
    /// Outbound trip in progress: "Your dog is currently heading towards [Friend]."
    /// </summary>
    /// <param name="To">Friend name.</param>
    /// <param name="ToDeviceId">Friend's device id.</param>
    /// <param name="Reason">Why the pet is leaving.</param>
    /// <param name="OnStage">Whether the departure is shown on stage.</param>
    public sealed record Leaving(string To, string ToDeviceId, string Reason, bool OnStage = false) : LocalPetView;

    /// <summary>
    /// Inward trip in progress: "[friend]'s dog is currently heading towards
    /// your house." A friend's pet is on its way here.
    /// </summary>
    /// <param name="From">Friend name (the sender).</param>
    /// <param name="FromDeviceId">Sender device id.</param>
    /// <param name="Reason">Why the pet is coming.</param>
    public sealed record Incoming(string From, string FromDeviceId, string Reason) : LocalPetView;

    /// <summary>
    /// Friend asked for this device's pet; the departure is pending.
    /// </summary>
    /// <param name="From">Friend name.</param>
    /// <param name="FromDeviceId">Friend's device id.</param>
    /// <param name="Reason">Why the departure is pending.</param>
    public sealed record AwaitingDeparture(string From, string FromDeviceId, string Reason) : LocalPetView;

    /// <summary>
    /// Peer is at home with a fresh window — the local user can hand off.
    /// </summary>
    public sealed record Window(string At, string HolderDeviceId) : LocalPetView;

    /// <summary>
    /// Pet is in transit on a (From, To) hand-off where neither side is
    /// this device — drives the "between rooms" overlay copy.
    /// </summary>
    public sealed record InTransitElsewhere(string From, string To) : LocalPetView;

    /// <summary>
    /// Local pet is visiting a friend's place.
    /// </summary>
    /// <param name="FriendName">The cached local name of the friend the pet is visiting.</param>
    public sealed record Visiting(string FriendName) : LocalPetView;
}
