/*
 * Keeps a wallet and daily-award snapshot in memory, loads it from a JSON file at construction,
 * and rewrites that file after each of the three Update methods. The Update methods merge server
 * responses into the snapshot under one lock. Hourly stand bitmasks are carried forward only while
 * their day string matches the response's day. The two estimators copy the snapshot reference
 * under the lock and compute outside it, layering locally pending facts over the last server
 * state. Clear resets memory and deletes the file.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Fish;

public sealed class FishLocalCache
{
    private readonly string _filePath;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole through with-expressions rather than edited in place, so a reference copied
    /// under _gate stays one consistent snapshot.
    /// </summary>
    private Snapshot _current;

    public FishLocalCache(string filePath)
    {
        _filePath = filePath;
        // Runs before any lock exists; a missing or unreadable file yields Empty rather than an
        // exception.
        _current = ReadFromDisk();
    }

    /// Current cached snapshot. Never null — falls back to `Empty`.
    public Snapshot Current { get { lock (_gate) { return _current; } } }

    /// Apply a successful report response.
    public void UpdateFromReport(FishReportResponse resp, long nowMs, IReadOnlyList<FishFact>? ackedFacts = null)
    {
        lock (_gate)
        {
            var today = resp.Today.Day;
            // The local mask survives only within the same day. If the response reports a
            // different day, it restarts at 0.
            var localMask = _current.LocalStandMaskDay == today ? _current.LocalStandMask : 0;
            // If the response omits today.standMask, preserve the previous
            // value for the same day rather than reset.
            var serverMask = resp.Today.StandMask ?? (_current.TodayDay == today ? _current.ServerStandMask : 0);
            // Each acked stand fact that is valid for scoring and falls on today's local day sets
            // the bit for its hour; a stand at local hour 14 ORs in 1 << 14.
            if (ackedFacts is not null && !string.IsNullOrEmpty(today))
            {
                foreach (var fact in ackedFacts)
                {
                    if (fact.K != "stand" || !FishRules.IsValidForScoring(fact.K, fact.Src, fact.Dev)) continue;
                    var (factDay, hour) = FishRules.LocalDayAndHour(fact.At, fact.Tz);
                    if (factDay != today) continue;
                    localMask |= 1 << hour;
                }
            }
            // Unlike the summary path, this sets LastReportAtMs and leaves Pro, Owned and Events
            // unchanged.
            _current = _current with
            {
                Earned = resp.Wallet.Earned,
                Bought = resp.Wallet.Bought,
                Spendable = resp.Wallet.Spendable,
                Pending = resp.Wallet.Pending,
                Paused = resp.Wallet.Paused,
                TodayDay = today,
                TodayAwarded = resp.Today.Awarded,
                TodayCap = resp.Today.Cap,
                LastReportAtMs = nowMs,
                SyncedAtMs = nowMs,
                ServerStandMask = serverMask,
                LocalStandMaskDay = today,
                LocalStandMask = localMask,
            };
            // Written while still holding the lock, so file writes follow the same order as
            // snapshot changes. An IO exception escapes after _current has already changed.
            WriteToDisk(_current);
        }
    }

    public void UpdateFromSummary(FishSummaryResponse resp, long nowMs)
    {
        lock (_gate)
        {
            var today = resp.Today.Day;
            var localMask = _current.LocalStandMaskDay == today ? _current.LocalStandMask : 0;
            var serverMask = resp.Today.StandMask ?? (_current.TodayDay == today ? _current.ServerStandMask : 0);
            _current = _current with
            {
                Earned = resp.Wallet.Earned,
                Bought = resp.Wallet.Bought,
                Spendable = resp.Wallet.Spendable,
                Pending = resp.Wallet.Pending,
                Paused = resp.Wallet.Paused,
                TodayDay = today,
                TodayAwarded = resp.Today.Awarded,
                TodayCap = resp.Today.Cap,
                Pro = resp.Pro,
                Owned = resp.Owned ?? (_current with { }).Owned,
                Events = resp.Events ?? (_current with { }).Events,
                SyncedAtMs = nowMs,
                ServerStandMask = serverMask,
                LocalStandMaskDay = today,
                LocalStandMask = localMask,
            };
            WriteToDisk(_current);
        }
    }

    public void UpdateFromSpend(FishSpendResponse resp, string? redeemedItemId, long nowMs)
    {
        lock (_gate)
        {
            // Builds the union of cached items, response items and the redeemed id. Blank entries
            // are dropped, and the ordinal set removes duplicates and sorts. For example, cached
            // b,a plus response a,c plus redeemed d gives a,b,c,d.
            var owned = new SortedSet<string>(StringComparer.Ordinal);
            if (_current.Owned is not null)
            {
                foreach (var item in _current.Owned)
                    if (!string.IsNullOrWhiteSpace(item)) owned.Add(item);
            }
            if (resp.Owned is not null)
            {
                foreach (var item in resp.Owned)
                    if (!string.IsNullOrWhiteSpace(item)) owned.Add(item);
            }
            if (!string.IsNullOrWhiteSpace(redeemedItemId))
                owned.Add(redeemedItemId);
            // The wallet may be absent, and then each balance falls back to its cached value.
            var wallet = resp.Wallet;
            _current = _current with
            {
                Earned = wallet?.Earned ?? _current.Earned,
                Bought = wallet?.Bought ?? _current.Bought,
                Spendable = wallet?.Spendable ?? _current.Spendable,
                Pending = wallet?.Pending ?? _current.Pending,
                Paused = wallet?.Paused ?? _current.Paused,
                Owned = owned.ToList(),
                SyncedAtMs = nowMs,
            };
            WriteToDisk(_current);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _current = Snapshot.Empty;
            // Delete failures are swallowed, but memory is reset regardless; a file left behind
            // would be reloaded by the next constructor.
            try { if (File.Exists(_filePath)) File.Delete(_filePath); } catch { }
        }
    }

    // ── Display estimators ───────────────────────────────────────────
    public FishDisplayState EstimateDisplay(IReadOnlyList<FishFact> pendingFacts, long nowMs, int localTzSeconds, bool? proOverride = null)
    {
        Snapshot snap;
        lock (_gate) { snap = _current; }
        var tz = FishRules.NormalizeTimezoneOffset(localTzSeconds);
        var (today, _) = FishRules.LocalDayAndHour(nowMs, tz);
        var isPro = proOverride ?? snap.Pro;
        var cap = isPro ? FishRules.DailyProCap : FishRules.DailyFreeCap;
        var baseAwarded = snap.TodayDay == today ? snap.TodayAwarded : 0;
        var simulated = FishRules.EvaluateDay(pendingFacts, isPro, today);
        // Takes the larger of the server total and the locally simulated day rather than adding
        // them, then caps it. With base 5, simulated 7 and cap 8, awarded is 7 and addition is 2.
        var awarded = Math.Min(cap, Math.Max(baseAwarded, simulated.Awarded));
        var addition = Math.Max(0, awarded - baseAwarded);

        // A negative Bought is left out of the total and is used only in the pause test below.
        var walletTotal = snap.Earned + Math.Max(0, snap.Bought) + snap.Pending;
        var spendable = snap.Spendable ?? walletTotal;
        // Also paused when purchases are negative and earned, pending and new awards together are
        // not positive. A paused wallet shows 0.
        var paused = snap.Paused || (snap.Bought < 0 && snap.Earned + snap.Pending + addition <= 0);
        var shownSpendable = paused ? 0 : Math.Max(0, spendable + addition);
        // Without an override, the larger of the rule cap and the server's same-day cap is shown.
        var shownCap = proOverride is null
            ? Math.Max(cap, snap.TodayDay == today ? snap.TodayCap : cap)
            : cap;
        return new FishDisplayState(shownSpendable, awarded, shownCap, paused);
    }

    public int EstimateFactAward(IReadOnlyList<FishFact> pendingBefore, FishFact newFact, long nowMs, int localTzSeconds, bool? proOverride = null)
    {
        // Facts that are invalid for scoring earn nothing, so the snapshot is not read.
        if (!FishRules.IsValidForScoring(newFact.K, newFact.Src, newFact.Dev)) return 0;
        Snapshot snap;
        lock (_gate) { snap = _current; }
        var tz = FishRules.NormalizeTimezoneOffset(localTzSeconds);
        var (today, _) = FishRules.LocalDayAndHour(nowMs, tz);
        var (factDay, hour) = FishRules.LocalDayAndHour(newFact.At, newFact.Tz);
        // The fact's day uses its own zone and today uses the normalized local zone, so a fact
        // from another local day earns 0.
        if (factDay != today) return 0;
        var isPro = proOverride ?? snap.Pro;
        var cap = isPro ? FishRules.DailyProCap : FishRules.DailyFreeCap;
        var unit = isPro ? FishRules.ProMultiplier : 1;
        var baseAwarded = snap.TodayDay == today ? snap.TodayAwarded : 0;
        // Stand hours already known for today, from both the server mask and the locally acked
        // mask.
        var baseStandMask = (snap.TodayDay == today ? snap.ServerStandMask : 0)
            | (snap.LocalStandMaskDay == today ? snap.LocalStandMask : 0);
        var standMask = 0;
        var stretchMask = 0;
        var drink = false; var meet = false;
        // Buckets earlier pending facts for today: stand and stretch hours as bits, and drink and
        // meet as one-time flags.
        foreach (var f in pendingBefore)
        {
            if (!FishRules.IsValidForScoring(f.K, f.Src, f.Dev)) continue;
            var (d, h) = FishRules.LocalDayAndHour(f.At, f.Tz);
            if (d != today) continue;
            switch (f.K)
            {
                case "stand": standMask |= 1 << h; break;
                case "stretch": stretchMask |= 1 << h; break;
                case "drinkGoal": drink = true; break;
                case "meet": meet = true; break;
            }
        }
        var combinedStand = baseStandMask | standMask;
        // Stands count up to four hours, and only hours beyond those in the base mask are new.
        // With 3 base bits and 2 new pending hours, the increment is min(4,5) - min(4,3) = 1.
        var standInc = Math.Min(4, FishRules.PopCount24(combinedStand)) - Math.Min(4, FishRules.PopCount24(baseStandMask));
        // Score in units: 1 per new stand hour, 2 per stretch hour for up to two hours, 2 for
        // drink and 1 for meet. The total is multiplied by unit for pro.
        var simulatedTotal = Math.Max(0, standInc)
            + Math.Min(2, FishRules.PopCount24(stretchMask)) * 2
            + (drink ? 2 : 0)
            + (meet ? 1 : 0);
        var simulatedAwarded = Math.Min(cap, baseAwarded + simulatedTotal * unit);
        var remaining = Math.Max(0, cap - simulatedAwarded);
        if (remaining <= 0) return 0;
        var maxUnits = 0;
        switch (newFact.K)
        {
            // The new fact's units: a stand gives 1 if its hour is unset and fewer than four hours
            // are set, and a stretch gives 2 under the same rule with a limit of two. Drink gives
            // 2 and meet gives 1, each only once. Other kinds give 0.
            case "stand": maxUnits = (combinedStand & (1 << hour)) != 0 ? 0 : FishRules.PopCount24(combinedStand) < 4 ? 1 : 0; break;
            case "stretch": maxUnits = (stretchMask & (1 << hour)) != 0 ? 0 : FishRules.PopCount24(stretchMask) < 2 ? 2 : 0; break;
            case "drinkGoal": maxUnits = drink ? 0 : 2; break;
            case "meet": maxUnits = meet ? 0 : 1; break;
        }
        // Clipped to what the cap leaves. With cap 10, simulated 9 and a stretch worth 2 at unit
        // 1, the result is 1.
        return Math.Min(remaining, maxUnits * unit);
    }

    // ── Disk persistence ─────────────────────────────────────────────
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private Snapshot ReadFromDisk()
    {
        if (!File.Exists(_filePath)) return Snapshot.Empty;
        try
        {
            // A JSON null deserializes to null and falls back to Empty; any parse or IO exception
            // does the same.
            return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_filePath), Json) ?? Snapshot.Empty;
        }
        catch { return Snapshot.Empty; }
    }

    private void WriteToDisk(Snapshot snap)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writes a sibling temp file first, then moves it over the target with overwrite. An
        // interrupted write leaves a stray .tmp file rather than a truncated cache file.
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(snap, Json));
        File.Move(tmp, _filePath, overwrite: true);
    }

    /// <summary>
    /// The trailing parameters have defaults, so JSON lacking those properties still deserializes
    /// with zero, empty or null values.
    /// </summary>
    public sealed record Snapshot(
        [property: JsonPropertyName("earned")] int Earned,
        [property: JsonPropertyName("bought")] int Bought,
        [property: JsonPropertyName("spendable")] int? Spendable,
        [property: JsonPropertyName("pending")] int Pending,
        [property: JsonPropertyName("paused")] bool Paused,
        [property: JsonPropertyName("todayDay")] string TodayDay,
        [property: JsonPropertyName("todayAwarded")] int TodayAwarded,
        [property: JsonPropertyName("todayCap")] int TodayCap,
        [property: JsonPropertyName("pro")] bool Pro,
        [property: JsonPropertyName("lastReportAtMs")] long LastReportAtMs,
        [property: JsonPropertyName("syncedAtMs")] long SyncedAtMs,
        [property: JsonPropertyName("owned")] IReadOnlyList<string>? Owned = null,
        [property: JsonPropertyName("events")] IReadOnlyList<FishEventProgress>? Events = null,
        [property: JsonPropertyName("serverStandMask")] int ServerStandMask = 0,
        [property: JsonPropertyName("localStandMaskDay")] string LocalStandMaskDay = "",
        [property: JsonPropertyName("localStandMask")] int LocalStandMask = 0)
    {
        /// <summary>
        /// Spendable is 0 rather than null, so EstimateDisplay shows 0 for an empty cache instead
        /// of deriving the wallet total.
        /// </summary>
        public static readonly Snapshot Empty = new(0, 0, 0, 0, false, "", 0, 8, false, 0, 0)
        { Owned = null, Events = null };
    }
}
