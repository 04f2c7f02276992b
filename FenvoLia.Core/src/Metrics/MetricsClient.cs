/*
 * Records app analytics events for one anonymous installation and posts them in batches over HTTP,
 * keeping consent and one-time funnel flags in a JSON state file and pending events in a JSON
 * queue file in the data directory. Each Track call reads the queue, drops entries older than
 * seven days, appends the event, trims to the newest 200 and rewrites the file, all under one
 * lock. FlushAsync sends up to 32 queued events outside that lock, then removes only the sent IDs
 * from a fresh read of the queue. Turning collection off, or resetting the identity, deletes the
 * queue and rotates the anonymous ID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FenvoLia.Core.Metrics;

/// <summary>One analytics event awaiting delivery.</summary>
public sealed record MetricsEvent(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("ts")] long Ts,
    [property: JsonPropertyName("props")] Dictionary<string, object?> Props);

/// <summary>Persisted consent + one-shot funnel flags. Value-only; no event bodies.</summary>
public sealed class MetricsState
{
    /// <summary>
    /// Defaults to on, so collection runs until SetEnabled(false) is called.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Each new instance gets a fresh ID; on load, a value present in the file replaces it.
    /// </summary>
    public string AnonId { get; set; } = "anon-" + Guid.NewGuid().ToString("N");
    public bool FirstOpenSent { get; set; }
    /// <summary>
    /// Unix milliseconds of the first tracked activity; 0 means not yet recorded, and each Track*
    /// method fills it lazily.
    /// </summary>
    public long FirstOpenAtMs { get; set; }
    public bool AhaSent { get; set; }
    public string? LastActiveDay { get; set; }
}

/// <summary>Client-side metrics: consent state + durable queue + opt-out.</summary>
public sealed class MetricsClient
{
    /// <summary>
    /// Seven days in milliseconds (604,800,000); older events are dropped by Prune before they can
    /// be sent.
    /// </summary>
    public const long MaxAgeMs = 7L * 24 * 60 * 60 * 1000;
    public const int MaxStoredEvents = 200;
    public const int MaxBatchSize = 32;

    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _statePath;
    private readonly string _queuePath;
    private readonly Uri _baseUrl;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<int>> _transport;
    private readonly Func<long> _nowMs;
    private readonly string? _appVersion;
    /// <summary>
    /// Guards _state and every read or write of both files; file helpers named *Locked expect it to
    /// be held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one FlushAsync run at a time; a second caller gets 0 at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private MetricsState _state;

    public MetricsClient(
        string dataDir,
        Uri baseUrl,
        HttpClient? http = null,
        Func<HttpRequestMessage, CancellationToken, Task<int>>? transport = null,
        Func<long>? nowMs = null,
        string? appVersion = null)
    {
        _appVersion = string.IsNullOrWhiteSpace(appVersion) ? null : appVersion.Trim();
        _statePath = Path.Combine(dataDir, "metrics-state.json");
        _queuePath = Path.Combine(dataDir, "metrics-queue.json");
        _baseUrl = baseUrl;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var client = http ?? SharedHttp;
        // Lets a caller replace the HTTP send with any function returning a status code; the
        // default sends through the given or shared client and returns only the code.
        _transport = transport ?? (async (req, ct) =>
        {
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            return (int)resp.StatusCode;
        });
        // Loading can write the state file, so the data directory is created and touched during
        // construction.
        _state = LoadState();
    }

    public bool IsEnabled { get { lock (_gate) return _state.Enabled; } }
    public string AnonymousId { get { lock (_gate) return _state.AnonId; } }

    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            _state.Enabled = enabled;
            if (!enabled)
            {
                // Opting out also rotates the ID and discards queued events, so nothing gathered
                // under the old ID is sent after re-enabling; the funnel flags are kept.
                _state.AnonId = "anon-" + Guid.NewGuid().ToString("N");
                if (File.Exists(_queuePath)) File.Delete(_queuePath);
            }
            SaveStateLocked();
        }
    }

    public void ResetAnonymousIdentity()
    {
        lock (_gate)
        {
            _state.AnonId = "anon-" + Guid.NewGuid().ToString("N");
            _state.FirstOpenSent = false;
            _state.FirstOpenAtMs = 0;
            _state.AhaSent = false;
            _state.LastActiveDay = null;
            if (File.Exists(_queuePath)) File.Delete(_queuePath);
            SaveStateLocked();
        }
    }

    public string DayBucket()
    {
        long now = _nowMs();
        long first;
        lock (_gate)
        {
            // Starts the day count from the first call when nothing was tracked yet, so the first
            // answer is "d0".
            if (_state.FirstOpenAtMs <= 0) { _state.FirstOpenAtMs = now; SaveStateLocked(); }
            first = _state.FirstOpenAtMs;
        }
        // Whole elapsed days by integer division, clamped at 0 if the clock moved backwards; 2.5
        // days gives 2 and the bucket "d1_3", 31 days gives "d31_plus".
        long days = Math.Max(0, (now - first) / 86_400_000);
        return days switch
        {
            0 => "d0",
            <= 3 => "d1_3",
            <= 7 => "d4_7",
            <= 30 => "d8_30",
            _ => "d31_plus"
        };
    }

    public bool Track(string eventName, Dictionary<string, object?>? props = null)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return false;
        long now = _nowMs();
        lock (_gate)
        {
            if (!_state.Enabled) return false;
            if (_state.FirstOpenAtMs <= 0) { _state.FirstOpenAtMs = now; SaveStateLocked(); }
            var merged = props == null
                ? new Dictionary<string, object?>(StringComparer.Ordinal)
                : new Dictionary<string, object?>(props, StringComparer.Ordinal);
            // TryAdd keeps a caller-supplied platform or app_version rather than overwriting it.
            merged.TryAdd("platform", "windows");
            if (_appVersion != null) merged.TryAdd("app_version", _appVersion);
            var events = Prune(ReadQueueLocked(), now);
            events.Add(new MetricsEvent(Guid.NewGuid().ToString("N"), eventName, now, merged));
            // Keeps the newest events: with 201 stored, the oldest one is skipped.
            if (events.Count > MaxStoredEvents) events = events.Skip(events.Count - MaxStoredEvents).ToList();
            WriteQueueLocked(events);
            return true;
        }
    }

    public bool TrackFirstOpenIfNeeded(string locale)
    {
        lock (_gate)
        {
            if (!_state.Enabled || _state.FirstOpenSent) return false;
            // The flag is persisted before the event is queued, so a second call returns false
            // even while the first is still inside Track.
            _state.FirstOpenSent = true;
            if (_state.FirstOpenAtMs <= 0) _state.FirstOpenAtMs = _nowMs();
            SaveStateLocked();
        }
        return Track("app_first_open", new()
        {
            ["platform"] = "windows",
            ["locale"] = locale,
            ["source"] = "none"
        });
    }

    public bool TrackDailyActiveIfNeeded(DateTime localNow)
    {
        // Invariant yyyy-MM-dd of the caller's local time, so at most one app_active event is
        // queued per local calendar day.
        string day = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_gate)
        {
            if (!_state.Enabled || _state.LastActiveDay == day) return false;
            _state.LastActiveDay = day;
            SaveStateLocked();
        }
        return Track("app_active", new() { ["day_bucket"] = DayBucket() });
    }

    public bool TrackOnboardingStep(string step, string action, bool replay) =>
        Track("onboarding_step", new()
        {
            ["step"] = step,
            ["action"] = action,
            ["replay"] = replay
        });

    public bool TrackAdoptCompleted(TimeSpan duration, bool skipped) =>
        Track("adopt_completed", new()
        {
            ["duration_bucket"] = OnboardingDurationBucket(duration),
            ["skipped"] = skipped
        });

    public static string OnboardingDurationBucket(TimeSpan duration)
    {
        // Negative durations count as 0; 179.9 seconds lands in "s60_180" and exactly 180 in
        // "s180_600".
        double seconds = Math.Max(0, duration.TotalSeconds);
        return seconds switch
        {
            < 60 => "s0_60",
            < 180 => "s60_180",
            < 600 => "s180_600",
            _ => "s600_plus"
        };
    }

    public bool TrackAhaReachedIfNeeded(string ahaType)
    {
        long now = _nowMs();
        long first;
        lock (_gate)
        {
            if (!_state.Enabled || _state.AhaSent) return false;
            _state.AhaSent = true;
            if (_state.FirstOpenAtMs <= 0) _state.FirstOpenAtMs = now;
            first = _state.FirstOpenAtMs;
            SaveStateLocked();
        }
        // Inclusive: an aha exactly 86,400,000 ms after first open still counts as within 24
        // hours.
        bool within24h = now - first <= 86_400_000;
        return Track("aha_reached", new()
        {
            ["platform"] = "windows",
            ["aha_type"] = ahaType,
            ["within_24h"] = within24h
        });
    }

    public IReadOnlyList<MetricsEvent> PendingEvents()
    {
        long now = _nowMs();
        lock (_gate)
        {
            var list = ReadQueueLocked();
            var pruned = Prune(list, now);
            // Rewrites the file only when pruning actually removed events.
            if (pruned.Count != list.Count) WriteQueueLocked(pruned);
            return pruned;
        }
    }

    public async Task<int> FlushAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a try-acquire rather than a wait.
        if (!await _flushLock.WaitAsync(0, ct).ConfigureAwait(false)) return 0;
        try
        {
            string anonId;
            long now = _nowMs();
            List<MetricsEvent> batch;
            lock (_gate)
            {
                if (!_state.Enabled)
                {
                    if (File.Exists(_queuePath)) File.Delete(_queuePath);
                    return 0;
                }
                anonId = _state.AnonId;
                var list = Prune(ReadQueueLocked(), now);
                // Sends the oldest 32 in queue order; later events wait for another flush.
                batch = list.Take(MaxBatchSize).ToList();
            }
            if (batch.Count == 0) return 0;
            // Event IDs stay local and are not part of the posted body.
            var body = new { anonId, events = batch.Select(e => new { @event = e.Event, ts = e.Ts, props = e.Props }).ToArray() };
            // The leading slash makes this path replace any path already on the base URL.
            var url = new Uri(_baseUrl, "/v1/m");
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json")
            };
            try
            {
                var status = await _transport(req, ct).ConfigureAwait(false);
                // A 400 is treated like a success for removal, so a rejected batch is dropped
                // rather than retried forever, but the method still reports 0 sent.
                if ((status >= 200 && status <= 299) || status == 400)
                {
                    var ackIds = new HashSet<string>(batch.Select(e => e.Id), StringComparer.Ordinal);
                    lock (_gate)
                    {
                        // Re-reads the queue because Track may have appended events while the
                        // request was in flight; only the sent IDs are removed.
                        var list = Prune(ReadQueueLocked(), _nowMs());
                        var remaining = list.Where(e => !ackIds.Contains(e.Id)).ToList();
                        WriteQueueLocked(remaining);
                    }
                    return status >= 200 && status <= 299 ? batch.Count : 0;
                }
                return 0;
            }
            catch (Exception)
            {
                // Network failures leave the queue untouched, so the same batch is retried on the
                // next flush.
                return 0;
            }
        }
        finally
        {
            _flushLock.Release();
        }
    }

    private static List<MetricsEvent> Prune(List<MetricsEvent> list, long nowMs) =>
        list.Where(e => nowMs - e.Ts <= MaxAgeMs).ToList();

    private MetricsState LoadState()
    {
        if (!File.Exists(_statePath))
        {
            var fresh = new MetricsState();
            WriteAtomic(_statePath, JsonSerializer.Serialize(fresh, JsonOpts));
            return fresh;
        }
        try
        {
            var loaded = JsonSerializer.Deserialize<MetricsState>(File.ReadAllText(_statePath), JsonOpts) ?? new MetricsState();
            // A blank or shorter-than-8-character ID is replaced and saved; a file holding JSON
            // null yields a fresh state that is not written back.
            if (string.IsNullOrWhiteSpace(loaded.AnonId) || loaded.AnonId.Length < 8)
            {
                loaded.AnonId = "anon-" + Guid.NewGuid().ToString("N");
                WriteAtomic(_statePath, JsonSerializer.Serialize(loaded, JsonOpts));
            }
            return loaded;
        }
        catch (Exception)
        {
            // Unreadable or corrupt state is replaced by defaults, which re-enables collection and
            // issues a new ID.
            var fresh = new MetricsState();
            WriteAtomic(_statePath, JsonSerializer.Serialize(fresh, JsonOpts));
            return fresh;
        }
    }

    private void SaveStateLocked() => WriteAtomic(_statePath, JsonSerializer.Serialize(_state, JsonOpts));

    private List<MetricsEvent> ReadQueueLocked()
    {
        if (!File.Exists(_queuePath)) return new List<MetricsEvent>();
        try
        {
            return JsonSerializer.Deserialize<List<MetricsEvent>>(File.ReadAllText(_queuePath), JsonOpts) ?? new List<MetricsEvent>();
        }
        catch (JsonException)
        {
            return new List<MetricsEvent>();
        }
    }

    private void WriteQueueLocked(List<MetricsEvent> list)
    {
        // An empty queue is stored as no file, which ReadQueueLocked reads back as empty.
        if (list.Count == 0)
        {
            if (File.Exists(_queuePath)) File.Delete(_queuePath);
            return;
        }
        WriteAtomic(_queuePath, JsonSerializer.Serialize(list, JsonOpts));
    }

    private static void WriteAtomic(string path, string content)
    {
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writes to a sibling .tmp and renames over the target, so a crash mid-write leaves the
        // previous file intact rather than a truncated one.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, content, Encoding.UTF8);
        File.Move(tmp, path, overwrite: true);
    }
}
