/*
 * Names five sticky header modes for settings, numbered zero to four.
 */
namespace FenvoLia.Core.Desk;

/// <summary>Settings 设置页面黏住标题列模式</summary>
public enum SettingsStickyHeaderMode
{
    SingleRowRegular,
    SingleRowCompact,
    TwoRowRegular,
    TwoRowCompact,
    TwoRowCompactScrollable
}
