using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace FenvoLia.App.Platform;

/// <summary>
/// Counts mouse events system-wide through Raw Input (WM_INPUT on a message-only window, with
/// RIDEV_INPUTSINK so events arrive while other apps have focus). Even a move too small to shift
/// the cursor is counted. Use from the UI thread.
/// </summary>
internal static class RawMouse
{
    private const int WmInput = 0x00FF;
    private const ushort UsagePageGeneric = 0x01, UsageMouse = 0x02;
    private const uint RidevRemove = 0x00000001, RidevInputSink = 0x00000100;

    [StructLayout(LayoutKind.Sequential)]
    private struct RawInputDevice { public ushort UsagePage, Usage; public uint Flags; public nint Target; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    private static HwndSource? _sink;
    private static int _count;
    private static bool _failed;

    public static bool IsRegistered { get; private set; }

    /// <summary>Registers for raw mouse input when wanted, unregisters when not; repeated calls are cheap.
    /// After a failed registration it is not tried again, and callers go without raw counts.</summary>
    public static void SetWanted(bool wanted)
    {
        if (wanted == IsRegistered || wanted && _failed) return;
        if (wanted)
        {
            // HWND_MESSAGE (-3) as parent makes a message-only window: never shown, still gets WM_INPUT.
            _sink ??= new HwndSource(new HwndSourceParameters("FenvoLiaRawMouse") { ParentWindow = -3, WindowStyle = 0 });
            _sink.AddHook(Hook);
            IsRegistered = Register(RidevInputSink, _sink.Handle);
            if (!IsRegistered) { _failed = true; _sink.RemoveHook(Hook); ProbeLog.Write($"raw mouse: register failed err={Marshal.GetLastWin32Error()}"); }
        }
        else
        {
            Register(RidevRemove, 0);
            _sink?.RemoveHook(Hook);
            IsRegistered = false;
        }
        _count = 0;
    }

    /// <summary>Mouse events since the last call, then starts counting afresh.</summary>
    public static int Take()
    {
        int n = _count;
        _count = 0;
        return n;
    }

    private static bool Register(uint flags, nint target)
    {
        var device = new RawInputDevice { UsagePage = UsagePageGeneric, Usage = UsageMouse, Flags = flags, Target = target };
        return RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RawInputDevice>());
    }

    // Only the mouse is registered, so every WM_INPUT is one mouse event. Left unhandled so
    // DefWindowProc can free the input.
    private static nint Hook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        if (msg == WmInput) _count++;
        return 0;
    }
}
