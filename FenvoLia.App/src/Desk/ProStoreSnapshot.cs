/*
 * Groups pairing, Pro status, Stripe entitlement, owned items and store offers into one immutable
 * record.
 */
using FenvoLia.Core.Fish;
using FenvoLia.Core.Store;
using System.Collections.Generic;

namespace FenvoLia.App.Desk;

/// <summary>
/// Fish and FishCatalog default to null, so callers can leave them out.
/// </summary>
internal sealed record ProStoreSnapshot(
    bool IsPaired,
    bool IsPro,
    StripeProEntitlement StripePro,
    IReadOnlyList<string> OwnedItems,
    bool HasConfiguredPrices,
    IReadOnlyList<StripeProductOffer> VisibleOffers,
    FishDisplayState? Fish = null,
    IReadOnlyList<FishCatalogItem>? FishCatalog = null);
