/*
 * Holds the Stripe store's fixed offer list and two price-ID tables, one for development and one
 * for production, and picks a table by comparing a base URL's host with the development relay
 * host. VisibleOffers, TryGetPriceId and HasConfiguredPrices all go through PricesFor, so an offer
 * is shown only when the chosen table has a non-blank price for it. Single-item offers also need
 * the fish catalog to list them as available. The Localized methods swap in WinL10n strings for
 * known product IDs, and the URL checks accept only HTTPS links on one exact Stripe host.
 */
using System.Text.Json;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Relay;

namespace FenvoLia.Core.Store;

/// <summary>Stripe 商店 SKU：按环境选择价位。</summary>
public static class StripeStoreCatalog
{
    public const string PricingUrl = "https://shop.example/pricing/";
    public const string TermsUrl = "https://shop.example/terms/";
    public const string RefundUrl = "https://shop.example/refund/";
    public const string PrivacyUrl = "https://shop.example/privacy/";

    /// <summary>
    /// Product IDs are the keys of both price tables and are matched ordinally and case-sensitively
    /// there and in IsProProduct and IsSingleItemProduct; only IsSingleItemAvailable compares them
    /// with catalog IDs ignoring case.
    /// </summary>
    public const string ProductMemberYearly = "member.yearly";
    public const string ProductMemberMonthly = "member.monthly";
    public const string ProductMemberLifetime = "member.lifetime";
    public const string ProductCharToto = "char.toto";
    public const string ProductChar11 = "char.11";

    /// <summary>按 SKU 返回应用内 locale 标题。</summary>
    public static string LocalizedOfferTitle(StripeProductOffer offer) => offer.ProductId switch
    {
        ProductMemberYearly => WinL10n.Get("store.offer.yearly.title"),
        ProductMemberMonthly => WinL10n.Get("store.offer.monthly.title"),
        ProductMemberLifetime => WinL10n.Get("store.offer.lifetime.title"),
        ProductCharToto => WinL10n.Get("store.offer.toto.title"),
        ProductChar11 => WinL10n.Get("store.offer.11.title"),
        _ => offer.Title
    };

    /// <summary>
    /// Only the yearly and monthly plans have localized prices; lifetime and item offers fall back
    /// to the PriceLabel fixed in WindowsOffers.
    /// </summary>
    public static string LocalizedOfferPrice(StripeProductOffer offer) => offer.ProductId switch
    {
        ProductMemberYearly => WinL10n.Get("store.offer.yearly.price"),
        ProductMemberMonthly => WinL10n.Get("store.offer.monthly.price"),
        _ => offer.PriceLabel
    };

    public static string LocalizedOfferSubtitle(StripeProductOffer offer) => offer.ProductId switch
    {
        ProductMemberYearly => WinL10n.Get("store.offer.yearly.sub"),
        ProductMemberMonthly => WinL10n.Get("store.offer.monthly.sub"),
        ProductMemberLifetime => WinL10n.Get("store.offer.lifetime.sub"),
        ProductCharToto or ProductChar11 => WinL10n.Get("store.offer.item.sub"),
        _ => offer.Subtitle
    };

    /// <summary>
    /// Only the yearly plan gets a localized badge; every other offer returns offer.Badge, which is
    /// null unless WindowsOffers sets it.
    /// </summary>
    public static string LocalizedOfferBadge(StripeProductOffer offer) => offer.ProductId switch
    {
        ProductMemberYearly => WinL10n.Get("store.offer.yearly.badge"),
        _ => offer.Badge
    };

    /// <summary>
    /// Because this reuses the relay client's development URL, ResolveEnvironment treats any base
    /// URL on that host as development.
    /// </summary>
    public static readonly Uri DevelopmentUrl = PresenceRelayClient.DevelopmentUrl;

    public static readonly Uri ProductionUrl = new("https://api.shop.example");

