/*
 * Sizes and places the window within a screen work area, and derives inner layout sizes from the
 * window size. ResolveInitialFrame and ToggleZoomFrame pick a desired size. CenterInWorkArea then
 * passes it through ClampSize and centers it, so every frame obeys the same bounds. ComputeMetrics
 * and ResolveSettingsHeaderMode turn widths into layout values. The methods are static and keep no
 * state.
 */
using System;
using FenvoLia.Core.Settings;

namespace FenvoLia.Core.Desk;

/// <summary>
/// Left and Top are absolute, in the same space as the work-area origin passed in.
/// </summary>
public readonly record struct DenRect(
    double Left,
    double Top,
    double Width,
    double Height);

public readonly record struct DenResponsiveMetrics(
    double StageHeight,
    double SidebarWidth,
    double TileArtHeight,
    double TileWidth);

public static class DesktopWindowLayout
{
    public const double DefaultWidth = 980;
    public const double DefaultHeight = 720;
    public const double MinWidth = 760;
    public const double MinHeight = 560;
    public const double MaxWidth = 1360;
    public const double MaxHeight = 940;
    public const double ScreenMargin = 48;
    public const int CurrentSizeVersion = 2;

    public static (double Width, double Height) ClampSize(
        double rawWidth,
        double rawHeight,
        double workWidth,
        double workHeight)
    {
        // For a 1280x800 work area the caps become 1232x752. A raw 2000x1000 then yields 1232x752,
        // while 980x720 passes through unchanged.
        double availableWidth = Math.Max(MinWidth, workWidth - ScreenMargin);
        double availableHeight = Math.Max(MinHeight, workHeight - ScreenMargin);
        // The upper bound must never fall below the lower bound, since
        // Math.Clamp(value, min, max) throws when max < min.
        double maxWidth = Math.Min(MaxWidth, availableWidth);
        double maxHeight = Math.Min(MaxHeight, availableHeight);
        double width = Math.Round(Math.Clamp(rawWidth, MinWidth, maxWidth));
        double height = Math.Round(Math.Clamp(rawHeight, MinHeight, maxHeight));
        return (width, height);
    }

    public static DenRect CenterInWorkArea(
        double desiredWidth,
        double desiredHeight,
        double workLeft,
        double workTop,
        double workWidth,
        double workHeight)
    {
        var size = ClampSize(desiredWidth, desiredHeight, workWidth, workHeight);
        // If the work area is narrower than MinWidth plus the margin, the clamped size exceeds it
        // and left falls before workLeft. For example, width 760 in a 700-wide area at 0 gives
        // -30.
        double left = Math.Round(workLeft + (workWidth - size.Width) / 2);
        double top = Math.Round(workTop + (workHeight - size.Height) / 2);
        return new DenRect(left, top, size.Width, size.Height);
    }

    public static DenRect ResolveInitialFrame(
        double? savedWidth,
        double? savedHeight,
        double workLeft,
        double workTop,
        double workWidth,
        double workHeight)
    {
        // Both saved values must be present and at least the minimum. A null, NaN or undersized
        // value in either one drops both, and the default 980x720 is used.
        bool hasSaved = savedWidth is >= MinWidth && savedHeight is >= MinHeight;
        double desiredWidth = hasSaved ? savedWidth!.Value : DefaultWidth;
        double desiredHeight = hasSaved ? savedHeight!.Value : DefaultHeight;
        return CenterInWorkArea(
            desiredWidth,
            desiredHeight,
            workLeft,
            workTop,
            workWidth,
            workHeight);
    }

    public static DenRect ToggleZoomFrame(
        double currentWidth,
        double currentHeight,
        double workLeft,
        double workTop,
        double workWidth,
        double workHeight)
    {
        var maxima = ClampSize(MaxWidth, MaxHeight, workWidth, workHeight);
        // A size within 8 units of the largest allowed size in both dimensions counts as zoomed,
        // so the toggle returns to the default size. For a 1920x1080 work area at 0,0, the maximum
        // is 1360x940 at left 280, top 70.
        bool isZoomed = Math.Abs(currentWidth - maxima.Width) <= 8
            && Math.Abs(currentHeight - maxima.Height) <= 8;
        return CenterInWorkArea(
            isZoomed ? DefaultWidth : maxima.Width,
            isZoomed ? DefaultHeight : maxima.Height,
            workLeft,
            workTop,
            workWidth,
            workHeight);
    }

    public static DenResponsiveMetrics ComputeMetrics(
        double windowWidth,
        double windowHeight)
    {
        double width = Math.Max(windowWidth, MinWidth);
        // Takes 30% of the height, kept between 174 and 244. A height of 720 gives 216, and 940
        // gives 244.
        double stageHeight = Math.Round(Math.Clamp(Math.Max(windowHeight, MinHeight) * 0.30, 174, 244));
        double sidebarWidth = Math.Round(Math.Clamp(width * 0.21, 176, 220));
        double tileArtHeight = width >= 1040 ? 132 : 116;
        const double horizontalPadding = 22;
        const double dividerWidth = 1;
        const double stripGap = 14;
        const double tileSlotWidth = 164;
        const double minimumTileWidth = 142;
        const double maximumTileWidth = 200;
        double dividerTotalWidth = horizontalPadding * 2 + dividerWidth;
        double strip = Math.Max(320, width - sidebarWidth - dividerTotalWidth);
        // At least three tiles are laid out even if they no longer fit. At width 980, the sidebar
        // is 206, the strip 729 and the count 4, so the tile width is floor(687 / 4) = 171.
        var count = Math.Max(3, (int)Math.Floor((strip + stripGap) / tileSlotWidth));
        double tileWidth = Math.Floor((strip - (count - 1) * stripGap) / count);
        tileWidth = Math.Clamp(tileWidth, minimumTileWidth, maximumTileWidth);
        return new DenResponsiveMetrics(stageHeight, sidebarWidth, tileArtHeight, tileWidth);
    }

    public static SettingsStickyHeaderMode ResolveSettingsHeaderMode(
        double availableWidth,
        double titleWidth,
        double regularTabsWidth,
        double compactTabsWidth,
        double regularGap = 12,
        double compactGap = 8)
    {
        // NaN, infinite, zero or negative widths get the most conservative mode.
        if (!double.IsFinite(availableWidth) || availableWidth <= 0)
            return SettingsStickyHeaderMode.TwoRowCompactScrollable;
        // Modes are tried in order of preference, and the title counts only in single-row checks.
        // With 600 available, title 200, tabs 420 regular and 360 compact, 632 fails and 568 fits,
        // giving SingleRowCompact.
        if (titleWidth + regularGap + regularTabsWidth <= availableWidth)
            return SettingsStickyHeaderMode.SingleRowRegular;
        if (titleWidth + compactGap + compactTabsWidth <= availableWidth)
            return SettingsStickyHeaderMode.SingleRowCompact;
        if (regularTabsWidth <= availableWidth) return SettingsStickyHeaderMode.TwoRowRegular;
        if (compactTabsWidth <= availableWidth) return SettingsStickyHeaderMode.TwoRowCompact;
        return SettingsStickyHeaderMode.TwoRowCompactScrollable;
    }
}
