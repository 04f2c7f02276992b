/*
 * Immutable records that describe desktop skins, upcoming pets and tree styles by asset file, with
 * tree perch and ball positions held as U/V values.
 */
namespace FenvoLia.Core.Desk;

public sealed record DesktopSkinOption(
    string Id,
    string DisplayName,
    string AssetFile,
    bool IsFreeDefault,
    bool IsComingSoon = false);

public sealed record ComingSoonPetOption(
    string Id,
    string NameKeyOrLiteral,
    bool IsLiteralName,
    string AssetFile,
    string? CatalogItemId = null);

public sealed record DesktopTreeStyle(
    string Id,
    string DisplayName,
    string AssetFile,
    double Width,
    double Height,
    double PerchTopU,
    double PerchTopV,
    double? PerchMidU = null,
    double? PerchMidV = null,
    string? NoBallFile = null,
    string? BallFile = null,
    double? BallPivotU = null,
    double? BallPivotV = null,
    double? BallRestU = null,
    double? BallRestV = null)
{
    /// <summary>
    /// The rest coordinates are not checked, so a tree counts as interactive even when BallRestU or
    /// BallRestV is null.
    /// </summary>
    public bool HasInteractiveBall =>
        NoBallFile is not null && BallFile is not null && BallPivotU is not null && BallPivotV is not null;
}
