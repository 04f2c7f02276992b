/*
 * Header layouts, from single-row regular down to the scrollable two-row compact fallback.
 */
namespace FenvoLia.Core.Settings;

public enum SettingsStickyHeaderMode
{
    SingleRowRegular,
    SingleRowCompact,
    TwoRowRegular,
    TwoRowCompact,
    TwoRowCompactScrollable,
}
