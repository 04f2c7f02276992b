/*
 * Names ten UI surface kinds, implicitly numbered zero to nine.
 */
namespace FenvoLia.Core.Motion;

public enum UiSurfaceKind
{
    TextLine,
    Tab,
    Button,
    Toolbar,
    Card,
    MediaFrame,
    InputBox,
    TaskbarButton,
    DesktopIcon,
    WindowTitleStrip
}
