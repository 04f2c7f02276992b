/*
 * Sizes and positions the onboarding window within a work area given in logical coordinates.
 * ResolveWindowSize clamps the work area minus padding between fixed minimums and maximums. Origin
 * centers the window horizontally and anchors its center 54% of the way down the work area. When
 * the window cannot fit with margins, Origin falls back to fitting it within the bare area, and if
 * even that fails it centers the window horizontally and pins it to the top. PetLineup, which is
 * also in this file, filters ids recognized by IsTotoOrEleven out of catalog and event lists when
 * hiding is on.
 */
namespace FenvoLia.Core.Desk;

/// <summary>論理座標の作業領域の矩形（左上＋幅高さ）。</summary>
public readonly record struct WorkAreaRect(double Left, double Top, double Width, double Height);

/// <summary>ウィンドウ左上（論理座標）。</summary>
public readonly record struct WindowOrigin(double Left, double Top);

/// <summary>起動ウェルカム/セットアップ窓の基準配置。</summary>
public static class OnboardingWindowPlacement
{
    /// <summary>
    /// The window's vertical center sits at this fraction of the work-area height, slightly below
    /// the middle.
    /// </summary>
    public const double VerticalAnchorFromTop = 0.54;

    public const double EdgeMargin = 16;

    public const double MaxWindowWidth = 780;

    public const double MaxWindowHeight = 680;

    public const double MinWindowWidth = 620;

    public const double MinWindowHeight = 560;

    /// <summary>
    /// Example: a 1366×768 work area gives min(780, max(620, 1302)) = 780 wide and min(680,
    /// max(560, 704)) = 680 high. A 600-high area would still get 560, because the minimum wins
    /// over the available space.
    /// </summary>
    public const double WorkAreaSizePadding = 64;

    /// <summary>作業領域に合わせたオンボーディング窓の論理サイズ。</summary>
    public static (double Width, double Height) ResolveWindowSize(double workWidth, double workHeight) =>
    (
        Math.Round(
            Math.Min(
                MaxWindowWidth,
                Math.Max(MinWindowWidth, workWidth - WorkAreaSizePadding)),
            MidpointRounding.AwayFromZero),
        Math.Round(
            Math.Min(
                MaxWindowHeight,
                Math.Max(MinWindowHeight, workHeight - WorkAreaSizePadding)),
            MidpointRounding.AwayFromZero));

    /// <summary>
    /// 作業領域に対する左上座標を返す（左右は中央、上下は仕様の縦アンカー）。
    /// 余白を確保できない場合は作業領域内に収め、それも無理なら中央（縦は上端）に置く。
    /// </summary>
    public static WindowOrigin Origin(
        double windowWidth,
        double windowHeight,
        WorkAreaRect workArea,
        double margin = EdgeMargin)
    {
        // Negative sizes and margins are treated as 0, so the clamp bounds below stay well-formed.
        var ww = Math.Max(0, windowWidth);
        var wh = Math.Max(0, windowHeight);
        var areaWidth = Math.Max(0, workArea.Width);
        var areaHeight = Math.Max(0, workArea.Height);
        var m = Math.Max(0, margin);
        var workRight = workArea.Left + areaWidth;
        var workBottom = workArea.Top + areaHeight;

        // Example: an area at left 0 that is 1920 wide with a 780-wide window gives (1920 − 780) ×
        // 0.5 = 570.
        var centeredLeft = Math.Round(
            workArea.Left + (areaWidth - ww) * 0.5,
            MidpointRounding.AwayFromZero);
        var safeLeftMin = workArea.Left + m;
        var safeLeftMax = workRight - m - ww;

        double left;
        if (safeLeftMin <= safeLeftMax)
        {
            // The margin fits on both sides, so the centered position is only moved if it would
            // breach a margin.
            left = Math.Clamp(centeredLeft, safeLeftMin, safeLeftMax);
        }
        else if (ww <= areaWidth)
        {
            // The window fits, but not with margins, so it is kept inside the bare work area.
            left = Math.Clamp(centeredLeft, workArea.Left, workRight - ww);
        }
        else
        {
            // The window is wider than the area, so it stays centered and overhangs both sides
            // equally.
            left = centeredLeft;
        }

        // Example: a work area at top 0 that is 1040 high with a 680-high window gives 561.6 − 340
        // = 221.6, rounded to 222, which lies within the safe range of 16..344.
        var anchoredTop = Math.Round(
            workArea.Top + areaHeight * VerticalAnchorFromTop - wh * 0.5,
            MidpointRounding.AwayFromZero);
        var safeTopMin = workArea.Top + m;
        var safeTopMax = workBottom - m - wh;

        double top;
        if (safeTopMin <= safeTopMax)
        {
            top = Math.Clamp(anchoredTop, safeTopMin, safeTopMax);
        }
        else if (wh <= areaHeight)
        {
            // Without room for margins, this fallback uses plain vertical centering instead of the
            // 0.54 anchor.
            top = Math.Clamp(
                Math.Round(
                    workArea.Top + (areaHeight - wh) * 0.5,
                    MidpointRounding.AwayFromZero),
                workArea.Top,
                workBottom - wh);
        }
        else
        {
            // The window is taller than the area, so its top edge is pinned to the work-area top.
            top = workArea.Top;
        }

        return new WindowOrigin(left, top);
    }

