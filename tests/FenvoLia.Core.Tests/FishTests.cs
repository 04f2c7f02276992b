/*
 * Covers the fish reward pieces: daily scoring rules, the on-disk outbox of facts waiting to be
 * reported, the local cache of wallet and ownership, and signed client calls to the relay. Facts
 * sit around a fixed instant at 10:00 UTC with a zero offset, so local hours equal UTC hours. Stub
 * HTTP handlers record each request and body, so the exact bytes sent and their signature can be
 * checked.
 */
using System.Net;
using System.Text;
using FenvoLia.Core.Fish;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Relay;

namespace FenvoLia.Core.Tests;

public class FishTests
{
    private static readonly long Ten = DateTimeOffset.Parse("2025-03-10T10:00:00Z").ToUnixTimeMilliseconds();
    private const long Hour = 3_600_000;

    /// <summary>
    /// Builds a Windows idle-break stand fact; tz is an offset in seconds and defaults to 0.
    /// </summary>
    private static FishFact Stand(string id, long at, int tz = 0) =>
        new(id, FishRules.KindStand, FishRules.SourceIdleBreak, FishRules.DeviceWindows, at, tz);

    [Theory]
    [InlineData(new[] { 9, 9, 10, 11, 12, 13 }, new[] { 9, 10, 11 }, true, true, false, 8, 8, 8, true)]
    [InlineData(new[] { 9, 10, 11, 12, 13 }, new[] { 9, 10, 11 }, true, true, true, 8, 16, 16, true)]
    [InlineData(new[] { -1, 24, 9 }, new int[0], false, true, true, 2, 4, 16, false)]
    [InlineData(new[] { 9 }, new[] { 10 }, false, false, false, 3, 3, 8, true)]
    public void DailyScoreCountsDistinctHoursCapsThenDoublesForPro(int[] stand, int[] stretch, bool drink, bool meet,
        bool pro, int baseValue, int awarded, int cap, bool active)
    {
        Assert.Equal(new DailyFishResult(baseValue, awarded, cap, active), FishRules.ComputeDaily(stand, stretch, drink, meet, pro));
    }

    [Fact]
    public void DayEvaluationKeepsOneLocalDayAndOnlyScoringFacts()
    {
        // a and b fall on one day and c lands 24 hours later; the drink goal does not score on
        // windows.
        var facts = new[]
        {
            Stand("a", Ten), Stand("b", Ten + Hour), Stand("c", Ten + 24 * Hour),
            new FishFact("d", FishRules.KindDrinkGoal, "daily", FishRules.DeviceWindows, Ten, 0), // not scoring on windows
        };
        // With no day named, a and b give 2; naming the following day leaves only c.
        Assert.Equal(2, FishRules.EvaluateDay(facts, pro: false).Base);
        Assert.Equal(1, FishRules.EvaluateDay(facts, pro: false, targetDay: "2025-03-11").Base);
        // Offsets snap to a multiple of 900 s (20,000 → 19,800 = 22 × 900), and one beyond the
        // limit clamps to TzMaxSeconds.
        Assert.Equal(19_800, FishRules.NormalizeTimezoneOffset(20_000));
        Assert.Equal(FishRules.TzMaxSeconds, FishRules.NormalizeTimezoneOffset(99_999));
        // 10:00 UTC at +13 h is 23:00 local, inside sleep hours; with both bounds at 10, 10:00 is
        // outside them.
        Assert.True(FishRules.IsInSleepHours(Ten, 13 * 3600)); // 23:00 local
        Assert.False(FishRules.IsInSleepHours(Ten, 0, 10, 10));
    }

