/*
 * Names festival seasons; None is zero, the enum's default value.
 */
namespace FenvoLia.Core.Festival;

/// <summary>节日季节</summary>
public enum FestivalSeason
{
    None,
    Christmas,
    ChineseNewYear
}
