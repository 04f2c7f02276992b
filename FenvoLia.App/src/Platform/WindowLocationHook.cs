using System.Runtime.InteropServices;

namespace FenvoLia.App.Platform;

/// <summary>
/// Raises <see cref="LocationChanged"/> when one attached window moves or resizes, through an
/// out-of-context WinEvent hook on that window's thread. Attach and Detach on a thread with a message loop.
/// </summary>
internal sealed class WindowLocationHook : IDisposable
{
    private const uint EventObjectLocationChange = 0x800B;
    private const uint WinEventOutOfContext = 0x0000;
    private const int ObjIdWindow = 0;

    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")] private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    // Held in a field so the collector never frees the callback the hook calls into.
    private readonly WinEventProc _proc;
    private nint _hook, _window;

    public event Action? LocationChanged;

    public WindowLocationHook() => _proc = OnEvent;

    public void Attach(nint hwnd)
    {
        Detach();
        if (hwnd == 0) return;
        uint tid = GetWindowThreadProcessId(hwnd, out uint pid);
        if (tid == 0) return;
        _window = hwnd;
        // Hooking only the window's own process and thread keeps other windows' moves from waking us.
        _hook = SetWinEventHook(EventObjectLocationChange, EventObjectLocationChange, 0, _proc, pid, tid, WinEventOutOfContext);
    }

    public void Detach()
    {
        if (_hook != 0) UnhookWinEvent(_hook);
        _hook = 0;
        _window = 0;
    }

    public void Dispose() => Detach();

    // Carets and child objects also report location changes; only the window itself counts.
    private void OnEvent(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hook == _hook && hwnd == _window && idObject == ObjIdWindow && idChild == 0) LocationChanged?.Invoke();
    }
}