    [Fact]
    public void OutboxKeepsReportableFactsOnceAcrossReloadsAndSurvivesADamagedFile()
    {
        using var dir = new TempDir();
        var path = dir["fish/outbox.json"];
        var box = new FishOutbox(path);
        Assert.True(box.Enqueue(Stand("a", Ten), Ten));
        Assert.True(box.Enqueue(Stand("b", Ten + 1), Ten));
        Assert.False(box.Enqueue(Stand("a", Ten + 2), Ten));                      // same id
        Assert.False(box.Enqueue(Stand("late", Ten - 11 * Hour), Ten));           // 23:00, quiet hours
        Assert.False(box.Enqueue(Stand("old", Ten - 8 * 24 * Hour), Ten));        // older than 7 days
        Assert.False(box.Enqueue(Stand("tz", Ten, 100), Ten));                    // not a 15-minute offset
        Assert.False(box.Enqueue(Stand(" ", Ten), Ten));
        // A meet fact with source "server" is refused.
        Assert.False(box.Enqueue(new FishFact("m", FishRules.KindMeet, "server", "windows", Ten, 0), Ten));

        var reloaded = new FishOutbox(path);
        // A new instance reads the queue back from disk in enqueue order.
        Assert.Equal(["a", "b"], reloaded.PendingBatch(nowMs: Ten).Select(f => f.Id));
        // A limit of 0 still yields one fact.
        Assert.Single(reloaded.PendingBatch(limit: 0, nowMs: Ten));
        // Remove rewrites the file, so a fresh instance sees only b.
        reloaded.Remove(["a"], Ten);
        Assert.Equal(["b"], new FishOutbox(path).Load(Ten).Select(f => f.Id));
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))  // a file another process holds is not read as empty
            Assert.Throws<IOException>(() => reloaded.Enqueue(Stand("c", Ten), Ten));
        // Once the lock is released, the queue still holds b alone; the failed Enqueue added
        // nothing.
        Assert.Equal(["b"], reloaded.Load(Ten).Select(f => f.Id));
        Assert.Empty(reloaded.Load(Ten + 8 * 24 * Hour)); // expired facts are pruned on read

        // A damaged file reads as empty, and the next Enqueue writes a new file holding only c.
        File.WriteAllText(path, "{ not json");
        Assert.Empty(box.Load(Ten));
        Assert.True(box.Enqueue(Stand("c", Ten), Ten));
        Assert.Single(new FishOutbox(path).Load(Ten));
    }

    [Fact]
    public void LocalCacheSavesReloadsAndFallsBackToEmptyOnADamagedFile()
    {
        using var dir = new TempDir();
        var path = dir["fish-cache.json"];
        var cache = new FishLocalCache(path);
        // By position, the wallet puts 12 into Earned and 15 into Spendable, and today's award is
        // 2.
        var report = new FishReportResponse(["a"], [], new FishWallet(12, 3, 15, 1, false), new FishToday("2025-03-10", 2, 8, 0b1));
        cache.UpdateFromReport(report, Ten, [Stand("a", Ten)]);
        // The spend adds the bought box and merges the owned list from the response.
        cache.UpdateFromSpend(new FishSpendResponse("furn.mac.box", 10, Owned: ["furn.mac.yarn"]), "furn.mac.box", Ten + 1);

        var snap = new FishLocalCache(path).Current;
        // Reading through a new instance shows the snapshot was saved; the stand at local hour 10
        // appears as bit 10 of the mask.
        Assert.Equal((12, 15, "2025-03-10", 2, 1 << 10), (snap.Earned, snap.Spendable, snap.TodayDay, snap.TodayAwarded, snap.LocalStandMask));
        Assert.Equal(["furn.mac.box", "furn.mac.yarn"], snap.Owned);
        // A stand in a new hour earns one fish; the hour the server already acked earns none.
        Assert.Equal(1, cache.EstimateFactAward([], Stand("n", Ten + 2 * Hour), Ten + 2 * Hour, 0));
        Assert.Equal(0, cache.EstimateFactAward([], Stand("m", Ten + 60_000), Ten + 2 * Hour, 0));

        File.WriteAllText(path, "[1,2");
        // A damaged file gives Snapshot.Empty instead of an exception.
        Assert.Equal(FishLocalCache.Snapshot.Empty, new FishLocalCache(path).Current);
    }

    /// <summary>
    /// Wraps a DeviceKey as the client's signer and exposes the key so its public half can verify
    /// what was sent.
    /// </summary>
    private sealed class Signer : IRequestSigner
    {
        public DeviceKey Key { get; } = DeviceKey.Generate();
        public string Authorization(string method, string pathAndQuery, long ms, ReadOnlySpan<byte> body) =>
            Key.Authorization(method, pathAndQuery, ms, body);
    }

    [Theory]
    [InlineData(200, """{"item":"furn.mac.box","spent":30,"wallet":{"earned":40,"spendable":10}}""", FishSpendOutcomeKind.Succeeded)]
    [InlineData(402, """{"error":"insufficient"}""", FishSpendOutcomeKind.Insufficient)]
    [InlineData(402, "oops", FishSpendOutcomeKind.Insufficient)]
    [InlineData(409, """{"error":"price_changed","price":45}""", FishSpendOutcomeKind.PriceChanged)]
    [InlineData(409, """{"error":"already_owned"}""", FishSpendOutcomeKind.AlreadyOwned)]
    [InlineData(503, """{"error":"disabled"}""", FishSpendOutcomeKind.Unavailable)]
    [InlineData(500, """{"error":"disabled"}""", FishSpendOutcomeKind.Failed)]
    [InlineData(200, "null", FishSpendOutcomeKind.Failed)]
    public async Task SpendSendsASignedRequestAndMapsTheAnswer(int status, string body, FishSpendOutcomeKind expected)
    {
        var signer = new Signer();
        var handler = StubHandler.Json((HttpStatusCode)status, body);
        // A fixed clock of 1234 ms keeps the signed timestamp repeatable.
        using var client = new FishClient(new Uri("https://relay.test"), signer, handler, () => 1234);
        var result = await client.SpendAsync("furn.mac.box", 30, "req-1");

        Assert.Equal(expected, result.Kind);
        var (request, sent) = Assert.Single(handler.Seen);
        Assert.Equal("/v1/fish/spend", request.RequestUri!.AbsolutePath);
        // The body is compact JSON ordered item, expect, requestId, and the signature must verify
        // over POST, the path and exactly these bytes.
        Assert.Equal("""{"item":"furn.mac.box","expect":30,"requestId":"req-1"}""", Encoding.UTF8.GetString(sent));
        Assert.True(Signature.Verifies(signer.Key.Public, Signature.Header(request), "POST", "/v1/fish/spend", sent));
        if (expected == FishSpendOutcomeKind.Succeeded) Assert.Equal(10, result.Response!.Wallet!.Spendable);
        if (expected == FishSpendOutcomeKind.PriceChanged) Assert.Equal(45, result.NewPrice);
    }

    [Fact]
    public async Task SpendWithoutANetworkIsOfflineAndAFailedReportThrowsTheServerCode()
    {
        using var offline = new FishClient(new Uri("https://relay.test"), new Signer(),
            new StubHandler(_ => throw new HttpRequestException("down")));
        Assert.Equal(FishSpendOutcomeKind.Offline, (await offline.SpendAsync("furn.mac.box", 30, "r")).Kind);

        using var refused = new FishClient(new Uri("https://relay.test"), new Signer(),
            StubHandler.Json(HttpStatusCode.Unauthorized, """{"error":"bad_sig"}"""));
        // A refused report raises RelayException carrying the HTTP status and the body's error
        // code, while a failed spend comes back as an outcome kind.
        var ex = await Assert.ThrowsAsync<RelayException>(() => refused.ReportAsync([Stand("a", Ten)]));
        Assert.Equal((HttpStatusCode.Unauthorized, "bad_sig"), (ex.Status, ex.Code));
    }
}
