/*
 * Defines the JSON shapes for a spend call and its result, a tracker that keeps one request id per
 * item while retries use the same expected price, and catalog lookup helpers. A caller takes an id
 * from GetOrCreate, sends it in a FishSpendRequest, then passes the outcome to Finish. An Offline
 * outcome keeps the id so the next retry sends the same one. FindItem searches a server catalog
 * first and falls back to the built-in Items; FindAvailableServerItem searches only the server
 * catalog.
 */
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Fish;

public sealed record FishSpendRequest(
    [property: JsonPropertyName("item")] string Item,
    [property: JsonPropertyName("expect")] int Expect,
    [property: JsonPropertyName("requestId")] string RequestId);

public sealed record FishSpendResponse(
    [property: JsonPropertyName("item")] string Item = "",
    [property: JsonPropertyName("spent")] int Spent = 0,
    [property: JsonPropertyName("duplicate")] bool Duplicate = false,
    [property: JsonPropertyName("wallet")] FishWallet? Wallet = null,
    [property: JsonPropertyName("owned")] IReadOnlyList<string>? Owned = null);

public sealed record FishSpendResult(
    FishSpendOutcomeKind Kind,
    FishSpendResponse? Response = null,
    int? NewPrice = null,
    string? Detail = null);

/// <summary>Keeps idempotency request ids stable while the same purchase is retried.</summary>
public sealed class FishSpendRequestTracker
{
    /// <summary>
    /// Keyed by item id, ignoring case; each entry stores the expected price its id was made for,
    /// so a changed price starts a new request.
    /// </summary>
    private readonly Dictionary<string, (int Expect, string RequestId)> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    public string GetOrCreate(string itemId, int expect)
    {
        // An id is reused only when the expected price matches. For example, retrying an item at
        // 30 returns the same id, while asking for it at 45 replaces the entry with a fresh id.
        if (_pending.TryGetValue(itemId, out var existing) && existing.Expect == expect)
            return existing.RequestId;

        var id = Guid.NewGuid().ToString("D");
        _pending[itemId] = (expect, id);
        return id;
    }

    public void Finish(string itemId, FishSpendOutcomeKind outcome)
    {
        // Offline keeps the entry so the next attempt resends the same id; every other outcome
        // drops it.
        if (outcome == FishSpendOutcomeKind.Offline)
            return;
        _pending.Remove(itemId);
    }

    public void Reset() => _pending.Clear();
}

public static class FishCatalogDefaults
{
    public static readonly IReadOnlyList<FishCatalogItem> Items =
    [
        new FishCatalogItem("char.toto", "character", 300, false),
        new FishCatalogItem("char.11", "character", 300, false),
        new FishCatalogItem("furn.mac.box", "furniture", 30, true),
        new FishCatalogItem("furn.mac.scratcher", "furniture", 30, true),
        new FishCatalogItem("furn.mac.yarn", "furniture", 30, true),
        new FishCatalogItem("furn.mac.bowl", "furniture", 30, true),
        new FishCatalogItem("furn.mac.blanket", "furniture", 30, true),
        new FishCatalogItem("furn.mac.wand1", "furniture", 45, true),
        new FishCatalogItem("furn.mac.wand2", "furniture", 45, true),
        new FishCatalogItem("furn.mac.wand4", "furniture", 45, true),
        new FishCatalogItem("furn.mac.mat1", "furniture", 45, true),
        new FishCatalogItem("furn.mac.mat3", "furniture", 45, true),
        new FishCatalogItem("furn.mac.tree2", "furniture", 60, true),
        new FishCatalogItem("furn.mac.tree3", "furniture", 60, true),
        new FishCatalogItem("furn.mac.tree4", "furniture", 60, true),
    ];

    public static string? CanonicalCharacterItemId(string? skinId)
    {
        // Trims and lowercases first, so " Cat.Toto " maps to char.toto; null or an unknown id
        // gives null.
        return skinId?.Trim().ToLowerInvariant() switch
        {
            "cat.toto" or "builtin.toto" or "toto" or "char.toto" => "char.toto",
            "cat.11" or "builtin.11" or "11" or "char.11" => "char.11",
            _ => null,
        };
    }

    /// <summary>
    /// Adds the prefix only when it is missing, ignoring case: "box" becomes furn.mac.box, and
    /// furn.mac.box comes back unchanged.
    /// </summary>
    public static string CanonicalPropItemId(string propId) =>
        propId.StartsWith("furn.mac.", StringComparison.OrdinalIgnoreCase)
            ? propId
            : $"furn.mac.{propId}";

    public static FishCatalogItem? FindAvailableServerItem(string itemId, IReadOnlyList<FishCatalogItem>? serverCatalog)
    {
        if (string.IsNullOrWhiteSpace(itemId) || serverCatalog is null || serverCatalog.Count == 0)
            return null;

        foreach (var item in serverCatalog)
        {
            if (!string.Equals(item.Id, itemId, StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the first matching id counts. An unavailable item or one with a non-positive
            // price returns null without searching further.
            return item.Available && item.Price > 0 ? item : null;
        }

        return null;
    }

    public static int? DisplayPrice(string itemId, IReadOnlyList<FishCatalogItem>? serverCatalog)
    {
        var item = FindItem(itemId, serverCatalog);
        // Zero or negative prices give null rather than a number.
        return item is { Price: > 0 } ? item.Price : null;
    }

    public static FishCatalogItem? FindItem(string itemId, IReadOnlyList<FishCatalogItem>? serverCatalog)
    {
        if (string.IsNullOrWhiteSpace(itemId))
            return null;

        // Server entries take precedence over defaults with the same id; a null server list goes
        // straight to Items.
        if (serverCatalog is not null)
        {
            foreach (var item in serverCatalog)
            {
                if (string.Equals(item.Id, itemId, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
        }

        foreach (var item in Items)
        {
            if (string.Equals(item.Id, itemId, StringComparison.OrdinalIgnoreCase))
                return item;
        }

        return null;
    }
}
