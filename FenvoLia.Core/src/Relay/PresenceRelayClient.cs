using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Presence;
using FenvoLia.Core.Reminders;

namespace FenvoLia.Core.Relay;

/// <summary>
/// Client for the Presence relay routes under <c>/v1/me/*</c>.
///
/// Every request carries the Request Signature over the exact body bytes it is about to send (the
/// signature covers the method, path, a fresh timestamp and the body). Throws
/// <see cref="RelayException"/> carrying the bare error code.
/// </summary>
public sealed class PresenceRelayClient : IDisposable {
    public static readonly Uri DevelopmentUrl = new("https://dev-api.relay.example");

    private readonly HttpClient _http;
    private readonly Func<long> _nowMs;

    public Uri BaseUrl { get; }
    public IRequestSigner Signer => _signer;
    private readonly IRequestSigner _signer;

    public PresenceRelayClient(Uri baseUrl, IRequestSigner signer, HttpMessageHandler? handler = null, Func<long>? nowMs = null) {
        // Each instance owns its HttpClient and disposes it in Dispose; a handler passed in is
        // disposed with it. Requests time out after 15 seconds.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
        BaseUrl = baseUrl;
        _signer = signer;
        // The clock can be injected so tests can pin the signed timestamp; the default is Unix
        // milliseconds in UTC.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Register or refresh this computer (<c>PUT /v1/me/devices/:deviceId</c>).</summary>
    public Task<DeviceUpsertResponse> UpsertDevice(string deviceId, string name, long lastActiveAt, int activeScore)
        => Call<DeviceUpsertResponse>(HttpMethod.Put, $"/v1/me/devices/{deviceId}",
            new { kind = "windows", name, lastActiveAt, activeScore });

    public Task<PetSyncSnapshot> FetchPet() => Call<PetSyncSnapshot>(HttpMethod.Get, "/v1/me/pet");

    /// <summary>
    /// Only the fields given are sent, so a null quietUntil or null reminders leaves that part out
    /// of the body instead of sending null.
    /// </summary>
    public Task<SyncedRemindersResponse> PutReminders(long? quietUntil, SyncedReminderPreferences? reminders = null) {
        var body = new Dictionary<string, object?>();
        // The pattern match unwraps the nullable, so the stored value is a plain long.
        if (quietUntil is { } q) body["quietUntil"] = q;
        if (reminders is not null) body["reminders"] = reminders;
        return Call<SyncedRemindersResponse>(HttpMethod.Put, "/v1/me/reminders", body);
    }

    /// <summary>Adopt an exact state (<c>PUT /v1/me/pet</c>).</summary>
    public Task<PetPushResponse> PushPet(PetState state, string deviceId, bool notifyTarget = true)
        => Call<PetPushResponse>(HttpMethod.Put, "/v1/me/pet", new { state, deviceId, notifyTarget });

    /// <summary>Send an intent (<c>POST /v1/me/pet/intents</c>).</summary>
    public Task<IntentResponse> Intent(string intent, string deviceId, string? reason = null, long? ifVersion = null)
        => Call<IntentResponse>(HttpMethod.Post, "/v1/me/pet/intents", new { intent, deviceId, reason, ifVersion });

    /// <summary>Turn follow-you on or off (<c>setFollow</c>).</summary>
    public Task<IntentResponse> SetFollow(string deviceId, bool enabled)
        => Call<IntentResponse>(HttpMethod.Post, "/v1/me/pet/intents", new { intent = "setFollow", deviceId, enabled });

    /// <summary>Move the pet to another owned skin (<c>POST /v1/me/pet/intents</c>, <c>setSkin</c>).</summary>
    public Task<IntentResponse> SetSkin(string deviceId, string skinId)
        => Call<IntentResponse>(HttpMethod.Post, "/v1/me/pet/intents", new { intent = "setSkin", deviceId, skinId });

    /// <summary>
    /// The cursor goes straight into the query string; it is a number, so it needs no escaping.
    /// </summary>
    public Task<PetEventsPage> FetchEvents(long after) => Call<PetEventsPage>(HttpMethod.Get, $"/v1/me/pet/events?after={after}");

    /// <summary>
    /// Append one event (<c>POST /v1/me/pet/events</c>).
    /// The response is the raw body, so nothing the reply carries is discarded.
    /// </summary>
    public Task<JsonElement> AppendEvent(string id, string type, string deviceId, long at, object? payload = null)
        => Call<JsonElement>(HttpMethod.Post, "/v1/me/pet/events",
            new { events = new[] { (object)(payload is null ? new { id, type, deviceId, at } : new { id, type, deviceId, at, payload }) } });

    /// <summary>
    /// Report a device-test verdict (<c>POST /v1/dev/verdicts</c>): did a requested check pass or fail.
    /// A note is sent trimmed, or left out when blank.
    /// </summary>
    public Task<JsonElement> PostVerdict(string actionId, string platform, string build, bool ok, string? note)
        => Call<JsonElement>(HttpMethod.Post, "/v1/dev/verdicts",
            new { actionId, platform, build, status = ok ? "ok" : "bad", note = string.IsNullOrWhiteSpace(note) ? null : note!.Trim() });

    /// <summary>Carry a confirmed device link to the manifest (<c>POST /v1/me/devices/authorize</c>).</summary>
    public Task<JsonElement> AuthorizeDevice(DevicePairing.Link link)
        => Call<JsonElement>(HttpMethod.Post, "/v1/me/devices/authorize",
            new { code = link.Code, signKey = link.SignKey, deviceId = link.DeviceId, kind = link.Kind, name = link.Name });

    /// <summary>
    /// Claim a pending link (<c>POST /v1/devices/links/:code</c>), returning the owner and device id.
    /// <c>null</c> when the code is not found.
    /// </summary>
    public static async Task<(string Owner, string DeviceId)?> ClaimLink(Uri baseUrl, string code, HttpMessageHandler? handler = null, CancellationToken ct = default) {
        // Static and unsigned: a claim runs before this device has a signer, so it uses its own
        // short-lived client with the same 15-second timeout.
        using var http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
        using var resp = await http.PostAsync("/v1/devices/links/" + code, null, ct);
        // A 404 is a normal outcome here and returns null; every other failure status throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new RelayException(resp.StatusCode, ErrorCode(text));
        using var doc = JsonDocument.Parse(text);
        var owner = doc.RootElement.TryGetProperty("owner", out var o) ? o.GetString() : null;
        var deviceId = doc.RootElement.TryGetProperty("deviceId", out var d) ? d.GetString() : null;
        // A success reply missing either field is treated as an error, so callers always get two
        // non-empty strings.
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(deviceId)) throw new RelayException(resp.StatusCode, "bad_payload");
        return (owner!, deviceId!);
    }

