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
