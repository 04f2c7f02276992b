/*
 * Names three desktop icon styles with explicit values zero to two.
 */
namespace FenvoLia.Core.Desk;

/// <summary>桌面图标样式。</summary>
public enum DesktopIconStyle
{
    Paw = 0,
    Near = 1,
    ActivePet = 2
}
