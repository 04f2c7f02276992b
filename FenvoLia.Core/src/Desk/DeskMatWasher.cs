namespace FenvoLia.Core.Desk;

/// <summary>
/// User-visible finish for the desk mat: identifier, display name, art asset and size.
/// </summary>
public sealed record DesktopMatStyle(
    string Id,
    string DisplayName,
    string AssetFile,
    double Width,
    double Height);

/// <summary>
/// User-visible identity for the desktop wand companion: identifier, display name, art asset,
/// size and the normalized pendant anchor (<c>PendantU</c>, <c>PendantV</c>) within the art.
/// </summary>
public sealed record DesktopWandStyle(
    string Id,
    string DisplayName,
    string AssetFile,
    double Width,
    double Height,
    double PendantU,
    double PendantV);

/// <summary>
/// User-visible identity for the pixel cat accessory: identifier, display name, art asset, size
/// and the default normalized horizontal position.
/// </summary>
public sealed record DesktopAccessoryStyle(
    string Id,
    string DisplayName,
    string AssetFile,
    double Width,
    double Height,
    double DefaultNormalizedX);
