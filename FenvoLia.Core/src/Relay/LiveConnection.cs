using System.Net.WebSockets;
using System.Text.Json;
using FenvoLia.Core.Presence;

namespace FenvoLia.Core.Relay;

/// <summary>
/// The live link to the relay (<c>GET /v1/me/live</c> upgraded to a WebSocket): the relay pushes the
/// pet state and the synced reminders as JSON text frames. Runs a reconnect loop with exponential
/// backoff (1 s doubling to 60 s, reset after a connect). Events are raised on the loop's thread.
/// </summary>
public sealed class LiveConnection : IAsyncDisposable
{
    private static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    private readonly PresenceRelayClient _relay;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private volatile bool _connected;
    private volatile ClientWebSocket? _ws;

    public event Action<string>? Log;
    public event Action? Connected;
    public event Action? ConnectFailed;
    public event Action<PetState>? StateReceived;
    public event Action<long?, SyncedReminderPreferences?>? RemindersReceived;

    public LiveConnection(PresenceRelayClient relay) => _relay = relay;

    public bool IsConnected => _connected;

    /// <summary>The WebSocket address of the live route on the relay's own host.</summary>
    private Uri LiveUri
    {
        get
        {
            var b = new UriBuilder(new Uri(_relay.BaseUrl, "/v1/me/live"));
            b.Scheme = b.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
            return b.Uri;
        }
    }

    /// <summary>Starts the reconnect loop once; later calls do nothing.</summary>
    public void Start()
    {
        if (_loop != null || _cts.IsCancellationRequested) return;
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var backoff = MinBackoff;
        while (!ct.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            ws.Options.CollectHttpResponseDetails = true;
            try
            {
                // Minted per attempt, so the signed timestamp is never stale.
                ws.Options.SetRequestHeader("Authorization", _relay.LiveAuthorization());
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(LiveUri, connectCts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) return;
                Log?.Invoke($"live connect failed status={(int)ws.HttpStatusCode} {ex.Message}; retry in {backoff.TotalSeconds:0}s");
                ConnectFailed?.Invoke();
                if (!await DelayAsync(backoff, ct).ConfigureAwait(false)) return;
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
                continue;
            }

            backoff = MinBackoff;
            _connected = true;
            _ws = ws;
            Log?.Invoke("live connected");
            Connected?.Invoke();
            try { await ReceiveLoopAsync(ws, ct).ConfigureAwait(false); }
            catch (Exception ex) { if (!ct.IsCancellationRequested) Log?.Invoke("live dropped " + ex.Message); }
            finally { _connected = false; }
            if (ct.IsCancellationRequested) { await CloseQuietlyAsync(ws).ConfigureAwait(false); return; }
            if (!await DelayAsync(MinBackoff, ct).ConfigureAwait(false)) return;
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                Log?.Invoke($"live closed by relay {r.CloseStatus} {r.CloseStatusDescription}");
                await CloseQuietlyAsync(ws).ConfigureAwait(false);
                return;
            }
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text) Dispatch(message.ToArray());
            message.SetLength(0);
        }
    }

    /// <summary>
    /// A frame carrying <c>state</c> is a presence push; one carrying <c>quietUntil</c> or
    /// <c>reminders</c> is a reminders push (a frame may carry both). Anything else is logged and skipped.
    /// </summary>
    private void Dispatch(byte[] frame)
    {
        try
        {
            using var doc = JsonDocument.Parse(frame);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            bool used = false;
            if (root.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.Object
                && s.Deserialize<PetState>(PetState.Json) is { } state)
            {
                used = true;
                StateReceived?.Invoke(state);
            }
            bool hasQuiet = root.TryGetProperty("quietUntil", out var q) && q.ValueKind == JsonValueKind.Number;
            bool hasReminders = root.TryGetProperty("reminders", out var rm) && rm.ValueKind == JsonValueKind.Object;
            if (hasQuiet || hasReminders)
            {
                used = true;
                RemindersReceived?.Invoke(hasQuiet ? q.GetInt64() : null,
                    hasReminders ? rm.Deserialize<SyncedReminderPreferences>(PetState.Json) : null);
            }
            if (!used)
                Log?.Invoke("live frame skipped " + (root.TryGetProperty("type", out var t) ? t.ToString() : "?"));
        }
        catch (Exception ex) { Log?.Invoke("live frame error " + ex.Message); }
    }

    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try { await Task.Delay(delay, ct).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { return false; }
    }

    private static async Task CloseQuietlyAsync(ClientWebSocket ws)
    {
        if (ws.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>Stops the loop, closes the socket and waits for the loop to end.</summary>
    public async ValueTask DisposeAsync()
    {
        // Close first: a cancel during the receive aborts the socket.
        if (_ws is { } ws) await CloseQuietlyAsync(ws).ConfigureAwait(false);
        if (!_cts.IsCancellationRequested) _cts.Cancel();
        if (_loop != null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (Exception ex) { Log?.Invoke("live stop " + ex.Message); }
        }
        _cts.Dispose();
    }
}
