using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace FenvoLia.App.Platform;

/// <summary>
/// One process-wide D3D/DXGI device manager.
///
/// The manager is created once, provisioned with a video-enabled D3D device
/// (and multithread-protected), and lives for the whole process.
/// </summary>
internal static class GpuDecode
{
    /// <summary>
    /// Gate serializes creation; _tried makes it a one-time attempt so a failure is not retried.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _tried;
    private static IMFDXGIDeviceManager? _manager;
    /// <summary>
    /// Raw COM pointer to the D3D11 device handed to the manager, held for the process lifetime.
    /// </summary>
    private static nint _device;

    /// <summary>Why GPU decode is off. Set once.</summary>
    public static string Status { get; private set; } = "not tried";

    /// <summary>The shared manager, built on the first call; null when GPU decode is off.</summary>
    public static IMFDXGIDeviceManager? Manager()
    {
        lock (Gate)
        {
            if (_tried) return _manager;
            _tried = true;
            try
            {
                int hr = D3D11CreateDevice(0, D3D_DRIVER_TYPE_HARDWARE, 0,
                    D3D11_CREATE_DEVICE_BGRA_SUPPORT | D3D11_CREATE_DEVICE_VIDEO_SUPPORT, 0, 0,
                    D3D11_SDK_VERSION, out _device, out _, out var context);
                if (hr < 0) return Off($"D3D11CreateDevice 0x{hr:X8}");
                if (context != 0) Marshal.Release(context);
                if (Marshal.QueryInterface(_device, IID_ID3D10Multithread, out var mt) >= 0)
                {
                    VTable<SetMultithreadProtectedFn>(mt, 5)(mt, 1);
                    Marshal.Release(mt);
                }
                hr = MFCreateDXGIDeviceManager(out var token, out var manager);
                if (hr < 0) return Off($"MFCreateDXGIDeviceManager 0x{hr:X8}");
                hr = VTable<ResetDeviceFn>(manager, 7)(manager, _device, token);
                if (hr < 0)
                {
                    Marshal.Release(manager);
                    return Off($"ResetDevice 0x{hr:X8}");
                }
                _manager = new IMFDXGIDeviceManager(manager);
                Status = "on";
            }
            catch (Exception ex) { return Off(ex.Message); }
            return _manager;
        }
    }

    private static IMFDXGIDeviceManager? Off(string why)
    {
        Status = why;
        if (_device != 0) { Marshal.Release(_device); _device = 0; }
        return null;
    }

    /// <summary>The COM method at <paramref name="slot"/> of <paramref name="obj"/>'s vtable.</summary>
    private static T VTable<T>(nint obj, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size));

    // ID3D10Multithread::SetMultithreadProtected and IMFDXGIDeviceManager::ResetDevice.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetMultithreadProtectedFn(nint self, int protect);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ResetDeviceFn(nint self, nint device, uint resetToken);

    // Drivers and flags of the classic D3D11 C API, which is what
    // mfplat's MFCreateDXGIDeviceManager is documented to accept a device through.
    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    /// <summary>
    /// BGRA support is needed for devices that share surfaces with Direct2D/WPF-style formats;
    /// video support is required for hardware decode.
    /// </summary>
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800;
    private const uint D3D11_SDK_VERSION = 7;
    /// <summary>
    /// Queried from the device to switch on multithread protection, since Media Foundation may use
    /// it from its own threads.
    /// </summary>
    private static readonly Guid IID_ID3D10Multithread =
        new("9B7E4E00-342C-4106-A19F-4F2704F689F0");

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    private static extern int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint levels, uint sdkVersion, out nint device, out int level, out nint context);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager")]
    private static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint manager);
}
