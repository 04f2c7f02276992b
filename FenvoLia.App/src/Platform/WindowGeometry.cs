using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace FenvoLia.App.Platform;

/// <summary>
/// Where the top-level app windows are on screen, in DIPs (physical pixels divided by the scale
/// the caller passes). Bounds are the visible frame from DWM, without the invisible resize border.
/// </summary>
internal static class WindowGeometry
{
    /// <summary>One app window in a <see cref="Visible"/> snapshot.</summary>
    public readonly record struct Win(nint Handle, Rect Bounds);

    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x80, WsExTransparent = 0x20, WsExAppWindow = 0x40000;
    private const uint GwOwner = 4;
    private const int DwmwaExtendedFrameBounds = 9, DwmwaCloaked = 14;
    private const int DwmCloakedShell = 0x2;

    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int GetWindowTextLengthW(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out NativeRect value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);

    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        [PreserveSig] int IsWindowOnCurrentVirtualDesktop(nint hwnd, out int onCurrent);
    }

    private static IVirtualDesktopManager? _desktops;

    /// <summary>
    /// The app windows a mochi could stand on, front to back: visible, not minimized or cloaked,
    /// not a tool, click-through, untitled or shell window, with a non-empty frame.
    /// </summary>
    public static List<Win> Visible(double scale)
    {
        var list = new List<Win>();
        EnumWindows((h, _) =>
        {
            if (IsAppWindow(h) && Frame(h, scale) is { } b) list.Add(new Win(h, b));
            return true;
        }, 0);
        return list;
    }

    /// <summary>The window's frame now; null when it is gone, hidden, minimized or cloaked.</summary>
    public static Rect? BoundsOf(nint hwnd, double scale) =>
        hwnd != 0 && IsWindow(hwnd) && IsWindowVisible(hwnd) && !IsIconic(hwnd) && Cloak(hwnd) == 0 ? Frame(hwnd, scale) : null;

    public static bool IsMinimized(nint hwnd) => hwnd != 0 && IsIconic(hwnd);

    /// <summary>True when the shell hides the window because it sits on another virtual desktop.</summary>
    public static bool IsCloakedOnOtherDesktop(nint hwnd)
    {
        if (hwnd == 0 || (Cloak(hwnd) & DwmCloakedShell) == 0) return false;
        try
        {
            _desktops ??= (IVirtualDesktopManager)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a"))!)!;
            return _desktops.IsWindowOnCurrentVirtualDesktop(hwnd, out int on) != 0 || on == 0;
        }
        catch (COMException) { return true; }
    }

    /// <summary>Does any window of the snapshot overlap <paramref name="rect"/> (DIPs)?</summary>
    public static bool IsCoveredByAnyAppWindow(Rect rect, List<Win> wins)
    {
        foreach (var w in wins)
        {
            var overlap = Rect.Intersect(rect, w.Bounds);
            if (!overlap.IsEmpty && overlap.Width > 0 && overlap.Height > 0) return true;
        }
        return false;
    }

    /// <summary>The desktop and taskbar windows, which are not app windows.</summary>
    internal static bool IsShell(nint hwnd)
    {
        if (hwnd == GetShellWindow()) return true;
        var name = new StringBuilder(64);
        GetClassNameW(hwnd, name, name.Capacity);
        return name.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    // The Alt+Tab rule: unowned or flagged as an app window, and no tool window.
    private static bool IsAppWindow(nint h)
    {
        if (!IsWindowVisible(h) || IsIconic(h) || Cloak(h) != 0 || GetWindowTextLengthW(h) == 0 || IsShell(h)) return false;
        long ex = GetWindowLongPtrW(h, GwlExStyle);
        if ((ex & WsExTransparent) != 0) return false;
        if ((ex & WsExAppWindow) != 0) return true;
        return (ex & WsExToolWindow) == 0 && GetWindow(h, GwOwner) == 0;
    }

    private static int Cloak(nint h) => DwmGetWindowAttribute(h, DwmwaCloaked, out int c, sizeof(int)) == 0 ? c : 0;

    private static Rect? Frame(nint h, double scale)
    {
        if (DwmGetWindowAttribute(h, DwmwaExtendedFrameBounds, out NativeRect r, Marshal.SizeOf<NativeRect>()) != 0
            && !GetWindowRect(h, out r)) return null;
        if (r.Right <= r.Left || r.Bottom <= r.Top) return null;
        double k = scale > 0 ? scale : 1;
        return new Rect(r.Left / k, r.Top / k, (r.Right - r.Left) / k, (r.Bottom - r.Top) / k);
    }
}
