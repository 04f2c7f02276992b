/*
 * Turns server snapshots of the shared pet state into this device's own view of the pet and the
 * side effects the app must perform. ApplyServer drops snapshots older than the held version,
 * keeps any skin or follow preference that is newer locally, stores the merged state, then diffs
 * the view before and after to choose notices. ViewOf derives the view from location, travel
 * endpoints, holder id and, as a fallback, the device list supplied through UpdateDevices.
 */
namespace FenvoLia.Core.Presence;

/// Side effects the app must perform — raising the window, a banner, or the hub wave.
public abstract record PresenceNotice
{
    public sealed record IncomingHere(string From, string Reason) : PresenceNotice;
    public sealed record ArrivedHere(string From, string Reason) : PresenceNotice;
    public sealed record LeftHere(string To, string Reason) : PresenceNotice;
    public sealed record LostClaimWhileHere(string Winner, string WinnerDeviceId) : PresenceNotice;
    public sealed record LostCallRace(string Winner, string WinnerDeviceId) : PresenceNotice;
    public sealed record TravelTimedOut : PresenceNotice;
    public sealed record DepartureForced : PresenceNotice;
    public sealed record SkinSynced(string SkinId) : PresenceNotice;
}

/// Pure state machine for one device's view of the pet.
public sealed class PetPresenceEngine
{
    public const string LocalKind = "windows";
    public const long TravelBeatMs = 1200;

    public string LocalDeviceId { get; }
    public PetState State { get; private set; }
    /// <summary>
    /// Starts empty, so until UpdateDevices is called the holder fallback in ViewOf finds no other
    /// devices and resolves to Here.
    /// </summary>
    public IReadOnlyList<RegisteredDevice> Devices { get; private set; } = Array.Empty<RegisteredDevice>();

    public PetPresenceEngine(string localDeviceId, PetState? initial = null)
    {
        LocalDeviceId = localDeviceId;
        State = initial ?? PetState.Default;
    }

    public void UpdateDevices(IReadOnlyList<RegisteredDevice> devices) => Devices = devices;

    public LocalPetView View() => ViewOf(State);

    public IReadOnlyList<PresenceNotice> ApplyServer(PetState server)
    {
        // Only strictly older versions are ignored; an equal version is merged and diffed again.
        if (server.Version < State.Version)
            return Array.Empty<PresenceNotice>();

        var prev = State;
        var prevView = View();

        // Preference merge: skin and follow toggle react only to their own field, so each
        // is last-writer-wins independently — even against a newer placement version.
        var merged = server;
        // A positive result means the local skin is newer, so the local skin fields survive even
        // when the server's placement version is higher. The skin id then stays unchanged, and no
        // SkinSynced is raised for it.
        if (PetStateMerge.CompareSkin(prev, server) > 0)
            merged = merged with { ActiveSkinId = prev.ActiveSkinId, SkinUpdatedAt = prev.SkinUpdatedAt, SkinUpdatedBy = prev.SkinUpdatedBy };
        if (PetStateMerge.CompareFollow(prev, server) > 0)
            merged = merged with { FollowYouEnabled = prev.FollowYouEnabled, FollowUpdatedAt = prev.FollowUpdatedAt, FollowUpdatedBy = prev.FollowUpdatedBy };
        State = merged;

        return Transition(prev, prevView, merged, View());
    }

