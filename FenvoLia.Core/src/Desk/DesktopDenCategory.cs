/*
 * Names the eight desk den categories, implicitly numbered from zero.
 */
namespace FenvoLia.Core.Desk;

/// <summary>桌面窝分类。</summary>
public enum DesktopDenCategory
{
    Pets,
    Trees,
    Mats,
    Accessories,
    Festival,
    Wands,
    Today,
    Settings
}