    /// <summary>
    /// VisibleOffers keeps this order in its result; only the yearly entry sets a Badge, and each
    /// ProductId needs a non-blank entry in the active price table to be shown.
    /// </summary>
    public static readonly IReadOnlyList<StripeProductOffer> WindowsOffers = new[]
    {
        new StripeProductOffer(ProductMemberYearly, StripeProductKind.Subscription, "按年 Pro", "$16.99 / 年", "7 天免费试用，到期按年续费", "7 天免费试用"),
        new StripeProductOffer(ProductMemberMonthly, StripeProductKind.Subscription, "按月 Pro", "$3.99 / 月", "按月续费，解锁全部桌面家具与进阶玩法"),
        new StripeProductOffer(ProductMemberLifetime, StripeProductKind.Lifetime, "终身 Pro", "$45.99", "一次买断，永久有效"),
        new StripeProductOffer(ProductCharToto, StripeProductKind.Item, "边牧 Toto", "$4.99", "单件永久解锁，与手机、手表、Mac 同步"),
        new StripeProductOffer(ProductChar11, StripeProductKind.Item, "布偶 11", "$4.99", "单件永久解锁，与手机、手表、Mac 同步")
    };

    /// <summary>
    /// A blank value in either table hides that offer in that environment, because TryGetPriceId
    /// rejects whitespace-only IDs.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DevelopmentPrices =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ProductMemberYearly] = "price_1Ufiq3D3Fh3gFucES46WQ76j",
            [ProductMemberMonthly] = "price_1UfiuUD3Fh3gFucElNedYenw",
            [ProductMemberLifetime] = "price_1UfuMXD3Fh3gFucEoVQOMNMM",
            [ProductCharToto] = "price_1UfiuVD3Fh3gFucEsA5Oj1ni",
            [ProductChar11] = "price_1UfiuWD3Fh3gFucEw3tCyZ3D"
        };

    public static readonly IReadOnlyDictionary<string, string> ProductionPrices =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ProductMemberYearly] = "price_1Uft62DWl66R7CE4L0WbXWaA",
            [ProductMemberMonthly] = "price_1Uft7lDWl66R7CE4WGPWfJff",
            [ProductMemberLifetime] = "price_1UfuNtDWl66R7CE43BkEl8IJ",
            [ProductCharToto] = "price_1Uft9pDWl66R7CE4PVu5g2Ut",
            [ProductChar11] = "price_1UftATDWl66R7CE4LaNiLZme"
        };

    /// <summary>
    /// Only the host is compared, ignoring case, so scheme, port and path have no effect; every
    /// other host, including a mistyped one, resolves to Production.
    /// </summary>
    public static StripeEnvironment ResolveEnvironment(Uri baseUrl)
    {
        return string.Equals(baseUrl.Host, DevelopmentUrl.Host, StringComparison.OrdinalIgnoreCase)
            ? StripeEnvironment.Development
            : StripeEnvironment.Production;
    }

    public static IReadOnlyDictionary<string, string> PricesFor(StripeEnvironment env) =>
        env == StripeEnvironment.Production ? ProductionPrices : DevelopmentPrices;

    public static IReadOnlyDictionary<string, string> PricesFor(Uri baseUrl) => PricesFor(ResolveEnvironment(baseUrl));

    /// <summary>当前环境是否至少配置了一个可结账价位。</summary>
    public static bool HasConfiguredPrices(Uri baseUrl) =>
        PricesFor(baseUrl).Values.Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// This succeeds only when the product has a key in the environment's table and the value is
    /// not blank; a missing key leaves priceId null, and a null productId makes the Dictionary
    /// lookup throw.
    /// </summary>
    public static bool TryGetPriceId(string productId, Uri baseUrl, out string priceId)
    {
        var map = PricesFor(baseUrl);
        return map.TryGetValue(productId, out priceId!) && !string.IsNullOrWhiteSpace(priceId!);
    }

    public static bool IsProProduct(string productId) =>
        string.Equals(productId, ProductMemberYearly, StringComparison.Ordinal)
        || string.Equals(productId, ProductMemberMonthly, StringComparison.Ordinal)
        || string.Equals(productId, ProductMemberLifetime, StringComparison.Ordinal);

    public static bool IsSingleItemProduct(string productId) =>
        string.Equals(productId, ProductCharToto, StringComparison.Ordinal)
        || string.Equals(productId, ProductChar11, StringComparison.Ordinal);

    /// <summary>
    /// Any product that is not a single item counts as available, so Pro IDs pass through. For
    /// items, a shelved pet, a null or empty catalog, or an ID absent from the catalog all mean
    /// unavailable; otherwise the first case-insensitive match's Available flag decides.
    /// </summary>
    public static bool IsSingleItemAvailable(string productId, IReadOnlyList<FishCatalogItem>? fishCatalog)
    {
        if (!IsSingleItemProduct(productId))
            return true;
        if (Desk.PetLineup.IsShelved(productId))
            return false;
        if (fishCatalog is null || fishCatalog.Count == 0)
            return false;
        foreach (var item in fishCatalog)
        {
            if (string.Equals(item.Id, productId, StringComparison.OrdinalIgnoreCase))
                return item.Available;
        }

        return false;
    }

    /// <summary>
    /// This returns the error rather than throwing it, and null means checkout may proceed. A Pro
    /// user buying any Pro plan gets already_pro, an unavailable item gets item_unavailable, Pro
    /// users may still buy items, and a null productId matches neither check.
    /// </summary>
    public static StripeStoreException? ValidateCheckoutEligibility(
        string? productId,
        bool isPro,
        IReadOnlyList<FishCatalogItem>? fishCatalog)
    {
        if (IsProProduct(productId) && isPro)
            return new StripeStoreException(StripeStoreErrorKind.InvalidRequest, null,
                "already_pro", WinL10n.Get("store.errAlreadyPro"));
        if (IsSingleItemProduct(productId) && !IsSingleItemAvailable(productId, fishCatalog))
            return new StripeStoreException(StripeStoreErrorKind.InvalidRequest, null,
                "item_unavailable", WinL10n.Get("store.errItemUnavailable"));
        return null;
    }

    /// <summary>当前环境 catalog 中可购买的 SKU；生产未配 prod 价时为空。</summary>
    public static IReadOnlyList<StripeProductOffer> VisibleOffers(Uri baseUrl, IReadOnlyList<FishCatalogItem>? fishCatalog)
    {
        // With no price configured at all, this returns an empty list at once; the per-offer check
        // below would drop every offer anyway.
        if (!HasConfiguredPrices(baseUrl))
            return Array.Empty<StripeProductOffer>();

        var list = new List<StripeProductOffer>(WindowsOffers.Count);
        foreach (var offer in WindowsOffers)
        {
            // For example, if production has a blank monthly price, the yearly, lifetime and two
            // item offers remain, and the item offers are then filtered by the catalog.
            if (!TryGetPriceId(offer.ProductId, baseUrl, out _))
                continue;
            if (offer.Kind == StripeProductKind.Item && !IsSingleItemAvailable(offer.ProductId, fishCatalog))
                continue;
            list.Add(offer);
        }

        return list;
    }

    /// <summary>
    /// <c>checkout.stripe.com</c> 上的 HTTPS 绝对 URL。
    /// 校验 <c>rawUrl</c> 与 <c>uri</c> 自构造同一主机。
    /// </summary>
    public static bool IsAllowedCheckoutUrl(string rawUrl, out Uri? uri) =>
        IsAllowedStripeHostUrl(rawUrl, "checkout.stripe.com", out uri);

    public static bool IsAllowedBillingPortalUrl(string rawUrl, out Uri? uri) =>
        IsAllowedStripeHostUrl(rawUrl, "billing.stripe.com", out uri);

    /// <summary>
    /// The checks run cheapest first. An ordinal prefix test rejects other schemes, other hosts,
    /// case variants and hosts that merely begin with the expected name. Parsing then confirms the
    /// scheme and host, and rejects user info and non-default ports. uri stays null on every false
    /// return.
    /// </summary>
    private static bool IsAllowedStripeHostUrl(string rawUrl, string expectedHost, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(rawUrl))
            return false;

        var expectedPrefix = "https://" + expectedHost + "/";
        if (!rawUrl.StartsWith(expectedPrefix, StringComparison.Ordinal))
            return false;

        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme != Uri.UriSchemeHttps)
            return false;
        if (!string.Equals(parsed.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrEmpty(parsed.UserInfo))
            return false;
        if (!parsed.IsDefaultPort)
            return false;

        uri = parsed;
        return true;
    }
}
