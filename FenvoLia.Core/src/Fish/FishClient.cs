/*
 * Calls a signed JSON HTTP API to report fish facts, read the summary and spend fish. Every
 * request serializes its body once. It then passes the method, path, current clock time and those
 * exact bytes to the signer, and sends the result as the Authorization header. Report and summary
 * go through CallAsync, which throws RelayException on a failed response. SpendAsync instead turns
 * transport failures and error bodies into a FishSpendResult. The client owns its HttpClient and
 * releases it in Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Relay;

namespace FenvoLia.Core.Fish;

/// <summary>小鱼干 API 客户端：写者上报、读者只读。</summary>
public sealed class FishClient : IDisposable
{
    /// <summary>
    /// Owned by this client: created in the constructor around the given handler and released in
    /// Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IRequestSigner _signer;
    /// <summary>
    /// Unix-millisecond clock fed to every signature; a caller can replace it through the
    /// constructor to get fixed timestamps.
    /// </summary>
    private readonly Func<long> _nowMs;

    /// <summary>
    /// Case-insensitive matching applies when reading responses; written bodies keep member names
    /// as declared, so the report body goes out with the keys v and facts.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public Uri BaseUrl { get; }

    public FishClient(
        Uri baseUrl,
        IRequestSigner signer,
        HttpMessageHandler? handler = null,
        Func<long>? nowMs = null)
    {
        // Relative paths such as /v1/fish resolve against BaseAddress. The 15 second Timeout shows
        // up in SendAsync as a TaskCanceledException while the caller's token is still live, which
        // SpendAsync reports as a timeout.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
        BaseUrl = baseUrl;
        _signer = signer;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>POST /v1/fish/report — 小鱼干上报。</summary>
    public Task<FishReportResponse> ReportAsync(IReadOnlyList<FishFact> facts, CancellationToken ct = default) =>
        CallAsync<FishReportResponse>(HttpMethod.Post, "/v1/fish/report", new { v = 1, facts }, ct);

    /// <summary>GET /v1/fish — 摘要与余额（只读）。</summary>
    public Task<FishSummaryResponse> GetSummaryAsync(bool settle = false, CancellationToken ct = default) =>
        CallAsync<FishSummaryResponse>(HttpMethod.Get, settle ? "/v1/fish?settle=1" : "/v1/fish", null, ct);

    /// <summary>POST /v1/fish/spend — 花费小鱼干兑换公共装饰（写者）。</summary>
    public async Task<FishSpendResult> SpendAsync(string item, int expect, string requestId, CancellationToken ct = default)
    {
        const string path = "/v1/fish/spend";
        // Serialized once so the bytes given to the signer are byte-for-byte the bytes sent.
        var body = JsonSerializer.SerializeToUtf8Bytes(new FishSpendRequest(item, expect, requestId), Json);
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The signer gets the relative path, not the absolute URL built from BaseAddress.
        var auth = _signer.Authorization("POST", path, _nowMs(), body);
        req.Headers.TryAddWithoutValidation("Authorization", auth);

        HttpResponseMessage resp;
        try
        {
            // Only sending is guarded: a network failure becomes Offline with Detail transport and
            // the client timeout becomes Offline with Detail timeout, while cancellation through
            // ct still propagates as an exception.
            resp = await _http.SendAsync(req, ct);
        }
        catch (HttpRequestException)
        {
            return new FishSpendResult(FishSpendOutcomeKind.Offline, null, Detail: "transport");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new FishSpendResult(FishSpendOutcomeKind.Offline, null, Detail: "timeout");
        }

        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                // A reply body of JSON null deserializes to null and is reported as Failed with
                // Detail empty rather than Succeeded.
                var data = JsonSerializer.Deserialize<FishSpendResponse>(text, Json);
                return data is null
                    ? new FishSpendResult(FishSpendOutcomeKind.Failed, null, Detail: "empty")
                    : new FishSpendResult(FishSpendOutcomeKind.Succeeded, data);
            }
            // Non-success statuses are mapped from the response text here instead of being thrown.
            return ParseSpendError(resp.StatusCode, text);
        }
    }

    /// <summary>解析 spend 错误响应。</summary>
    public static FishSpendResult ParseSpendError(HttpStatusCode status, string text)
    {
        // Defaults kept when the body is not JSON or lacks these fields; price stays null unless
        // the value fits in an Int32.
        var code = "unknown";
        int? price = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                code = errEl.GetString() ?? "unknown";
            if (doc.RootElement.TryGetProperty("price", out var priceEl) && priceEl.TryGetInt32(out var p))
                price = p;
        }
        catch { /* 非 JSON 错误体 */ }

        // Named codes win over the status fallbacks, and the arms are tried in order. For example,
        // a 402 with error "low" matches no name and becomes Insufficient with Detail "low". A
        // non-JSON 503 body gives code unknown, which skips the disabled arm and ends as Failed.
        // "disabled" under any status other than 503 also ends as Failed.
        return code switch
        {
            "already_owned" => new FishSpendResult(FishSpendOutcomeKind.AlreadyOwned, null, Detail: code),
            "price_changed" => new FishSpendResult(FishSpendOutcomeKind.PriceChanged, null, price, code),
            "insufficient" or "fish_insufficient" =>
                new FishSpendResult(FishSpendOutcomeKind.Insufficient, null, Detail: code),
            "item_unavailable" or "unavailable" or "unknown_item" or "not_found" =>
                new FishSpendResult(FishSpendOutcomeKind.Unavailable, null, Detail: code),
            "paused" or "fish_paused" =>
                new FishSpendResult(FishSpendOutcomeKind.Paused, null, Detail: code),
            "disabled" when status == HttpStatusCode.ServiceUnavailable =>
                new FishSpendResult(FishSpendOutcomeKind.Unavailable, null, Detail: code),
            _ when status == HttpStatusCode.PaymentRequired =>
                new FishSpendResult(FishSpendOutcomeKind.Insufficient, null, Detail: code),
            _ => new FishSpendResult(FishSpendOutcomeKind.Failed, null, Detail: $"{code}"),
        };
    }

    private async Task<T> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // A null body yields an empty payload: no Content is attached, yet the signer still
        // receives the empty array, as for the summary GET.
        var payload = body is null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        using var req = new HttpRequestMessage(method, path);
        if (payload.Length > 0)
        {
            req.Content = new ByteArrayContent(payload);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // The signed path includes any query string, for example /v1/fish?settle=1.
        var auth = _signer.Authorization(method.Method, path, _nowMs(), payload);
        req.Headers.TryAddWithoutValidation("Authorization", auth);

        // Unlike SpendAsync, transport errors and timeouts propagate from here to the caller.
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new RelayException(resp.StatusCode, ErrorCode(text));

        var data = JsonSerializer.Deserialize<T>(text, Json);
        // A literal JSON null reply is raised with code empty together with the success status.
        return data ?? throw new RelayException(resp.StatusCode, "empty");
    }

    private static string ErrorCode(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A non-JSON body, or an error value that is not a string (GetString throws on it),
            // lands in the catch and yields unknown.
            return doc.RootElement.TryGetProperty("error", out var err) ? err.GetString() ?? "unknown" : "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was built with, including one passed
    /// to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