    /// <summary>
    /// Convenience overload that packs loose numbers into a WorkAreaRect.
    /// </summary>
    public static WindowOrigin Origin(
        double windowWidth,
        double windowHeight,
        double workLeft,
        double workTop,
        double workWidth,
        double workHeight,
        double margin = EdgeMargin) =>
        Origin(
            windowWidth,
            windowHeight,
            new WorkAreaRect(workLeft, workTop, workWidth, workHeight),
            margin);
}

/// <summary>
/// <see cref="HidesV1ShelvedPets"/> を <c>false</c> にすると、
/// ピッカー・イベント行の経路でも棚上げペットが表示される
/// （判定は <see cref="IsShelved"/> に寄せてください）。
/// </summary>
public static class PetLineup
{
    /// <summary>v1 の既定ペット選定では トト も イレブン も表示しない。</summary>
    public static readonly bool HidesV1ShelvedPets = true;

    /// <summary>
    /// Strips an optional "coming." prefix in any letter case, then matches either a canonical
    /// character item id or "eleven"; for example, "Coming.eleven" gives true.
    /// </summary>
    public static bool IsTotoOrEleven(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        var trimmed = id.Trim();
        if (trimmed.StartsWith("coming.", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed["coming.".Length..];
        }

        return FenvoLia.Core.Fish.FishCatalogDefaults.CanonicalCharacterItemId(trimmed) is not null ||
               string.Equals(trimmed, "eleven", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsShelved(string? id) => IsShelved(id, HidesV1ShelvedPets);

    public static bool IsShelved(string? id, bool hide) => hide && IsTotoOrEleven(id);

    public static IReadOnlyList<Fish.FishCatalogItem> VisibleFishCatalog(
        IReadOnlyList<Fish.FishCatalogItem> catalog) =>
        VisibleFishCatalog(catalog, HidesV1ShelvedPets);

    public static IReadOnlyList<Fish.FishCatalogItem> VisibleFishCatalog(
        IReadOnlyList<Fish.FishCatalogItem> catalog,
        bool hide)
    {
        // A null catalog is returned unchanged; filtering returns a new list and leaves the input
        // untouched.
        if (hide && catalog is not null)
        {
            return catalog.Where(i => !IsTotoOrEleven(i.Id)).ToList();
        }

        return catalog;
    }

    public static IReadOnlyList<Fish.FishEventProgress> VisibleEvents(
        IReadOnlyList<Fish.FishEventProgress> events) =>
        VisibleEvents(events, HidesV1ShelvedPets);

    public static IReadOnlyList<Fish.FishEventProgress> VisibleEvents(
        IReadOnlyList<Fish.FishEventProgress> events,
        bool hide)
    {
        if (!hide)
        {
            return events;
        }

        // Events are filtered by their RewardItem, not by their own id.
        return events.Where(e => !IsTotoOrEleven(e.RewardItem)).ToList();
    }
}
