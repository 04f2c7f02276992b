/*
 * Immutable record of one overlay moment: the viewport edges, element rectangles and pet foot
 * position are required, while the selection, cursor, click, input-timing and privacy signals take
 * defaults.
 */
namespace FenvoLia.Core.Motion;

using System;
using System.Collections.Generic;
/// <summary>Web 覆盖层物理快照（逻辑坐标，与 DPI 无关）。</summary>
public sealed record WebPageSnapshot(
    double ViewportLeft,
    double ViewportTop,
    double ViewportRight,
    double ViewportBottom,
    IReadOnlyList<WebElementRect> Elements,
    WebGeoPoint PetFoot,
    double PetSize = 104,
    WebElementRect? SelectionRect = null,
    double SelectionStableSeconds = 0,
    WebGeoPoint? CursorPoint = null,
    WebGeoPoint? LastClickPoint = null,
    double SecondsSinceLastClick = 999,
    double SecondsSinceUserInput = 0,
    double SecondsSinceTyping = 0,
    double ScrollOnlyReadingSeconds = 0,
    double RecentScrollDeltaY = 0,
    WebElementRect? PerchedOnTextLine = null,
    bool IsBlockedByPrivacyOrFocus = false,
    bool IsSecureInputFocused = false,
    bool BodyTypingWatchActive = false,
    bool HasVisualSlicePermission = false)
{
    /// <summary>
    /// Clamped at zero, so an inverted viewport (left 100, right 80) gives width 0 instead of -20;
    /// height follows the same rule.
    /// </summary>
    public double ViewportWidth => Math.Max(0, ViewportRight - ViewportLeft);
    public double ViewportHeight => Math.Max(0, ViewportBottom - ViewportTop);
}