    /// <summary>The request signature for the live (WebSocket) connection, minted now so it is never stale.</summary>
    public string LiveAuthorization() => Signer.Authorization("GET", "/v1/me/live", _nowMs(), default);

    public void Dispose() => _http.Dispose();

    /// <summary>Public send of a raw payload.</summary>
    public Task<T> Send<T>(HttpMethod method, string path, object? body) => Call<T>(method, path, body);

    private async Task<T> Call<T>(HttpMethod method, string path, object? body = null) {
        // With no body the bytes are empty, and those empty bytes are what gets signed and sent,
        // so signer and server agree on an empty body.
        var json = body is null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body, PetState.Json);
        using var request = new HttpRequestMessage(method, path);
        // A GET or empty body gets no Content and no Content-Type header.
        if (json.Length > 0) {
            request.Content = new ByteArrayContent(json);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // The signature covers exactly these bytes.
        request.Headers.TryAddWithoutValidation("Authorization", Signer.Authorization(method.Method, path, _nowMs(), json));

        using var resp = await _http.SendAsync(request);
        var text = await resp.Content.ReadAsStringAsync();
        // The error code comes from the body's "error" field, or "unknown" when the body is not
        // JSON or lacks it.
        if (!resp.IsSuccessStatusCode) throw new RelayException(resp.StatusCode, ErrorCode(text));
        var result = JsonSerializer.Deserialize<T>(text, PetState.Json);
        // A literal JSON null deserialises to null and is reported as "empty" under the success
        // status.
        return result ?? throw new RelayException(resp.StatusCode, "empty");
    }

    private static string ErrorCode(string text) {
        try {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "unknown" : "unknown";
        } catch {
            return "unknown";
        }
    }
}
