/*
 * Tests the store. StripeStoreCatalog picks the visible offers, resolves the environment and price
 * ids, and checks checkout eligibility and checkout URLs. StripeStoreClient sends signed requests
 * through a StubHandler and maps HTTP failures to StripeStoreErrorKind. StripeEntitlementCache
 * keeps the entitlement on disk and answers HasActivePro. The handler records each request, so its
 * body and signature can be checked after the call.
 */
using System.Net;
using FenvoLia.Core.Fish;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Store;

namespace FenvoLia.Core.Tests;

public class StoreTests
{
    /// <summary>
    /// Used only as a base address, since a StubHandler answers every request.
    /// </summary>
    private static readonly Uri Relay = new("https://relay.test");

    [Fact]
    public void StoreOffersPricedMembershipsAndKeepsShelvedCharactersOff()
    {
        var catalog = new[] { new FishCatalogItem("char.toto", "character", 300, true) };
        var offers = StripeStoreCatalog.VisibleOffers(StripeStoreCatalog.ProductionUrl, catalog);
        // Only the three memberships appear, in this order, even though the catalog lists a
        // character.
        Assert.Equal(["member.yearly", "member.monthly", "member.lifetime"], offers.Select(o => o.ProductId));
        // Any path under DevelopmentUrl resolves to Development.
        Assert.Equal(StripeEnvironment.Development, StripeStoreCatalog.ResolveEnvironment(new Uri(StripeStoreCatalog.DevelopmentUrl, "/x")));
        Assert.True(StripeStoreCatalog.TryGetPriceId("member.monthly", Relay, out var price));
        Assert.Equal(StripeStoreCatalog.ProductionPrices["member.monthly"], price);
        // Product ids are matched case-sensitively.
        Assert.False(StripeStoreCatalog.TryGetPriceId("Member.Monthly", Relay, out _));
    }

    [Fact]
    public void CheckoutEligibilityRefusesASecondProPlanAndUnlistedCharacters()
    {
        Assert.Equal("already_pro", StripeStoreCatalog.ValidateCheckoutEligibility("member.yearly", true, null)?.ServerCode);
        // Null means eligible. Being pro already refuses a membership, and a character missing
        // from an empty catalog is item_unavailable.
        Assert.Null(StripeStoreCatalog.ValidateCheckoutEligibility("member.yearly", false, null));
        Assert.Equal("item_unavailable", StripeStoreCatalog.ValidateCheckoutEligibility("char.11", false, [])?.ServerCode);
    }

    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/cs_test_1#frag", true)]
    [InlineData("https://evil.example/c/pay/cs_test_1", false)]
    [InlineData("https://checkout.stripe.com.evil.example/c", false)]
    [InlineData("https://checkout.stripe.com:8443/c", false)]
    [InlineData("http://checkout.stripe.com/c", false)]
    [InlineData("HTTPS://CHECKOUT.STRIPE.COM/c", false)]
    [InlineData("https://billing.stripe.com/p/session", false)]
    [InlineData("", false)]
    public void CheckoutUrlMustBeHttpsOnStripesCheckoutHost(string url, bool allowed)
    {
        // The out uri is set exactly when the URL is allowed. A fragment is fine, but a host
        // suffix, a non-default port, http, uppercase spelling, another Stripe host or an empty
        // string are all refused.
        Assert.Equal(allowed, StripeStoreCatalog.IsAllowedCheckoutUrl(url, out var uri));
        Assert.Equal(allowed, uri is not null);
    }

