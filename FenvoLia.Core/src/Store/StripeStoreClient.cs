/*
 * Talks to the store's HTTP endpoints for checkout, entitlements, catalog prices, the billing
 * portal, purchase restore, identity registration and standalone-identity merge, and keeps the
 * last entitlement result in a file-backed cache. Every public client method goes through
 * CallAsync. CallAsync serializes the body once and signs those same bytes unless told not to. It
 * then sends the request and turns transport, read, status and JSON failures into a
 * StripeStoreException carrying a kind, the HTTP status when there is one, a short code and a
 * localized message. The cache holds one immutable Snapshot behind a lock, loads it from disk at
 * construction and rewrites the file on each Update.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenvoLia.Core.Identity;
using FenvoLia.Core.L10n;

namespace FenvoLia.Core.Store;

/// <summary>
/// HTTPS client for the Stripe store endpoints.
/// </summary>
public sealed class StripeStoreClient : IDisposable
{
    /// <summary>
    /// Case-insensitive matching only affects reading responses; request bodies keep the
    /// anonymous-type member names exactly as written, camelCase or snake_case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;
    private readonly IRequestSigner _signer;
    /// <summary>
    /// Unix-millisecond clock used for request signatures and merge timestamps; a caller may inject
    /// one, otherwise system UTC time is used.
    /// </summary>
    private readonly Func<long> _nowMs;

    public Uri BaseUrl { get; }

    public StripeStoreClient(
        Uri baseUrl,
        IRequestSigner signer,
        HttpMessageHandler? handler = null,
        Func<long>? nowMs = null)
    {
        // Each path begins with a slash, so it resolves against the host of baseUrl and drops any
        // path segment baseUrl has. When the 15-second timeout is hit, HttpClient throws
        // TaskCanceledException, which CallAsync reports as Unavailable.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
        BaseUrl = baseUrl;
        _signer = signer;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public async Task<StripeCheckoutSession> CheckoutAsync(string priceId, CancellationToken ct = default)
    {
        // A blank price id fails before any network call, with InvalidRequest and no status.
        if (string.IsNullOrWhiteSpace(priceId))
        {
            throw new StripeStoreException(StripeStoreErrorKind.InvalidRequest, null, "invalid_price", WinL10n.Get("store.errUnavailableItem"));
        }

        var wire = await CallAsync<CheckoutWireResponse>(
            HttpMethod.Post,
            "/v1/store/stripe/checkout",
            new { priceId },
            ct).ConfigureAwait(false);
        // A 2xx reply still needs a session id and a URL that IsAllowedCheckoutUrl accepts and
        // returns as non-null. Otherwise it is reported as InvalidResponse with status OK,
        // whatever success code the server actually sent.
        if (string.IsNullOrWhiteSpace(wire.SessionId)
            || !StripeStoreCatalog.IsAllowedCheckoutUrl(wire.Url, out var url)
            || url is null)
        {
            throw new StripeStoreException(StripeStoreErrorKind.InvalidResponse, HttpStatusCode.OK, "invalid_checkout_url", WinL10n.Get("store.errNetwork"));
        }

        return new StripeCheckoutSession(wire.SessionId, url);
    }

    public async Task<StripeEntitlementResponse> EntitlementAsync(CancellationToken ct = default)
    {
        var resp = await CallAsync<StripeEntitlementResponse>(
            HttpMethod.Get,
            "/v1/store/stripe/entitlement",
            null,
            ct).ConfigureAwait(false);
        // Returns a new instance built from Pro and SafeItems rather than the deserialized object
        // itself.
        return new StripeEntitlementResponse(resp.Pro, resp.SafeItems);
    }

    public async Task EnsureIdentityRegisteredAsync(MochiIdentity identity, string nickname = "Windows", CancellationToken ct = default)
    {
        // The reply is parsed only as a JsonElement and then dropped, so success just means no
        // exception. An empty 2xx body fails parsing and surfaces as bad_json.
        await CallAsync<JsonElement>(
            HttpMethod.Post,
            "/v1/identities",
            new
            {
                sign_pub = B64Url.Encode(identity.SignPublic),
                box_pub = B64Url.Encode(identity.BoxPublic),
                nickname,
            },
            ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, string>> FetchCatalogPricesAsync(CancellationToken ct = default)
    {
        // Unsigned: the catalog is fetched without an Authorization header. Entries with a blank
        // item id or a missing or blank price id are skipped. For example, items a→p1 and b→"  "
        // give a one-entry map.
        var resp = await CallAsync<StripeCatalogResponse>(HttpMethod.Get, "/v1/store/stripe/catalog", null, ct, signed: false).ConfigureAwait(false);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (resp.Prices is not null)
        {
            foreach (var (itemId, entry) in resp.Prices)
            {
                if (string.IsNullOrWhiteSpace(itemId)) continue;
                if (string.IsNullOrWhiteSpace(entry?.PriceId)) continue;
                map[itemId] = entry.PriceId!;
            }
        }
        return map;
    }

    public async Task<Uri> CreateBillingPortalAsync(CancellationToken ct = default)
    {
        // An empty anonymous object serializes to the two bytes {}, so this POST carries a JSON
        // body and content type, and the signature covers them.
        var wire = await CallAsync<StripePortalSession>(HttpMethod.Post, "/v1/store/stripe/portal", new { }, ct).ConfigureAwait(false);
        if (!StripeStoreCatalog.IsAllowedBillingPortalUrl(wire.Url, out var url) || url is null)
        {
            throw new StripeStoreException(StripeStoreErrorKind.InvalidResponse, HttpStatusCode.OK, "invalid_portal_url", WinL10n.Get("store.errPortal"));
        }
        return url;
    }

    public Task<StripeRestoreRequestResponse> RequestRestoreAsync(string email, CancellationToken ct = default) =>
        CallAsync<StripeRestoreRequestResponse>(
            HttpMethod.Post,
            "/v1/store/stripe/restore/request",
            new { email = email.Trim() },
            ct);

    /// <summary>
    /// Both values are trimmed so surrounding whitespace from user input is not sent.
    /// </summary>
    public Task<StripeRestoreVerifyResponse> VerifyRestoreAsync(string email, string code, CancellationToken ct = default) =>
        CallAsync<StripeRestoreVerifyResponse>(
            HttpMethod.Post,
            "/v1/store/stripe/restore/verify",
            new { email = email.Trim(), code = code.Trim() },
            ct);

    public Task<StripeMergeResponse> MergeStandaloneAsync(MochiIdentity standalone, string targetOwnerId, CancellationToken ct = default)
    {
        // One clock reading goes both into the merge signature and into the ts field, so they
        // match. CallAsync reads the clock again for the Authorization header, which may differ
        // slightly.
        var nowMs = _nowMs();
        var sig = standalone.SignMergeStandalone(targetOwnerId, nowMs);
        return CallAsync<StripeMergeResponse>(
            HttpMethod.Post,
            "/v1/me/merge-standalone",
            new
            {
                standalone_owner_id = standalone.Id,
                standalone_sign_pub = B64Url.Encode(standalone.SignPublic),
                ts = nowMs,
                sig,
            },
            ct);
    }

    private async Task<T> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, bool signed = true)
    {
        // With no body the request gets no content, and the signer receives zero bytes; otherwise
        // it signs exactly the bytes that are sent.
        var bodyBytes = body is null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        using var req = new HttpRequestMessage(method, path);
        if (bodyBytes.Length > 0)
        {
            req.Content = new ByteArrayContent(bodyBytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        if (signed)
        {
            // The signer gets the relative path as passed in, not the resolved absolute URL.
            var auth = _signer.Authorization(method.Method, path, _nowMs(), bodyBytes);
            req.Headers.TryAddWithoutValidation("Authorization", auth);
        }

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new StripeStoreException(StripeStoreErrorKind.Unavailable, null, "network_error", WinL10n.Get("store.errNetwork"), ex);
        }

        // The response is disposed on every exit, including each thrown error below.
        using (resp)
        {
            string text;
            try
            {
                text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any read failure other than caller cancellation is reported as Unavailable, with
                // the status already received.
                throw new StripeStoreException(StripeStoreErrorKind.Unavailable, resp.StatusCode, "read_error", WinL10n.Get("store.errNetwork"), ex);
            }

            if (!resp.IsSuccessStatusCode)
            {
                // Error bodies are used only for their error code string; the message shown to
                // users comes from MapHttpError.
                var code = ErrorCode(text);
                throw MapHttpError(resp.StatusCode, code);
            }

            try
            {
                // A JSON literal null deserializes to null and raises "empty". That exception is
                // not a JsonException, so it passes the catch below unchanged.
                var parsed = JsonSerializer.Deserialize<T>(text, Json)
                             ?? throw new StripeStoreException(StripeStoreErrorKind.InvalidResponse, resp.StatusCode, "empty", WinL10n.Get("store.errNetwork"));
                return parsed;
            }
            catch (JsonException ex)
            {
                throw new StripeStoreException(StripeStoreErrorKind.InvalidResponse, resp.StatusCode, "bad_json", WinL10n.Get("store.errNetwork"), ex);
            }
        }
    }

    public static StripeStoreException MapHttpError(HttpStatusCode status, string code)
    {
        // Checked before the switch because 401 would otherwise map to AuthRequired. For example,
        // 401 with code clock_skew gives ClockSkew, 401 with any other code gives AuthRequired,
        // and 404 or 500 fall through to ServerError.
        if (status == HttpStatusCode.Unauthorized && string.Equals(code, "clock_skew", StringComparison.Ordinal))
        {
            return new StripeStoreException(StripeStoreErrorKind.ClockSkew, status, code, WinL10n.Get("store.errClockSkew"));
        }
        return status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                new StripeStoreException(StripeStoreErrorKind.AuthRequired, status, code, WinL10n.Get("store.errAuthRequired")),
            HttpStatusCode.TooManyRequests =>
                new StripeStoreException(StripeStoreErrorKind.RateLimited, status, code, WinL10n.Get("store.errRateLimited")),
            HttpStatusCode.BadRequest =>
                new StripeStoreException(StripeStoreErrorKind.InvalidRequest, status, code, WinL10n.Get("store.errUnavailableItem")),
            HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout =>
                new StripeStoreException(StripeStoreErrorKind.Unavailable, status, code, WinL10n.Get("store.errNetwork")),
            _ => new StripeStoreException(StripeStoreErrorKind.ServerError, status, code, WinL10n.Get("store.errNetwork")),
        };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Yields "unknown" for non-JSON text, a non-object root, a missing property or a null value. A
    /// non-string error value makes GetString throw, which is also caught.
    /// </summary>
    private static string ErrorCode(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "unknown" : "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private sealed record CheckoutWireResponse(
        [property: JsonPropertyName("sessionId")] string? SessionId,
        [property: JsonPropertyName("url")] string? Url);
}

/// <summary>
/// Persists the latest entitlement result as JSON at one file path, and serves it from memory.
/// </summary>
public sealed class StripeEntitlementCache
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Guards _current and the file writes done by Update and Clear.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _filePath;
    private Snapshot _current;

    public StripeEntitlementCache(string filePath)
    {
        _filePath = filePath;
        // Reads the file synchronously; a missing, unreadable or unparsable file starts the cache
        // as Empty.
        _current = ReadFromDisk();
    }

    public Snapshot Current
    {
        // Snapshots are replaced whole and never mutated, so the returned reference stays
        // consistent after the lock is released.
        get { lock (_gate) return _current; }
    }

    public void Update(StripeEntitlementResponse resp, long nowMs)
    {
        lock (_gate)
        {
            // Items are de-duplicated and sorted ordinally, for example b,a,b becomes a,b. If the
            // write below throws, memory already holds the new snapshot and the exception reaches
            // the caller.
            _current = new Snapshot(
                resp.Pro,
                resp.SafeItems.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList(),
                nowMs);
            WriteToDisk(_current);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Memory is reset even when deletion fails. A file left behind is loaded again by the
            // next cache built on the same path.
            _current = Snapshot.Empty;
            try
            {
                if (File.Exists(_filePath)) File.Delete(_filePath);
            }
            catch
            {
                // best-effort
            }
        }
    }

    public bool HasActivePro(long nowMs)
    {
        Snapshot snap;
        lock (_gate) snap = _current;
        // A missing Pro entitlement counts as not active.
        return snap.Pro?.IsActiveAt(nowMs) == true;
    }

    private Snapshot ReadFromDisk()
    {
        if (!File.Exists(_filePath)) return Snapshot.Empty;
        try
        {
            var text = File.ReadAllText(_filePath);
            // A file holding JSON null also yields Empty.
            return JsonSerializer.Deserialize<Snapshot>(text, Json) ?? Snapshot.Empty;
        }
        catch
        {
            return Snapshot.Empty;
        }
    }

    private void WriteToDisk(Snapshot snap)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writes a sibling .tmp file and then moves it over the target, so the target is replaced
        // by a complete file instead of being written in place.
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(snap, Json));
        File.Move(tmp, _filePath, overwrite: true);
    }

    /// <summary>
    /// The default parameter values let files with missing fields still load. Items may come back
    /// null, which SafeItems turns into an empty list.
    /// </summary>
    public sealed record Snapshot(
        StripeProEntitlement? Pro = null,
        IReadOnlyList<string>? Items = null,
        long SyncedAtMs = 0)
    {
        public static readonly Snapshot Empty = new(null, Array.Empty<string>(), 0);

        [JsonPropertyName("pro")]
        public StripeProEntitlement? Pro { get; init; } = Pro;

        [JsonPropertyName("items")]
        public IReadOnlyList<string>? Items { get; init; } = Items;

        [JsonPropertyName("syncedAtMs")]
        public long SyncedAtMs { get; init; } = SyncedAtMs;

        public IReadOnlyList<string> SafeItems => Items ?? Array.Empty<string>();
    }
}
