/*
 * Keeps a fish wallet and the store entitlements in step with a relay server, and answers from
 * local state while offline. Local facts such as ended idle breaks go into a file-backed outbox
 * and are flushed to the relay in batches. The relay's answers update a local cache that display,
 * ownership and Pro checks read; a second cache holds the Stripe entitlement. Attach installs
 * fresh clients and starts a background flush or refresh, while Detach and Dispose tear them down.
 * Outbox flushes and summary and entitlement fetches run under a single-slot semaphore, and the
 * methods named with Locked assume their caller already holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.Identity;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Relay;
using FenvoLia.Core.Store;

namespace FenvoLia.App;

internal sealed class FishCoordinator : IDisposable
{
    /// <summary>
    /// One hour (3,600,000 ms). RecordIdleBreakStand starts an eager flush only once this much time
    /// has passed since the cache's last report time.
    /// </summary>
    private const long ReportThrottleMs = 60 * 60 * 1000;
    /// <summary>
    /// Thirty days in milliseconds is 2,592,000,000, which exceeds int.MaxValue (2,147,483,647).
    /// The L suffix keeps the whole product in long arithmetic so it does not overflow.
    /// </summary>
    private const long MaxOfflineFishProAgeMs = 30L * 24 * 60 * 60 * 1000;
    /// <summary>
    /// Three file-backed stores under the data directory: facts not yet reported, the last
    /// server-derived wallet snapshot, and the Stripe entitlement. They persist across Attach and
    /// Detach, and only ClearAccountCaches wipes the two caches.
    /// </summary>
    private readonly FishOutbox _outbox;
    private readonly FishLocalCache _cache;
    private readonly StripeEntitlementCache _stripeCache;
    /// <summary>
    /// Replaced on Attach and nulled on Detach. Methods read these into locals before awaiting, so
    /// a concurrent swap does not change the instance an in-flight call uses.
    /// </summary>
    private FishClient? _client;
    private StripeStoreClient? _stripeClient;
    private MochiIdentity? _standaloneIdentity;
    /// <summary>
    /// Reset on every Attach and Detach, so a newly supplied standalone identity is registered
    /// again before its first store call.
    /// </summary>
    private bool _standaloneRegistered;
    private bool _isPaired;
    /// <summary>
    /// Product id to price id map from the relay. It is fetched lazily by checkout and reset on
    /// Attach and Detach so a new relay is asked again.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _remotePriceMap;
    /// <summary>
    /// An int rather than a bool so Dispose can flip it with Interlocked.Exchange and readers can
    /// use Volatile.Read. The value is 0 while live and 1 once disposed.
    /// </summary>
    private int _disposed;

    private enum SummaryFetchStatus
    {
        Succeeded,
        Disabled,
        Failed,
    }

    public event Action? Changed;

    /// <summary>
    /// Hands out spend request ids per item and price, so a retried spend can reuse its id.
    /// </summary>
    private readonly FishSpendRequestTracker _spendTracker = new();
    /// <summary>
    /// Single-slot semaphore that serialises outbox flushes and summary and entitlement fetches.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Only sets up file paths; no network state exists until Attach supplies a relay and signer.
    /// </summary>
    public FishCoordinator(string dataDir)
    {
        _outbox = new FishOutbox(System.IO.Path.Combine(dataDir, "fish-outbox.json"));
        _cache = new FishLocalCache(System.IO.Path.Combine(dataDir, "fish-cache.json"));
        _stripeCache = new StripeEntitlementCache(System.IO.Path.Combine(dataDir, "stripe-entitlement.json"));
    }

    /// <summary>
    /// True only between an Attach with isPaired set and the next Detach, because Detach nulls both
    /// clients.
    /// </summary>
    public bool IsPaired => _isPaired && _client != null && _stripeClient != null;

    public bool HasSigner => _stripeClient != null;

    /// <summary>Outbox flushes need a live identity: either a paired one or a standalone one.</summary>
    private bool CanFlushOutbox => _isPaired || _standaloneIdentity != null;

    /// <summary>
    /// Volatile because FetchSummaryLockedAsync writes it under the gate, while FishCatalog and
    /// checkout read it without the lock.
    /// </summary>
    private volatile IReadOnlyList<FishCatalogItem>? _fishCatalog;

    public IReadOnlyList<FishCatalogItem>? FishCatalog => _fishCatalog;

    public IReadOnlyList<FishEventProgress> Events => PetLineup.VisibleEvents(
        FishEventFormatting.SortForDisplay(_cache.Current.Events));

    public IReadOnlyList<FishEventProgress> FestivalEvents => PetLineup.VisibleEvents(
        FishEventFormatting.FestivalEventsForDisplay(_cache.Current.Events));

    /// <summary>
    /// Pro from the local cache alone — no network. Trusted only while the cached
    /// snapshot was synced recently enough.
    /// </summary>
    private bool HasFreshFishCachePro(long nowMs)
    {
        var snapshot = _cache.Current;
        if (!snapshot.Pro) return false;
        // A SyncedAtMs of 0 or less skips the age check, so an unsynced snapshot with Pro still
        // counts. A snapshot synced 31 days ago exceeds the 30-day limit and no longer grants Pro.
        if (snapshot.SyncedAtMs > 0 && nowMs - snapshot.SyncedAtMs > MaxOfflineFishProAgeMs) return false;
        return true;
    }

    private bool ServerPro
    {
        get
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Either source is enough: a fresh fish-cache Pro flag or an active Stripe Pro
            // entitlement.
            return HasFreshFishCachePro(now) || _stripeCache.HasActivePro(now);
        }
    }

    public bool IsPro => ServerPro;

    public StripeProEntitlement? ActiveStripePro
    {
        get
        {
            var cached = _stripeCache.Current.Pro;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Hides an entitlement that exists but is not active at the current time.
            return cached != null && cached.IsActiveAt(now) ? cached : null;
        }
    }

    public IReadOnlyList<string> OwnedItems
    {
        get
        {
            var state = _cache.Current.Owned;
            var stripe = _stripeCache.Current.SafeItems;
            // Avoids allocating a set when neither source has any ids.
            if ((state == null || state.Count == 0) && stripe.Count == 0) return Array.Empty<string>();
            // An ordinal SortedSet merges, dedupes and orders both sources, and blank ids are
            // dropped. For example, cache ["b","a"] and Stripe ["a"," "] yield ["a","b"].
            var ids = new SortedSet<string>(StringComparer.Ordinal);
            if (state != null)
            {
                foreach (var id in state) if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
            }
            foreach (var id in stripe)
            {
                if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
            }
            return ids.ToList();
        }
    }

    /// <summary>
    /// Always passes ServerPro's computed bool; the nullable type only matches the override
    /// parameter of the estimate methods.
    /// </summary>
    private bool? ResolveProOverride() => ServerPro;

    public FishDisplayState Display
    {
        get
        {
            // Uses local time, because the estimate needs the current UTC offset in seconds
            // alongside the timestamp.
            var now = DateTimeOffset.Now;
            var ts = now.ToUnixTimeMilliseconds();
            var tzOffsetSeconds = (int)now.Offset.TotalSeconds;
            // Pending outbox facts are included, so the displayed state counts breaks not yet
            // reported.
            var pending = _outbox.Load(ts);
            return _cache.EstimateDisplay(pending, ts, tzOffsetSeconds, ResolveProOverride());
        }
    }

    public FishCatalogItem? GetCatalogItem(string itemId) =>
        FishCatalogDefaults.FindAvailableServerItem(itemId, FishCatalog);

    // ══════════════════════════════ lifecycle ══════════════════════════════

    public void Attach(Uri relayUrl, IRequestSigner signer, bool isPaired = true, MochiIdentity? standaloneIdentity = null)
    {
        // Old clients are disposed only after the fields point at the new ones.
        var oldClient = _client;
        var oldStripeClient = _stripeClient;
        _client = new FishClient(relayUrl, signer);
        _stripeClient = new StripeStoreClient(relayUrl, signer);
        _isPaired = isPaired;
        _standaloneIdentity = standaloneIdentity;
        _standaloneRegistered = false;
        _remotePriceMap = null;
        oldClient?.Dispose();
        oldStripeClient?.Dispose();
        // Listeners are notified before the background work starts. If an identity can flush, the
        // outbox is flushed and then refreshed; otherwise only the summary and entitlement are
        // fetched. Neither task is awaited.
        Changed?.Invoke();
        if (CanFlushOutbox) _ = FlushAndRefreshAsync();
        else _ = RefreshEntitlementsAsync();
    }

    public void Detach()
    {
        var oldClient = _client;
        var oldStripeClient = _stripeClient;
        _client = null;
        _stripeClient = null;
        _isPaired = false;
        _standaloneIdentity = null;
        _standaloneRegistered = false;
        _remotePriceMap = null;
        // Unlike Attach, Detach also drops the catalog, so a spend after a new Attach must fetch a
        // fresh summary.
        _fishCatalog = null;
        oldClient?.Dispose();
        oldStripeClient?.Dispose();
        Changed?.Invoke();
    }

    /// <summary>
    /// Wipes account-derived caches and spend request ids, but leaves the outbox and the attached
    /// clients in place.
    /// </summary>
    public void ClearAccountCaches()
    {
        _spendTracker.Reset();
        _cache.Clear();
        _stripeCache.Clear();
        Changed?.Invoke();
    }

    public async Task<FishSpendResult> SpendFishAsync(string itemId, CancellationToken ct = default)
    {
        // Disposal is checked here and again after the gate is acquired, because Dispose may run
        // while this call waits.
        if (Volatile.Read(ref _disposed) != 0)
            return new FishSpendResult(FishSpendOutcomeKind.Disposed, null, null, "disposed");

        // Captured once so a concurrent Attach or Detach cannot switch clients partway through the
        // spend.
        var client = _client;
        if (client == null)
            return new FishSpendResult(FishSpendOutcomeKind.Offline, null, null, "uninitialized");

        // Set only after WaitAsync succeeds, so the finally block never releases a slot that this
        // call never took, for example when cancelled while waiting.
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct);
            entered = true;
            if (Volatile.Read(ref _disposed) != 0)
                return new FishSpendResult(FishSpendOutcomeKind.Disposed, null, null, "disposed");

            // Registration failure stops the spend as Offline with register_failed, without
            // reaching the relay's spend endpoint.
            if (_stripeClient != null)
            {
                try
                {
                    await EnsureStandaloneRegisteredAsync(_stripeClient, ct);
                }
                catch (Exception ex)
                {
                    ProbeLog.Write("fish spend standalone register failed: " + ex.Message);
                    return new FishSpendResult(FishSpendOutcomeKind.Offline, null, null, "register_failed");
                }
            }

            // Pending facts are reported before spending, so the server's balance includes fish
            // earned locally but not yet sent.
            if (CanFlushOutbox)
                await FlushLockedAsync();

            // The catalog may be unknown before the first summary; fetch it once here.
            var summaryStatus = SummaryFetchStatus.Succeeded;
            if (FishCatalog == null)
                summaryStatus = await FetchSummaryLockedAsync(settle: true);

            // Still no catalog: a server-disabled feature answers Unavailable, and any other fetch
            // failure answers Offline.
            if (FishCatalog == null)
            {
                return summaryStatus == SummaryFetchStatus.Disabled
                    ? new FishSpendResult(FishSpendOutcomeKind.Unavailable, null, null, "disabled")
                    : new FishSpendResult(FishSpendOutcomeKind.Offline, null, null, "catalog_fetch_failed");
            }

            var item = GetCatalogItem(itemId);
            if (item == null)
                return new FishSpendResult(FishSpendOutcomeKind.Unavailable, null, null, "item_unavailable");

            // The request id is keyed by item id and price. A spend repeated after Offline can
            // reuse it while the tracker still holds it.
            var requestId = _spendTracker.GetOrCreate(item.Id, item.Price);
            var result = await client.SpendAsync(item.Id, item.Price, requestId, ct);
            // The tracker receives the outcome kind and decides from it whether the request id is
            // kept for a retry.
            _spendTracker.Finish(item.Id, result.Kind);
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            switch (result.Kind)
            {
                case FishSpendOutcomeKind.Succeeded:
                {
                    if (result.Response != null)
                    {
                        // The cache is updated from the spend response when one came back. The
                        // follow-up summary fetch runs whether or not it did.
                        _cache.UpdateFromSpend(result.Response, item.Id, nowMs);
                        Changed?.Invoke();
                    }
                    await FetchSummaryLockedAsync();
                    break;
                }
                // Offline and Disposed skip the summary fetch. Every other non-success outcome
                // refetches so the balance and catalog reflect the server's view.
                case FishSpendOutcomeKind.Offline:
                case FishSpendOutcomeKind.Disposed:
                    break;
                default:
                    await FetchSummaryLockedAsync();
                    break;
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including while waiting on the gate, is reported as Offline with
            // reason cancelled rather than thrown.
            return new FishSpendResult(FishSpendOutcomeKind.Offline, null, null, "cancelled");
        }
        catch (ObjectDisposedException)
        {
            return new FishSpendResult(FishSpendOutcomeKind.Disposed, null, null, "disposed");
        }
        finally
        {
            if (entered)
            {
                // Dispose may dispose the gate while this call holds it, so a failed release is
                // ignored.
                try { _gate.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>Standalone-only: registers the standalone identity with the relay once.</summary>
    private async Task EnsureStandaloneRegisteredAsync(StripeStoreClient client, CancellationToken ct)
    {
        // No-op when paired, already registered or without a standalone identity. The flag is set
        // only after success, so a failed registration is retried on the next call.
        if (_isPaired || _standaloneRegistered || _standaloneIdentity == null) return;
        await client.EnsureIdentityRegisteredAsync(_standaloneIdentity, Environment.MachineName, ct);
        _standaloneRegistered = true;
    }

    public async Task<StripeCheckoutSession> CreateStripeCheckoutAsync(string productId, CancellationToken ct = default)
    {
        // Eligibility is checked against current Pro and catalog state before any network call,
        // and again after the price fetch.
        var client = _stripeClient ?? throw new StripeStoreException(StripeStoreErrorKind.Uninitialized, null, "uninitialized", WinL10n.Get("store.errNotReady"));
        var eligibilityError = StripeStoreCatalog.ValidateCheckoutEligibility(productId, IsPro, FishCatalog);
        if (eligibilityError != null)
            throw eligibilityError;
        await EnsureStandaloneRegisteredAsync(client, ct);
        string? priceId = null;
        try
        {
            // The price map is fetched at most once per Attach while it succeeds. A failure is
            // logged and leaves the map null so the static fallback below applies.
            _remotePriceMap ??= await client.FetchCatalogPricesAsync(ct);
        }
        catch (Exception ex)
        {
            ProbeLog.Write("stripe catalog fetch skipped: " + ex.Message);
        }

        // Re-check after the catalog fetch: entitlement state may have changed meanwhile.
        var freshEligibilityError = StripeStoreCatalog.ValidateCheckoutEligibility(productId, IsPro, FishCatalog);
        if (freshEligibilityError != null)
            throw freshEligibilityError;

        // Price selection order: a non-blank id from the remote map, then a static id chosen by
        // product and relay base URL, otherwise InvalidRequest with price_not_configured.
        if (_remotePriceMap != null
            && _remotePriceMap.TryGetValue(productId, out var id)
            && !string.IsNullOrWhiteSpace(id))
            priceId = id;
        else if (StripeStoreCatalog.TryGetPriceId(productId, client.BaseUrl, out var fallbackId))
            priceId = fallbackId;
        if (string.IsNullOrWhiteSpace(priceId))
            throw new StripeStoreException(StripeStoreErrorKind.InvalidRequest, null, "price_not_configured", WinL10n.Get("store.errUnavailableItem"));
        var session = await client.CheckoutAsync(priceId, ct);
        return session;
    }

    public async Task<Uri> CreateBillingPortalAsync(CancellationToken ct = default)
    {
        var client = _stripeClient ?? throw new StripeStoreException(StripeStoreErrorKind.Uninitialized, null, "uninitialized", WinL10n.Get("store.errNetwork"));
        await EnsureStandaloneRegisteredAsync(client, ct);
        return await client.CreateBillingPortalAsync(ct);
    }

    public async Task RequestEmailRestoreAsync(string email, CancellationToken ct = default)
    {
        var client = _stripeClient ?? throw new StripeStoreException(StripeStoreErrorKind.Uninitialized, null, "uninitialized", WinL10n.Get("store.errNetwork"));
        await EnsureStandaloneRegisteredAsync(client, ct);
        await client.RequestRestoreAsync(email, ct);
    }

    public async Task<int> VerifyEmailRestoreAsync(string email, string code, CancellationToken ct = default)
    {
        var client = _stripeClient ?? throw new StripeStoreException(StripeStoreErrorKind.Uninitialized, null, "uninitialized", WinL10n.Get("store.errNetwork"));
        await EnsureStandaloneRegisteredAsync(client, ct);
        var resp = await client.VerifyRestoreAsync(email, code, ct);
        // A returned entitlement is stored at once. The full refresh afterwards takes the gate,
        // which this method does not hold.
        if (resp.Entitlement != null)
        {
            _stripeCache.Update(resp.Entitlement, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Changed?.Invoke();
        }
        await RefreshEntitlementsAsync();
        return resp.Merged;
    }

    public async Task<int?> MergeStandaloneAsync(MochiIdentity standalone, string targetOwnerId, CancellationToken ct = default)
    {
        var client = _stripeClient;
        // Merging applies only to a paired session. An unpaired state and any failure both return
        // null rather than throwing.
        if (client == null || !_isPaired) return null;
        try
        {
            var resp = await client.MergeStandaloneAsync(standalone, targetOwnerId, ct);
            ProbeLog.Write($"merge standalone merged={resp.Merged}");
            if (resp.Entitlement != null)
            {
                _stripeCache.Update(resp.Entitlement, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                Changed?.Invoke();
            }
            await RefreshEntitlementsAsync();
            return resp.Merged;
        }
        catch (Exception ex)
        {
            ProbeLog.Write("merge standalone error " + ex.Message);
            return null;
        }
    }

    // ════════════════════════════ reporting ════════════════════════════

    /// <summary>An idle break ended: enqueue it and return the locally estimated award.</summary>
    public int RecordIdleBreakStand()
    {
        var endedAt = DateTimeOffset.Now;
        var ts = endedAt.ToUnixTimeMilliseconds();
        var tzOffsetSeconds = (int)endedAt.Offset.TotalSeconds;
        // Pending facts are loaded before enqueueing, so the award preview is computed against the
        // queue as it stood without the new fact.
        var pending = _outbox.Load(ts);
        var fact = FishFact.CreateWindowsIdleBreak(endedAt);
        // When the outbox refuses the fact, nothing is logged or announced and the award is 0. The
        // default sleep hours are passed to the enqueue.
        if (!_outbox.Enqueue(fact, ts, sleepStartHour: FishRules.DefaultSleepStartHour, sleepEndHour: FishRules.DefaultSleepEndHour)) return 0;
        ProbeLog.Write("fish enqueue idleBreak id=" + fact.Id);
        var preview = _cache.EstimateFactAward(pending, fact, ts, tzOffsetSeconds, ResolveProOverride());
        Changed?.Invoke();
        // Only push eagerly once the report throttle has elapsed.
        if (_client != null && ts - _cache.Current.LastReportAtMs >= ReportThrottleMs)
            _ = FlushOutboxOnlyAsync();
        return preview;
    }

    /// <summary>
    /// Opening the panel asks the relay to settle. With a signer but no flushable identity, only
    /// the summary and entitlement are refreshed.
    /// </summary>
    public Task RefreshOnPanelOpenAsync()
    {
        if (!HasSigner) return Task.CompletedTask;
        if (!CanFlushOutbox) return RefreshEntitlementsAsync(true);
        return FlushAndRefreshAsync(true);
    }

    /// <summary>Refresh the summary and entitlements without flushing the outbox.</summary>
    public async Task RefreshEntitlementsAsync(bool settle = false)
    {
        // Checked before waiting so a disposed or unsigned coordinator never touches the gate.
        if (Volatile.Read(ref _disposed) != 0 || !HasSigner) return;
        var entered = false;
        try
        {
            await _gate.WaitAsync();
            entered = true;
            if (Volatile.Read(ref _disposed) != 0) return;
            if (_stripeClient != null)
            {
                try { await EnsureStandaloneRegisteredAsync(_stripeClient, CancellationToken.None); }
                catch (Exception ex)
                {
                    ProbeLog.Write("standalone register skipped: " + ex.Message);
                    // A registration failure abandons the whole refresh; the finally block still
                    // releases the gate.
                    return;
                }
            }
            await FetchSummaryLockedAsync(settle);
            // The entitlement is fetched after the summary so its Pro check runs against the
            // snapshot the summary just wrote.
            await FetchStripeEntitlementLockedAsync();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            if (entered)
            {
                try { _gate.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    public async Task FlushAndRefreshAsync(bool settle = false)
    {
        if (Volatile.Read(ref _disposed) != 0 || !HasSigner) return;
        var entered = false;
        try
        {
            await _gate.WaitAsync();
            entered = true;
            if (Volatile.Read(ref _disposed) != 0) return;
            if (_stripeClient != null)
            {
                try { await EnsureStandaloneRegisteredAsync(_stripeClient, CancellationToken.None); }
                catch (Exception ex)
                {
                    ProbeLog.Write("standalone register skipped: " + ex.Message);
                    return;
                }
            }
            // Flush, then summary, then entitlement: the summary then reflects the facts just
            // reported.
            if (CanFlushOutbox) await FlushLockedAsync();
            await FetchSummaryLockedAsync(settle);
            await FetchStripeEntitlementLockedAsync();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            if (entered)
            {
                try { _gate.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    private async Task FlushOutboxOnlyAsync()
    {
        // Guards on the fish client rather than HasSigner, because only a flush is done here.
        if (Volatile.Read(ref _disposed) != 0 || _client == null) return;
        var entered = false;
        try
        {
            await _gate.WaitAsync();
            entered = true;
            if (Volatile.Read(ref _disposed) != 0) return;
            if (_stripeClient != null)
            {
                try { await EnsureStandaloneRegisteredAsync(_stripeClient, CancellationToken.None); }
                catch (Exception ex)
                {
                    ProbeLog.Write("standalone register skipped: " + ex.Message);
                    return;
                }
            }
            await FlushLockedAsync();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            if (entered)
            {
                try { _gate.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Caller must hold the gate. Sends at most one batch of MaxBatchSize facts; any remainder
    /// waits for a later flush.
    /// </summary>
    private async Task FlushLockedAsync()
    {
        var client = _client;
        if (client == null) return;
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var batch = _outbox.PendingBatch(FishOutbox.MaxBatchSize, nowMs);
        if (batch.Count == 0) return;
        try
        {
            var response = await client.ReportAsync(batch);
            // Acked and dropped ids are both removed from the outbox, but only acked facts reach
            // the cache. For batch a,b,c with ack [a] and dropped [b], the outbox keeps c and the
            // cache is given fact a.
            var processed = new List<string>(response.Ack.Count + response.Dropped.Count);
            processed.AddRange(response.Ack);
            foreach (var d in response.Dropped)
                if (!string.IsNullOrEmpty(d.Id)) processed.Add(d.Id);
            var ackSet = new HashSet<string>(response.Ack, StringComparer.Ordinal);
            var ackedFacts = batch.Where(f => ackSet.Contains(f.Id)).ToList();
            _outbox.Remove(processed, nowMs);
            _cache.UpdateFromReport(response, nowMs, ackedFacts);
            ProbeLog.Write($"fish report ack={response.Ack.Count} dropped={response.Dropped.Count} today={response.Today.Awarded}/{response.Today.Cap}");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure leaves the outbox untouched, so the same facts are resent on the next
            // flush.
            ProbeLog.Write("fish report error " + ex.Message);
        }
    }

    // Succeeded: a fresh summary arrived. Disabled: the server reported the feature off,
    // so retrying cannot help. Failed: any other, possibly transient, error.
    private async Task<SummaryFetchStatus> FetchSummaryLockedAsync(bool settle = false)
    {
        var client = _client;
        if (client == null) return SummaryFetchStatus.Failed;
        try
        {
            var summary = await client.GetSummaryAsync(settle);
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The catalog is replaced by the filtered visible subset before the cache is updated
            // and listeners are told.
            _fishCatalog = PetLineup.VisibleFishCatalog(summary.Catalog);
            _cache.UpdateFromSummary(summary, nowMs);
            Changed?.Invoke();
            return SummaryFetchStatus.Succeeded;
        }
        catch (RelayException rex) when (rex.Status == System.Net.HttpStatusCode.ServiceUnavailable
            && string.Equals(rex.Code, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            // Clearing the catalog makes SpendFishAsync answer Unavailable instead of
            // spending against a stale list.
            _fishCatalog = null;
            ProbeLog.Write("fish summary disabled: " + rex.Message);
            return SummaryFetchStatus.Disabled;
        }
        catch (Exception ex)
        {
            // A transient failure keeps whatever catalog was already known.
            ProbeLog.Write("fish summary error " + ex.Message);
            return SummaryFetchStatus.Failed;
        }
    }

    private async Task FetchStripeEntitlementLockedAsync()
    {
        var client = _stripeClient;
        if (client == null) return;
        try
        {
            var entitlement = await client.EntitlementAsync();
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _stripeCache.Update(entitlement, nowMs);
            var snapshot = _cache.Current;
            // When the cache still claims Pro but Stripe reports no entitlement or an inactive
            // one, a summary rebuilt from the snapshot's wallet, today, owned items and events is
            // reapplied with a literal false in the third slot and a literal 1 in the fourth.
            if (snapshot.Pro && (entitlement.Pro == null || !entitlement.Pro.IsActiveAt(nowMs)))
            {
                var shared = new FishSummaryResponse(
                    new FishWallet(snapshot.Earned, snapshot.Bought, snapshot.Spendable, snapshot.Pending, snapshot.Paused),
                    new FishToday(snapshot.TodayDay, snapshot.TodayAwarded, snapshot.TodayCap, snapshot.ServerStandMask),
                    false, 1, snapshot.Owned, null, snapshot.Events, null);
                _cache.UpdateFromSummary(shared, nowMs);
            }
            ProbeLog.Write($"stripe entitlement pro={entitlement.Pro?.Product ?? "none"} items={entitlement.SafeItems.Count}");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            ProbeLog.Write("stripe entitlement error " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Only the first call proceeds; later calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Detach();
        // Detach runs first so clients are gone before the gate is disposed. In-flight operations
        // then swallow the ObjectDisposedException on release.
        _gate.Dispose();
    }
}