    [Theory]
    [InlineData("https://checkout.stripe.com/c/pay/cs_1", null)]
    [InlineData("https://evil.example/c/pay/cs_1", StripeStoreErrorKind.InvalidResponse)]
    public async Task CheckoutSessionFromTheServerIsOnlyOpenedOnStripesHost(string url, StripeStoreErrorKind? error)
    {
        // The stub server returns the case's URL inside the checkout JSON.
        var handler = StubHandler.Json(HttpStatusCode.OK, $$"""{"sessionId":"cs_1","url":"{{url}}"}""");
        using var client = new StripeStoreClient(Relay, MochiIdentity.Generate(), handler);
        if (error is null)
            Assert.Equal(new Uri(url), (await client.CheckoutAsync("price_1")).Url);
        else
            Assert.Equal(error, (await Assert.ThrowsAsync<StripeStoreException>(() => client.CheckoutAsync("price_1"))).Kind);
        // The body is checked in both cases, because the request has been sent before the returned
        // URL is judged.
        Assert.Equal("""{"priceId":"price_1"}""", System.Text.Encoding.UTF8.GetString(handler.Seen[0].Body));
    }

    [Theory]
    [InlineData("""{"pro":null,"items":[]}""", 0, false)]
    [InlineData("""{}""", 0, false)]
    [InlineData("""{"pro":{"product":"member.monthly","expiresAtMs":5000}}""", 4999, true)]
    [InlineData("""{"pro":{"product":"member.monthly","expiresAtMs":5000}}""", 5000, false)]
    [InlineData("""{"pro":{"product":"member.lifetime"},"items":["char.11","char.11"]}""", long.MaxValue, true)]
    public async Task EntitlementTurnsProOnOnlyForAPaidUnexpiredPlan(string json, long nowMs, bool pro)
    {
        using var dir = new TempDir();
        var signer = MochiIdentity.Generate();
        var handler = StubHandler.Json(HttpStatusCode.OK, json);
        using var client = new StripeStoreClient(Relay, signer, handler, () => 77);
        var cache = new StripeEntitlementCache(dir["stripe-entitlement.json"]);
        cache.Update(await client.EntitlementAsync(), 1);

        // Expiry is exclusive: 4999 is active and 5000 is not. A plan with no expiresAtMs stays
        // active even at long.MaxValue, and duplicate items are accepted.
        Assert.Equal(pro, cache.HasActivePro(nowMs));
        // A second cache reading the same file gives the same answer, so Update wrote the
        // entitlement to disk.
        Assert.Equal(pro, new StripeEntitlementCache(dir["stripe-entitlement.json"]).HasActivePro(nowMs));
        var (request, body) = handler.Seen[0];
        // The signature must verify over GET, the entitlement path and the empty body.
        Assert.True(Signature.Verifies(signer.SignPublic, Signature.Header(request), "GET", "/v1/store/stripe/entitlement", body));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"clock_skew"}""", StripeStoreErrorKind.ClockSkew)]
    [InlineData(HttpStatusCode.Forbidden, "", StripeStoreErrorKind.AuthRequired)]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", StripeStoreErrorKind.RateLimited)]
    [InlineData(HttpStatusCode.BadGateway, "{}", StripeStoreErrorKind.Unavailable)]
    [InlineData(HttpStatusCode.NotFound, "{}", StripeStoreErrorKind.ServerError)]
    [InlineData(HttpStatusCode.OK, "not json", StripeStoreErrorKind.InvalidResponse)]
    public async Task AFailedEntitlementReadThrowsAStoreError(HttpStatusCode status, string body, StripeStoreErrorKind kind)
    {
        using var client = new StripeStoreClient(Relay, MochiIdentity.Generate(), StubHandler.Json(status, body));
        // 401 with clock_skew maps to ClockSkew, 403 to AuthRequired, 429 to RateLimited, 502 to
        // Unavailable, 404 to ServerError, and a 200 with a non-JSON body to InvalidResponse.
        Assert.Equal(kind, (await Assert.ThrowsAsync<StripeStoreException>(() => client.EntitlementAsync())).Kind);
    }

    [Fact]
    public void ADamagedEntitlementCacheReadsAsNoPro()
    {
        using var dir = new TempDir();
        // Malformed JSON reads as Snapshot.Empty instead of throwing, so HasActivePro is false.
        File.WriteAllText(dir["e.json"], "{broken");
        var cache = new StripeEntitlementCache(dir["e.json"]);
        Assert.Equal(StripeEntitlementCache.Snapshot.Empty, cache.Current);
        Assert.False(cache.HasActivePro(0));
    }
}
