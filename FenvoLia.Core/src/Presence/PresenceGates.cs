using System.Text.Json.Serialization;

namespace FenvoLia.Core.Presence;

/// <summary>One device on the account's manifest.</summary>
public sealed record RegisteredDevice(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("hasPushToken")] bool HasPushToken,
    [property: JsonPropertyName("lastActiveAt")] long LastActiveAt,
    [property: JsonPropertyName("activeScore")] int ActiveScore,
    [property: JsonPropertyName("seenAt")] long SeenAt);

/// <summary>
/// Remembers the "away" state this computer asked for, so its return knows what it left.
/// </summary>
public sealed class AwayFollow {
    private PetState? _sent;

    /// <summary>Whether to leave for this change: only while the pet is here on this computer.</summary>
    public static bool ShouldLeave(LocalPetView view) => view is LocalPetView.Here;

    /// <summary>Record an applied "deviceAway" state, so its echo is recognised.</summary>
    public void Sent(IntentResponse resp) {
        // Only an applied intent whose note reason is "deviceAway" is remembered; any other reply
        // clears what was remembered.
        var noted = resp.Applied && resp.State.Note?.Reason == "deviceAway";
        _sent = noted ? resp.State : null;
    }

    /// <summary>
    /// The version to return on, taken once: only when the current state still has the remembered
    /// location and holder, with no travel or visit, and is not older than it; otherwise <c>null</c>.
    /// </summary>
    public long? TakeReturnVersion(PetState current) {
        var sent = _sent;
        // Cleared before checking, so a return version is handed out at most once per remembered
        // state, even when the check fails.
        _sent = null;
        if (sent is null) return null;
        var here = current.Location == sent.Location
            && current.HolderDeviceId == sent.HolderDeviceId
            && current.Travel is null && current.Visit is null;
        // A state older than the remembered one is a stale echo. Example: remembered version 7,
        // current 6 gives null; current 9 at the same place gives 9.
        return here && current.Version >= sent.Version ? current.Version : null;
    }

    public bool Pending => _sent is not null;
}

/// <summary>
/// The computer-owned automatic holder policy, kept apart from the transport client and the clock
/// so the "this computer after a real visit" rule is testable on its own.
/// </summary>
public sealed class ComputerFollowGate {
    /// <summary>
    /// Rearm needs at least 5 minutes idle (or a missing screen), then input within the last 30
    /// seconds; a follow also needs 2 minutes of continuous activity.
    /// </summary>
    public const double RearmIdleThresholdSeconds = 300;
    public const double ActiveInputIdleCapSeconds = 30;
    public const double ActiveFollowThresholdSeconds = 120;
    /// <summary>
    /// No follow within 5 minutes of the last arrival. Example: arrived at 1,000,000 ms, now
    /// 1,200,000 gives a 200,000 ms gap, so the gate holds.
    /// </summary>
    public const long FollowHysteresisMs = 300_000;

    /// <summary>Whether the pet was last seen here on this computer.</summary>
    public bool WasHereOnThisComputer { get; private set; }
    /// <summary>Whether a holder-owned landing must wait for a real idle period before it can fire.</summary>
    public bool NeedsIdleRearm { get; private set; }
    /// <summary>Whether an away or idle period was observed since the rearm was armed.</summary>
    public bool SawAwayOrIdleSinceLock { get; private set; }
    /// <summary>The state version for which a follow regain has already been attempted.</summary>
    public long? LastAttemptedVersion { get; private set; }

    /// <summary>Record the latest local-ownership observation before evaluating automatic follow.</summary>
    public void Observe(LocalPetView view) {
        if (view is LocalPetView.Here) {
            WasHereOnThisComputer = true;
            NeedsIdleRearm = false;
            SawAwayOrIdleSinceLock = false;
            LastAttemptedVersion = null;
        } else if (WasHereOnThisComputer) {
            // The pet left while it was here: arm an idle-then-active cycle before another regain can fire.
            WasHereOnThisComputer = false;
            NeedsIdleRearm = true;
            SawAwayOrIdleSinceLock = false;
        }
    }

