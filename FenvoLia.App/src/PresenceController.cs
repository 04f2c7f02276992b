using System.Net;
using System.Net.Http;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Presence;
using FenvoLia.Core.Reminders;
using FenvoLia.Core.Relay;

namespace FenvoLia.App;

/// <summary>
/// Presence over the relay: heartbeat + fallback fetch, transitions delegated to
/// <see cref="PetPresenceEngine"/>. User actions and server reconcile share one
/// serial gate with last-write-wins via the engine — a verdict that arrives late (lid
/// closed, network up) can never stomp a newer state. <see cref="StopAsync"/> halts this
/// queue before the app pause path posts `go_away`, so a fetch that was already in
/// flight cannot carry the pet back while Snugby is paused.
/// </summary>
internal sealed class PresenceController
{
    // Realtime is live (presence frames over WS) but these keep working if the push
    // is ever down, and heartbeats (the awake signal) stay on their own slower clock.
    private static readonly TimeSpan FallbackPoll = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The activity check runs every minute, but a heartbeat is sent only when the active flag
    /// flips or the last one is 30 minutes old.
    /// </summary>
    private static readonly TimeSpan HeartbeatCheck = TimeSpan.FromMinutes(1);
    // How stale the last heartbeat may get while the activity signal is unchanged.
    // Bounds how long another device can consider a pet's on-PC presence stale.
    private static readonly TimeSpan HeartbeatFallback = TimeSpan.FromMinutes(30);

    private readonly PresenceRelayClient _relay;
    private readonly PetPresenceEngine _engine;
    private readonly IPetStageHost _stage;
    private readonly string _deviceName;
    /// <summary>
    /// Stored as empty rather than null so the cache Load/Save/Clear calls take a plain string;
    /// Load is skipped when this is blank.
    /// </summary>
    private readonly string _cachePath; // empty = no persistent cache (tests / temp identity)
    private readonly Func<(long LastInput, int Score)> _activity;
    private readonly LiveConnection _live;
    /// <summary>
    /// One permit: every outbound relay call and the reconcile that follows it run one at a time
    /// through Run.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly DispatcherTimer _poll = new() { Interval = FallbackPoll };
    private readonly DispatcherTimer _heartbeat = new() { Interval = HeartbeatCheck };
    private DateTime _lastHeartbeat = DateTime.MinValue;
    /// <summary>
    /// Volatile because StopAsync can set it from any thread, and the dispatcher-side checks must
    /// see the latch without taking the gate.
    /// </summary>
    private volatile bool _stopped;
    private bool? _lastActive;
    private bool _isOffline;
    private bool _offlineLocalOverride;
    /// <summary>
    /// Set when an offline call was shown locally; the next fetch, heartbeat or push decides
    /// whether to replay it against the server.
    /// </summary>
    private bool _pendingOfflineCall;
    /// <summary>
    /// Server version captured when the offline override began; the replay is conditional on the
    /// state still carrying this version.
    /// </summary>
    private long _offlineCallBaseVersion;
    private long _eventCursor;
    private readonly object _stopLock = new();
    private Task? _stopTask;

    public event Action? StateChanged;
    public event Action? OfflineOverrideActivated;
    public event Action? Unpaired;     // the device key was revoked (server 401) — re-pair
    public event Action? ClockSkew;    // server rejected our signed timestamp — check system clock

