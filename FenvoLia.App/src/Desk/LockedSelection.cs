namespace FenvoLia.App.Desk;

/// <summary>
/// A locked shelf item picked for a fish redeem: the fish catalog id, the name shown, and either a
/// skin id (pets) or a prop kind and id ("tree", "mat", "wand", "accessory").
/// </summary>
internal sealed record LockedSelection(
    string ItemId,
    string DisplayName,
    string? SkinId,
    string? PropKind,
    string? PropId);
