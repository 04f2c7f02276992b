using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace FenvoLia.App.Platform;

/// A global Win32 hotkey owned by one window.
///
/// Registered against the window's HWND rather than via WPF InputBindings,
/// so the shortcut works with that window neither focused nor visible.
internal sealed class HotKey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;

    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModNoRepeat = 0x4000;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);

    private readonly HwndSource _source;
    private readonly int _id;
    private readonly Action _pressed;

    public bool Registered { get; }

    public HotKey(HwndSource source, int id, uint mods, uint vk, Action pressed)
    {
        _source = source;
        _id = id;
        _pressed = pressed;
        // The hook is added before registering so no WM_HOTKEY can arrive unhandled.
        _source.AddHook(Hook);
        // ModNoRepeat is always added, so holding the keys fires the action once rather than
        // repeatedly.
        Registered = RegisterHotKey(source.Handle, id, mods | ModNoRepeat, vk);
    }

    private nint Hook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // The id filters out other hotkeys registered on the same window.
        if (msg == WM_HOTKEY && w.ToInt32() == _id)
        {
            handled = true;
            _pressed();
        }
        return 0;
    }

    public void Dispose()
    {
        // Unregister only what succeeded; the hook is removed whether or not registration worked.
        if (Registered) UnregisterHotKey(_source.Handle, _id);
        _source.RemoveHook(Hook);
    }
}