    private IReadOnlyList<PresenceNotice> Transition(PetState prev, LocalPetView prevView, PetState next, LocalPetView nextView)
    {
        var notices = new List<PresenceNotice>();

        // Skipped while the previous version is 0 or less, so adopting a first snapshot over the
        // initial state raises no skin banner.
        if (next.ActiveSkinId != prev.ActiveSkinId && prev.Version > 0)
            notices.Add(new PresenceNotice.SkinSynced(next.ActiveSkinId));

        // With follow off, ViewOf only yields Here or Visiting, so no movement notice can apply.
        if (!next.FollowYouEnabled)
            return notices;

        // Cases are tried in order. (Incoming, _) comes after the specific Incoming cases, so a
        // view that stays Incoming does not repeat IncomingHere. (_, Incoming) fires for every
        // other earlier view, for example AwaitingDeparture turning Incoming once the source stops
        // departing.
        switch (prevView, nextView)
        {
            case (LocalPetView.Here, LocalPetView.Leaving l):
                notices.Add(new PresenceNotice.LeftHere(l.To, l.Reason));
                break;
            case (LocalPetView.Here, LocalPetView.Window or LocalPetView.InTransitElsewhere):
                // Reported only if the pet was already following under a real version and another
                // device made the change; a local write or the first snapshot stays silent.
                if (prev.FollowYouEnabled && prev.Version > 0 && next.UpdatedBy != LocalDeviceId)
                    notices.Add(new PresenceNotice.LostClaimWhileHere(next.Location, next.UpdatedBy));
                break;
            case (LocalPetView.Leaving l, LocalPetView.Leaving n) when l.OnStage:
                if (!n.OnStage && next.UpdatedBy != LocalDeviceId)
                    notices.Add(new PresenceNotice.DepartureForced());
                break;
            case (LocalPetView.Incoming or LocalPetView.AwaitingDeparture, LocalPetView.Window or LocalPetView.InTransitElsewhere or LocalPetView.Leaving):
                if (next.UpdatedBy != LocalDeviceId)
                    notices.Add(new PresenceNotice.LostCallRace(next.Location, next.UpdatedBy));
                break;
            case (LocalPetView.Leaving, LocalPetView.Here):
                // Leaving turned back into Here is reported only when the server note marks a
                // timeout fallback.
                if (next.Note?.Reason == "timeoutFallback")
                    notices.Add(new PresenceNotice.TravelTimedOut());
                break;
            case (LocalPetView.Incoming, LocalPetView.Here):
                // Uses the previous travel record because the arrived state may no longer carry
                // one; a missing record gives empty strings.
                notices.Add(new PresenceNotice.ArrivedHere(prev.Travel?.From ?? "", prev.Travel?.Reason ?? ""));
                break;
            case (LocalPetView.Incoming, _):
                break;
            case (_, LocalPetView.Incoming incoming):
                notices.Add(new PresenceNotice.IncomingHere(incoming.From, incoming.Reason));
                break;
            default:
                break;
        }
        return notices;
    }

    private LocalPetView ViewOf(PetState s)
    {
        // With follow off, the pet is shown locally unless it is visiting.
        if (!s.FollowYouEnabled)
            return s.Location == "visiting"
                ? new LocalPetView.Visiting(s.Visit?.FriendName ?? "")
                : new LocalPetView.Here();

        switch (s.Location)
        {
            case "visiting":
                return new LocalPetView.Visiting(s.Visit?.FriendName ?? "");
            case "traveling":
                if (s.Travel is not { } travel)
                    return new LocalPetView.Window(s.Location, s.HolderDeviceId);
                // When an endpoint has no device id, matching falls back to kind, so any device of
                // LocalKind counts as that endpoint.
                var amFrom = travel.FromDeviceId is { } f ? f == LocalDeviceId : travel.From == LocalKind;
                var amTo = travel.ToDeviceId is { } t ? t == LocalDeviceId : travel.To == LocalKind;
                if (amFrom && amTo) return new LocalPetView.Here();
                // Travel to this device waits as AwaitingDeparture while the source is still
                // departing, then becomes Incoming.
                if (amTo && !amFrom)
                    return travel.Departing
                        ? new LocalPetView.AwaitingDeparture(travel.From, travel.FromDeviceId, travel.Reason)
                        : new LocalPetView.Incoming(travel.From, travel.FromDeviceId, travel.Reason);
                if (amFrom)
                    return new LocalPetView.Leaving(travel.To, travel.ToDeviceId, travel.Reason, travel.Departing);
                return new LocalPetView.InTransitElsewhere(travel.From, travel.To);
            default:
                // An explicit holder id decides ownership before the location is considered.
                if (!string.IsNullOrEmpty(s.HolderDeviceId))
                    return s.HolderDeviceId == LocalDeviceId
                        ? new LocalPetView.Here()
                        : new LocalPetView.Window(s.Location, s.HolderDeviceId);
                if (s.Location == LocalKind)
                {
                    // Without a holder, the lowest ordinal id among registered LocalKind devices
                    // is treated as holder. For example, devices "b-2" and "a-1" with local id
                    // "b-2" give "a-1", so this device shows a Window.
                    var preferredHolderId = System.Linq.Enumerable.Order(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Devices, d => d.Kind == LocalKind), d => d.DeviceId), System.StringComparer.Ordinal).FirstOrDefault();
                    return preferredHolderId is null || preferredHolderId == LocalDeviceId
                        ? new LocalPetView.Here()
                        : new LocalPetView.Window(s.Location, preferredHolderId);
                }

                // Any other location without a holder is shown as a Window with no known holder.
                return new LocalPetView.Window(s.Location, null);
        }
    }
}