    /// <summary>Whether an automatic follow regain should fire now.</summary>
    public bool Evaluate(
        PetState state, LocalPetView localView,
        double continuousActiveSeconds,
        double idleSeconds, bool isScreenAvailable, bool isFullscreenOrSharing,
        bool usingCoarseFallback, long nowMs) {
        // Evaluate repeats Observe's bookkeeping, so it stays correct even when Observe was not
        // called first.
        if (localView is LocalPetView.Here) {
            WasHereOnThisComputer = true;
            NeedsIdleRearm = false;
            SawAwayOrIdleSinceLock = false;
            LastAttemptedVersion = null;
            return false;
        }
        if (WasHereOnThisComputer) {
            WasHereOnThisComputer = false;
            NeedsIdleRearm = true;
            SawAwayOrIdleSinceLock = false;
        }
        if (NeedsIdleRearm) {
            // Idle time from the coarse fallback is not trusted for either half of the cycle; only
            // an unavailable screen can count as away then.
            if (!isScreenAvailable || (!usingCoarseFallback && idleSeconds >= RearmIdleThresholdSeconds)) {
                SawAwayOrIdleSinceLock = true;
            } else if (SawAwayOrIdleSinceLock && isScreenAvailable &&
                       !usingCoarseFallback && idleSeconds < ActiveInputIdleCapSeconds) {
                NeedsIdleRearm = false;
                SawAwayOrIdleSinceLock = false;
            }
        }
        // The rearm bookkeeping above runs even when follow is off, so turning it on later sees an
        // accurate cycle.
        if (!state.FollowYouEnabled) return false;
        if (NeedsIdleRearm) return false;
        if (!isScreenAvailable || isFullscreenOrSharing || usingCoarseFallback) return false;
        if (continuousActiveSeconds < ActiveFollowThresholdSeconds) return false;
        // A regain fires only when the pet shows in the window view; other non-here views never
        // trigger it.
        if (localView is not LocalPetView.Window) return false;
        if (state.LastArrivedAt is { } arrived && nowMs - arrived < FollowHysteresisMs) return false;
        // One attempt per state version: a failed or ignored regain is not retried until the
        // version changes, the pet is seen here, or the user calls it manually.
        if (LastAttemptedVersion == state.Version) return false;
        LastAttemptedVersion = state.Version;
        return true;
    }

    /// <summary>While a rearm is armed, an unavailable screen counts as an away period.</summary>
    public void NoteScreenUnavailable() {
        if (NeedsIdleRearm) SawAwayOrIdleSinceLock = true;
    }

    /// <summary>An explicit user call is immediate truth: clear automatic-regain suppression state.</summary>
    public void NoteManualCall() {
        NeedsIdleRearm = false;
        SawAwayOrIdleSinceLock = false;
        LastAttemptedVersion = null;
    }
}

/// <summary>The reminder settings as they travel between devices (<c>/v1/me/reminders</c>).</summary>
public sealed record SyncedReminderPreferences(
    [property: JsonPropertyName("sedentaryEnabled")] bool SedentaryEnabled = true,
    [property: JsonPropertyName("sedentaryMinutes")] int SedentaryMinutes = 50,
    [property: JsonPropertyName("sleepStartMinute")] int SleepStartMinute = 22 * 60,
    [property: JsonPropertyName("sleepEndMinute")] int SleepEndMinute = 5 * 60,
    [property: JsonPropertyName("strictMode")] bool StrictMode = false,
    [property: JsonPropertyName("modifiedAt")] long ModifiedAt = 0);

/// <summary>The relay's reply: the quiet-until time and the reminder settings, each when present.</summary>
public sealed record SyncedRemindersResponse(
    [property: JsonPropertyName("quietUntil")] long? QuietUntil = null,
    [property: JsonPropertyName("reminders")] SyncedReminderPreferences? Reminders = null);