    public PresenceController(Uri relayUrl, DeviceKey key, string deviceId, IPetStageHost stage,
        Func<(long LastInput, int Score)> activity, string? cachePath = null)
    {
        _relay = new PresenceRelayClient(relayUrl, key);
        _cachePath = cachePath ?? "";
        // Warm start from the local cache: the pet renders from the last known
        // snapshot before the first fetch — no one-step flicker.
        var snap = string.IsNullOrWhiteSpace(_cachePath) ? null
            : PresenceLocalCache.Load(_cachePath, deviceId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _engine = new PetPresenceEngine(deviceId, snap?.State);
        if (snap is { Devices.Count: > 0 }) _engine.UpdateDevices(snap.Devices);
        _stage = stage;
        _activity = activity;
        var name = Environment.MachineName;
        // Machine names longer than 32 characters are cut to the first 32 before they are sent as
        // the device name.
        _deviceName = name.Length > 32 ? name[..32] : name;

        // Realtime lane: presence is pushed over a WebSocket and fetched at the
        // boundaries (connect / connect failure). The poll stays as the fallback
        // while the channel is down.
        _live = new LiveConnection(_relay);
        _live.Log += OnLiveLog;
        _live.StateReceived += OnLiveStateReceived;
        _live.RemindersReceived += OnLiveRemindersReceived;
        _live.Connected += OnLiveConnected;
        _live.ConnectFailed += OnLiveConnectFailed;
        _poll.Tick += async (_, _) =>
        {
            // The poll only fetches while the realtime channel is down, so a connected socket does
            // not also trigger a fetch every minute.
            try { if (!_stopped && !_live.IsConnected) await Fetch(); }
            catch (Exception ex) { ProbeLog.Write("poll tick error " + ex.Message); }
        };
        _heartbeat.Tick += async (_, _) =>
        {
            try
            {
                if (_stopped) return;
                var (_, score) = _activity();
                // A change in the activity signal is reported on the next check; the
                // 30-minute fallback keeps the awake signal alive through unchanged stretches.
                bool active = score > 0;
                // _lastActive starts null, so the first tick after start always compares unequal
                // only if Heartbeat has not already set it.
                if (active != _lastActive || DateTime.UtcNow - _lastHeartbeat >= HeartbeatFallback)
                    await Heartbeat();
            }
            catch (Exception ex) { ProbeLog.Write("heartbeat tick error " + ex.Message); }
        };
    }

    private void OnLiveLog(string message) => ProbeLog.Write(message);

    private void OnLiveStateReceived(PetState state)
    {
        if (_stopped) return;
        // Live events arrive off the UI thread; OnServer touches the stage and the engine, so it
        // is marshalled to the dispatcher.
        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => OnServer(state, "push"));
    }

