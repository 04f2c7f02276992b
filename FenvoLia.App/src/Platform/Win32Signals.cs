using System.Runtime.InteropServices;

namespace FenvoLia.App.Platform;

/// <summary>
/// System-wide input and attention signals read by polling: idle time, key and button state,
/// the cursor, and whether the user is in a fullscreen app, a presentation or quiet time.
/// </summary>
internal static class Win32Signals
{
    public const int VK_LBUTTON = 0x01;

    private const int QunsBusy = 2, QunsD3dFullScreen = 3, QunsPresentationMode = 4, QunsQuietTime = 6;
    private const int GwlStyle = -16;
    private const long WsCaption = 0x00C00000;
    private const uint MonitorDefaultToNearest = 2;
    // A change of the last-input time this close after a mouse nudge is put down to the mouse.
    private const double MouseInputWindowSeconds = 0.15;

    [StructLayout(LayoutKind.Sequential)] private struct LastInputInfo { public uint Size; public uint Time; }
    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public uint Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint pt);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);

    private static readonly bool[] Held = new bool[256];
    private static double _scannedAt = double.NaN;
    private static double _mouseAt = double.NegativeInfinity;
    private static uint _keyTick, _nonModifierTick, _inputSeen;

    /// <summary>Seconds since the last keyboard or mouse input anywhere in the session; null when unreadable.</summary>
    public static double? IdleSeconds() =>
        LastInputTick() is { } t ? unchecked((uint)Environment.TickCount - t) / 1000.0 : null;

    public static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>The cursor in physical screen pixels; null when it cannot be read (e.g. on the secure desktop).</summary>
    public static (int X, int Y)? CursorPosPx() => GetCursorPos(out var p) ? (p.X, p.Y) : null;

    /// <summary>
    /// True when presentation settings or an exclusive Direct3D app are on, or another process's
    /// foreground window is fullscreen (the shell's busy state, or a captionless window covering its monitor).
    /// </summary>
    public static bool IsFullscreenOrPresenting()
    {
        int state = SHQueryUserNotificationState(out var s) == 0 ? s : 0;
        if (state is QunsD3dFullScreen or QunsPresentationMode) return true;
        nint fg = GetForegroundWindow();
        if (fg == 0 || WindowGeometry.IsShell(fg)) return false;
        GetWindowThreadProcessId(fg, out uint pid);
        if (pid == (uint)Environment.ProcessId) return false;
        if (state == QunsBusy) return true;
        if ((GetWindowLongPtrW(fg, GwlStyle) & WsCaption) == WsCaption || !GetWindowRect(fg, out var r)) return false;
        var mi = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfoW(MonitorFromWindow(fg, MonitorDefaultToNearest), ref mi)) return false;
        return r.Left <= mi.Monitor.Left && r.Top <= mi.Monitor.Top && r.Right >= mi.Monitor.Right && r.Bottom >= mi.Monitor.Bottom;
    }

    /// <summary>The shell's quiet time: the first hour after a new sign-in or an OS upgrade.</summary>
    public static bool IsQuietTime() => SHQueryUserNotificationState(out var s) == 0 && s == QunsQuietTime;

    /// <summary>
    /// A stamp that changes whenever keyboard input is seen: a key going down, or (with raw mouse
    /// counts, which catch every mouse event) fresh input the mouse does not account for.
    /// <paramref name="now"/> is the caller's clock in seconds.
    /// </summary>
    public static uint PollKeyboardTick(double now, bool mouseNudged, bool rawMouseRegistered)
    {
        ScanKeys(now);
        if (mouseNudged) _mouseAt = now;
        if (LastInputTick() is { } input && input != _inputSeen)
        {
            _inputSeen = input;
            // Without raw counts a small move can slip past the nudge test, so only keys seen down count then.
            if (rawMouseRegistered && now - _mouseAt > MouseInputWindowSeconds) _keyTick = input;
        }
        return _keyTick;
    }

    /// <summary>A stamp that changes when a key other than Ctrl, Shift, Alt or Win goes down.</summary>
    public static uint PollNonModifierKeyboardTick(double now)
    {
        ScanKeys(now);
        return _nonModifierTick;
    }

    private static uint? LastInputTick()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? info.Time : null;
    }

    // Reads every keyboard key once per caller instant (mouse buttons sit below 0x08); a key newly
    // down, or pressed and released since the last read, stamps the last-input time.
    private static void ScanKeys(double now)
    {
        if (now == _scannedAt) return;
        _scannedAt = now;
        uint stamp = LastInputTick() ?? unchecked((uint)Environment.TickCount);
        for (int vk = 0x08; vk < 0xFF; vk++)
        {
            short state = GetAsyncKeyState(vk);
            bool down = (state & 0x8000) != 0;
            if (down && !Held[vk] || (state & 1) != 0)
            {
                _keyTick = stamp;
                if (!IsModifier(vk)) _nonModifierTick = stamp;
            }
            Held[vk] = down;
        }
    }

    private static bool IsModifier(int vk) => vk is >= 0x10 and <= 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;
}