    private void OnLiveRemindersReceived(long? quietUntil, SyncedReminderPreferences? reminders)
    {
        if (_stopped) return;
        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            RemindersSynced?.Invoke(quietUntil, reminders));
    }

    private void OnLiveConnected()
    {
        if (_stopped) return;
        // A fresh connection may have missed pushes while it was down, so the full state is
        // fetched once at that boundary.
        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () => await Fetch());
    }

    private void OnLiveConnectFailed()
    {
        if (_stopped) return;
        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () => await Fetch());
    }

    public LocalPetView View => _engine.View();
    /// <summary>
    /// While an offline call is pending locally, the pet is shown as Here even though the engine
    /// still holds the server's placement.
    /// </summary>
    public LocalPetView EffectiveView => _offlineLocalOverride ? new LocalPetView.Here() : _engine.View();
    public bool IsOffline => _isOffline;
    public bool OfflineLocalOverride => _offlineLocalOverride;
    public PetState State => _engine.State;
    public bool FollowYouEnabled => _engine.State.FollowYouEnabled;
    public IReadOnlyList<RegisteredDevice> Devices => _engine.Devices;
    /// <summary>
    /// Only a device whose Kind is exactly "iphone" counts; the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public bool HasPhone => _engine.Devices.Any(d => d.Kind == "iphone");

    // --- Reminders: shared (synced) inbox fetch for the Reminders window ----------
    // EventCursor is the paging position.
    public event Action<IReadOnlyList<PetEventRow>, long>? EventsFetched;
    public event Action<long?, SyncedReminderPreferences?>? RemindersSynced;
    public long EventCursor
    {
        get => _eventCursor;
        set => _eventCursor = value;
    }

    public async Task StartAsync()
    {
        // Paints the cached snapshot before any network call, so a pet that was Here appears
        // without waiting on the relay.
        if (_engine.View() is LocalPetView.Here && !_stage.Shown)
        {
            _stage.PetEnsureHere();
            StateChanged?.Invoke();        // paint the cached snapshot before the first fetch
        }
        // Each awaited step can flip _stopped (a 401 or an external stop), so the stopped check
        // follows each before timers are armed.
        await Heartbeat();
        if (_stopped) return;
        await Fetch();
        if (_stopped) return;
        _live.Start();  // async reconnect loop; realtime-first while connected.
        _poll.Start();  // fallback fetch only while the realtime channel is down.
        _heartbeat.Start();
    }

    /// <summary>
    /// Permanently disable presence for this process. Once called, a settings
    /// close path such as unpair cannot re-arm timers or reconnect realtime.
    /// </summary>
    public Task StopAsync()
    {
        // The latch is set before the lock so queued Run calls and live callbacks bail out even
        // while teardown is still starting.
        _stopped = true;
        lock (_stopLock)
            return _stopTask ??= StopCoreAsync();
    }

    private async Task StopCoreAsync()
    {
        _live.Log -= OnLiveLog;
        _live.StateReceived -= OnLiveStateReceived;
        _live.RemindersReceived -= OnLiveRemindersReceived;
        _live.Connected -= OnLiveConnected;
        _live.ConnectFailed -= OnLiveConnectFailed;
        _poll.Stop();
        _heartbeat.Stop();
        await _live.DisposeAsync().ConfigureAwait(false);
        // Takes the gate before disposing the relay so a call already inside Run finishes rather
        // than using a disposed client.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { _relay.Dispose(); } finally { _gate.Release(); }
    }

    // --- The two pet buttons -----------------------------------------------------
    public async Task CallHereAsync()
    {
        var accepted = await RunBool("call", async () =>
        {
            var r = await _relay.Intent("call", _engine.LocalDeviceId);
            ProbeLog.Write($"intent call applied={r.Applied} reason={r.Reason}");
            _offlineLocalOverride = false;
            _pendingOfflineCall = false;
            OnServer(r.State, "call");
        });
        // Falls back to a local override only when the call failed while offline and the pet is
        // not already shown here.
        if (!accepted && !_stopped && _isOffline
            && EffectiveView is not LocalPetView.Here)
        {
            _offlineLocalOverride = true;
            _pendingOfflineCall = true;
            // Remembers the version the user saw, so the later replay can be refused if the server
            // moved on in the meantime.
            _offlineCallBaseVersion = _engine.State.Version;
            ProbeLog.Write($"offline local override activated baseVer={_offlineCallBaseVersion}");
            _stage.PetEnsureHere();
            StateChanged?.Invoke();
            OfflineOverrideActivated?.Invoke();
        }
    }

    /// <summary>
    /// Explicit-user fast return: call the pet here first; if it is then incoming or
    /// awaiting departure, wait 250ms, check again and arrive when it still is.
    /// </summary>
    public async Task CallHereFastForActivityAsync()
    {
        await CallHereAsync();   // call, or offline override
        if (_stopped) return;
        var view = EffectiveView;
        // The 250ms pause gives a pushed or fetched state time to settle before deciding whether
        // an arrive is still needed.
        if (view is LocalPetView.AwaitingDeparture or LocalPetView.Incoming)
        {
            await Task.Delay(250);
            if (_stopped) return;
            view = EffectiveView;
            if (view is LocalPetView.AwaitingDeparture or LocalPetView.Incoming)
                await TryArrive(allowAwaitingDeparture: true);
        }
    }

    /// <summary>Leave the current surface. Returns the intent response.</summary>
    public async Task<IntentResponse?> LeaveAsync(string reason)
    {
        IntentResponse? got = null;
        await Run("leave", async () =>
        {
            got = await _relay.Intent("leave", _engine.LocalDeviceId, reason);
            // Forces the next heartbeat check to differ from the current activity, so presence is
            // reported again after leaving.
            _lastActive = false; // see Heartbeat
            ProbeLog.Write($"intent leave {reason} applied={got.Applied} reason={got.Reason} to={got.State.Location}");
            OnServer(got.State, "leave");
        });
        return got;
    }

    /// <summary>Port-death callback: "make the window porch reachable" on this machine.</summary>
    public Task CallBackAsync(long ifVersion) => Run("callback", async () =>
    {
        var got = await _relay.Intent("call", _engine.LocalDeviceId, "follow", ifVersion);
        ProbeLog.Write($"intent call(follow) applied={got.Applied} reason={got.Reason}");
        OnServer(got.State, "callback");
    });

    /// <summary>Autofollow: call the pet here with the "follow" reason.</summary>
    public Task AutoFollowAsync(long ifVersion) => Run("autofollow", async () =>
    {
        var got = await _relay.Intent("call", _engine.LocalDeviceId, "follow", ifVersion);
        ProbeLog.Write($"intent call(autofollow) applied={got.Applied} reason={got.Reason}");
        OnServer(got.State, "autofollow");
    });

    /// <summary>Settings toggle: travel visibility via `setFollow`.</summary>
    public Task SetFollowYouAsync(bool enabled) => Run("setFollow", async () =>
    {
        var got = await _relay.SetFollow(_engine.LocalDeviceId, enabled);
        ProbeLog.Write($"intent setFollow enabled={enabled} applied={got.Applied} reason={got.Reason}");
        OnServer(got.State, "setFollow");
    });

    /// <summary>They've had enough company — end the visit after the goodbye walk.</summary>
    public Task DepartAsync() => Run("depart", async () =>
    {
        // Runs inside the gate so the Leaving check and the intent see the same engine state;
        // otherwise nothing is sent.
        if (_engine.View() is not LocalPetView.Leaving l || !l.OnStage) return;
        var r = await _relay.Intent("depart", _engine.LocalDeviceId);
        ProbeLog.Write($"intent depart applied={r.Applied} reason={r.Reason}");
        OnServer(r.State, "depart");
    });

    /// <summary>Hang around a little longer; they decide again in a moment.</summary>
    public Task HoldAsync() => Run("hold", async () =>
    {
        if (_engine.View() is not LocalPetView.Leaving l || !l.OnStage) return;
        var r = await _relay.Intent("hold", _engine.LocalDeviceId);
        if (!r.Applied) ProbeLog.Write("intent hold applied=False reason=" + r.Reason);
        OnServer(r.State, "hold");
    });

    /// <summary>End the departure and come back from where they are, for another
    /// moment of company. Returns whether the server accepted it.</summary>
    public async Task<bool> CancelLeaveAsync()
    {
        var ok = false;
        await Run("cancel", async () =>
        {
            if (_engine.View() is not LocalPetView.Leaving l || !l.OnStage) return;
            var r = await _relay.Intent("cancel", _engine.LocalDeviceId);
            ProbeLog.Write($"intent cancel applied={r.Applied} reason={r.Reason}");
            ok = r.Applied;
            OnServer(r.State, "cancel");
        });
        return ok;
    }

    /// <summary>Explicitly fulfill a presence request that is pending for this PC.</summary>
    public Task ArriveNowAsync() => TryArrive();

    /// <summary>Pull the latest state now (used by Settings opening, etc.).</summary>
    public Task RefreshAsync() => Fetch();

    /// <summary>Whether the pet is leaving while still on this stage.</summary>
    public bool LeavingOnStage => _engine.View() is LocalPetView.Leaving l && l.OnStage;

    // Device verdict (debug arm): posts what the device saw.
    public Task<bool> PostVerdictAsync(string actionId, string platform, string build, bool ok, string note) =>
        RunBool("verdict", async () =>
        {
            await _relay.PostVerdict(actionId, platform, build, ok, note);
            ProbeLog.Write("verdict " + actionId + " " + (ok ? "ok" : "bad"));
        });

    // Skin switch: writes the server-side `skin`; no presence transitions.
    public Task<bool> SetSkinAsync(string skinId) => RunBool("setSkin", async () =>
    {
        if (string.IsNullOrWhiteSpace(skinId)) return;
        var r = await _relay.SetSkin(_engine.LocalDeviceId, skinId.Trim());
        ProbeLog.Write($"intent setSkin skin={skinId} applied={r.Applied}");
        OnServer(r.State, "setSkin");
    });

    // --- Reminders: persisted append events ----------------------------------------
    // `at` is a Unix-millisecond timestamp; `id` identifies the event.
    public Task<bool> LogDrinkAsync(string id, long at, int? ml = null, string? drinkSource = null)
        => RunBool("drink", async () =>
        {
            // The event carries the amount only when it is known.
            object? data = null;
            if (ml is > 0)
            {
                // Known amounts are clamped to 1..5000 ml; a null, zero or negative amount sends
                // the event without data.
                int clamped = Math.Clamp(ml.Value, 1, 5000);
                data = string.IsNullOrWhiteSpace(drinkSource)
                    ? new { ml = clamped }
                    : new { ml = clamped, source = drinkSource };
            }
            await _relay.AppendEvent(id, "drank", _engine.LocalDeviceId, at, data);
            ProbeLog.Write($"event drank ml={ml ?? 0} src={drinkSource ?? "water"}");
        });

    public Task<bool> LogStretchAsync(string id, long at, int reps = 1) => RunBool("stretch", async () =>
    {
        // Reps are clamped to 0..999, so a negative count is sent as 0.
        int clampedReps = System.Math.Clamp(reps, 0, 999);
        await _relay.AppendEvent(id, "stretched", _engine.LocalDeviceId, at, new { reps = clampedReps });
        ProbeLog.Write($"event stretched reps={clampedReps}");
    });

    /// <summary>Serialized over the shared presence gate. Loops while a page comes
    /// back full (100) and the cursor advances, up to 20 pages per call. The cursor
    /// never moves backwards; a fetch failure mid-loop stops after the pages already
    /// delivered.</summary>
    public Task FetchEventsAsync() => Run("events", async () =>
    {
        const int maxPages = 20;   // hard cap per call
        for (int page = 0; page < maxPages; page++)
        {
            // Fire each page as it lands so the window merges incrementally.
            var page_result = await _relay.FetchEvents(EventCursor);
            // A page is reported only when it carries events or moves the cursor, so an empty
            // catch-up does not raise the event.
            if (page_result.Events.Count > 0 || page_result.Next != EventCursor)
                EventsFetched?.Invoke(page_result.Events, page_result.Next);
            // A full page of 100 with a forward cursor means more may remain; anything else ends
            // the loop.
            bool advanced = page_result.Events.Count >= 100
                            && page_result.Next > EventCursor;
            // Max keeps the cursor from moving backwards even if the relay returns a smaller Next.
            EventCursor = Math.Max(EventCursor, page_result.Next);
            if (!advanced) break;
        }
    });

    /// <summary>Runs the body through the gate; true when it completed without error.</summary>
    private async Task<bool> RunBool(string what, Func<Task> body)
    {
        bool ok = false;
        // ok is set only after the body returns; Run swallows errors, so a thrown body leaves it
        // false.
        await Run(what, async () => { await body(); ok = true; });
        return ok;
    }

    // --- Serialized outbound calls ----------------------------------------------
    private Task Heartbeat() => Run("heartbeat", async () =>
    {
        var (lastInput, score) = _activity();
        var up = await _relay.UpsertDevice(_engine.LocalDeviceId, _deviceName, lastInput, score);
        // Stamped after a successful upsert only, so a failed heartbeat is retried on the next
        // one-minute check.
        _lastHeartbeat = DateTime.UtcNow;
        _lastActive = score > 0;
        OnServer(up.PetState, "heartbeat");
    });

    /// <summary>Sync the reminder pause to the account as one global value (0 = off).</summary>
    public Task UpdateQuietUntilAsync(DateTime? pausedUntil) => Run("reminders", async () =>
    {
        // Local DateTime is converted to Unix milliseconds; times before the epoch are clamped to
        // 0, which also means off.
        long quietMs = pausedUntil is { } p
            ? Math.Max(0, new DateTimeOffset(p).ToUnixTimeMilliseconds())
            : 0;
        await _relay.PutReminders(quietMs);
        ProbeLog.Write($"put reminders quietUntil={quietMs}");
    });

    /// <summary>Sync the full reminder preferences; `pausedUntil` is sent as
    /// `quietUntil` when present.</summary>
    public Task UpdateRemindersAsync(SyncedReminderPreferences reminders, DateTime? pausedUntil = null)
        => Run("reminders-prefs", async () =>
        {
            long? quiet = pausedUntil is { } p
                ? Math.Max(0, new DateTimeOffset(p).ToUnixTimeMilliseconds())
                : null;
            await _relay.PutReminders(quiet, reminders);
            ProbeLog.Write(
                $"put reminders prefs sedentary={reminders.SedentaryEnabled}/{reminders.SedentaryMinutes}m "
                + $"sleep={reminders.SleepStartMinute}-{reminders.SleepEndMinute}");
        });

    private Task Fetch() => Run("fetch", async () =>
    {
        var snap = await _relay.FetchPet();
        _engine.UpdateDevices(snap.Devices);
        if (snap.QuietUntil.HasValue || snap.Reminders is { })
            RemindersSynced?.Invoke(snap.QuietUntil, snap.Reminders);
        OnServer(snap.State, "fetch");
    });

    private Task TryArrive(bool allowAwaitingDeparture = false) => Run("arrive", async () =>
    {
        var view = _engine.View();
        bool race = allowAwaitingDeparture && view is LocalPetView.AwaitingDeparture;
        if (view is not LocalPetView.Incoming && !race) return;
        var r = await _relay.Intent("arrive", _engine.LocalDeviceId);
        ProbeLog.Write($"intent arrive applied={r.Applied} reason={r.Reason}");
        OnServer(r.State, "arrive");
    });

    private async Task Run(string what, Func<Task> body)
    {
        if (_stopped) return;
        bool revoked = false;
        await _gate.WaitAsync();
        try
        {
            // Checked again after the wait, since stop or a 401 can latch while this call is
            // queued on the gate.
            if (_stopped) return;
            await body();
            // Any call that completes clears the offline flag, so one success ends offline mode
            // without waiting for a fetch.
            if (_isOffline) { _isOffline = false; StateChanged?.Invoke(); }
        }
        catch (RelayException ex) when (ex.Status == HttpStatusCode.Unauthorized
                                        && string.Equals(ex.Code, "clock_skew", StringComparison.Ordinal))
        {
            // The device key is still valid. Do not unpair or clear presence for a
            // local wall-clock error; expose a retryable diagnosis instead.
            ProbeLog.Write(what + ": clock skew");
            ClockSkew?.Invoke();
        }
        catch (RelayException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            // 401 for a paired device means the key was revoked or is unknown. Latch
            // before the gate opens so a second already-queued call cannot run.
            ProbeLog.Write(what + ": device key revoked");
            _stopped = true;
            revoked = true;
            _offlineLocalOverride = false;
            _pendingOfflineCall = false;
            PresenceLocalCache.Clear(_cachePath);
        }
        catch (Exception ex)
        {
            ProbeLog.Write(what + " error " + ex.Message);
            // Only RETRYABLE failures (transport / 5xx) push us offline; a 4xx means
            // the relay processed the request and said no — that's progress, not a
            // blip, and must not strand us offline.
            bool retryable = ex is not RelayException rex || (int)rex.Status >= 500;
            if (retryable && !_isOffline) { _isOffline = true; StateChanged?.Invoke(); }
        }
        finally { _gate.Release(); }
        // Teardown runs after the gate is released so it cannot wait behind a
        // queued action that is itself observing the stopped latch.
        if (revoked)
        {
            // Teardown is not awaited here, because it waits on the gate and this call has only
            // just released it.
            _ = StopAsync();
            Unpaired?.Invoke();
        }
    }

    private void OnServer(PetState state, string source)
    {
        if (_stopped) return;
        // Any server state proves the relay is reachable, so offline is cleared before
        // reconciling.
        _isOffline = false;
        var beforeFollow = _engine.State.FollowYouEnabled;
        IReadOnlyList<PresenceNotice> notices = _engine.ApplyServer(state);
        // Persist exactly the reconciled snapshot — the same last-write-wins path
        // every transition funnels through, so disk can't hold a stale placement.
        PresenceLocalCache.Save(_cachePath, _engine.State, _engine.Devices,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        bool lostOfflineOverride = false;
        // Pending offline call: a refresh decides whether to reconcile or withhold.
        if (_pendingOfflineCall && (source == "fetch" || source == "heartbeat" || source == "push"))
        {
            _pendingOfflineCall = false; // refresh arrived; now decide
            var baseline = _offlineCallBaseVersion;
            // The call is replayed only if the pet is still elsewhere, the version is unchanged
            // and follow is still enabled.
            if (_engine.View() is not LocalPetView.Here
                && _engine.State.Version == baseline && _engine.State.FollowYouEnabled)
            {
                // Not awaited: OnServer is already running under the gate, and the reconcile
                // queues behind it.
                _ = ReconcileOfflineCallAsync(baseline);
                StateChanged?.Invoke();
                return;
            }
            // The server moved (disable, claim, return) while we were
            // disconnected — do NOT post a stale follow. Withhold quietly.
            if (_offlineLocalOverride) lostOfflineOverride = true;
            _offlineLocalOverride = false;
        }
        else if (_offlineLocalOverride && (source == "call" || source == "leave" || source == "setFollow"))
        {
            // A user outcome also withholds quietly.
            lostOfflineOverride = true;
            _offlineLocalOverride = false;
        }
        bool handedAway = false;
        foreach (var n in notices)
            ProbeLog.Write($"notice[{source}] {n}");
        foreach (var n in notices)
        {
            switch (n)
            {
                case PresenceNotice.LeftHere:
                case PresenceNotice.LostClaimWhileHere:
                {
                    handedAway = true;
                    _stage.PetLeaving(async () =>
                    {
                        try
                        {
                            await DepartAsync();
                            if (_engine.View() is LocalPetView.Here) _stage.PetEnsureHere();
                        }
                        catch (Exception ex) { ProbeLog.Write("depart callback error " + ex.Message); }
                    });
                    break;
                }
                case PresenceNotice.DepartureForced:
                {
                    _stage.PetGone();
                    break;
                }
                case PresenceNotice.LostCallRace:
                {
                    // Server contradicted the fresh local race — the local pet
                    // must NOT remain committed beside a remote Here.
                    _stage.PetGone();
                    break;
                }
                case PresenceNotice.IncomingHere:
                {
                    _stage.PetIncoming();
                    // Not awaited, since this runs inside the gate; the arrive queues and
                    // re-checks the view when it runs.
                    TryArrive();
                    break;
                }
            }
        }
        // Bring the stage in line with the effective view.
        var eff = EffectiveView;
        // A follow toggle, a visit or a withdrawn override forces the stage to drop the pet even
        // mid-move; a hand-away already animates.
        bool refresh = !handedAway && (beforeFollow != _engine.State.FollowYouEnabled
                                       || eff is LocalPetView.Visiting || lostOfflineOverride);
        switch (eff)
        {
            case LocalPetView.Here:
            {
                if (!_stage.Shown) _stage.PetEnsureHere();
                break;
            }
            case LocalPetView.Incoming:
            {
                if (!_stage.Shown) { _stage.PetIncoming(); TryArrive(); }
                break;
            }
            case LocalPetView.Window:
            case LocalPetView.InTransitElsewhere:
            case LocalPetView.Visiting:
            case LocalPetView.AwaitingDeparture:
            {
                // Without a forced refresh, a pet that is moving is left to finish its walk.
                if (_stage.Shown && (refresh || !_stage.Moving)) _stage.PetGone();
                break;
            }
        }
        // Push and fetch act as a prompt to pull shared inbox events; this queues after the
        // current gated call.
        if (source is "push" or "fetch") _ = FetchEventsAsync(); // shared inbox ping / baseline catch-up
        StateChanged?.Invoke();
    }

    /// <summary>If-Version reconcile: call the pet here only if it is still where
    /// this device left it. A failed reconcile re-arms the pending flag for the
    /// next refresh.</summary>
    private async Task ReconcileOfflineCallAsync(long baseVersion)
    {
        var accepted = await RunBool("offline-reconcile", async () =>
        {
            var r = await _relay.Intent("call", _engine.LocalDeviceId, "call", baseVersion);
            ProbeLog.Write($"offline reconcile applied={r.Applied} reason={r.Reason}");
            _offlineLocalOverride = false;
            OnServer(r.State, "call");
        });
        if (!accepted)
        {
            // Re-armed so the next refresh retries, unless the failure was a 401 that stopped
            // presence.
            if (!_stopped) _pendingOfflineCall = true;
        }
    }
}
