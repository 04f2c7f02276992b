using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace FenvoLia.App.Platform;

/// <summary>
/// The peak meter (WASAPI AudioMeterInformation) of the default playback device, which the pet's
/// audio reactions listen to. With no playback device the meter is absent and holds nothing.
/// </summary>
internal sealed class SystemAudioMeter : IDisposable
{
    private readonly MMDeviceEnumerator? _enumerator;
    private readonly MMDevice? _device;
    private readonly AudioMeterInformation? _meter;

    public SystemAudioMeter()
    {
        try
        {
            _enumerator = new MMDeviceEnumerator();
            if (_enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device))
            {
                _device = device;
                _meter = device.AudioMeterInformation;
            }
        }
        catch (COMException e)
        {
            ProbeLog.Write("audio meter unavailable: " + e.Message);
        }
    }

    /// <summary>The playback peak level now, 0..1; 0 without a device or when it cannot be read.</summary>
    public double Peak
    {
        get
        {
            try { return _meter?.MasterPeakValue ?? 0; }
            catch (COMException) { return 0; }
        }
    }

    public void Dispose()
    {
        _meter?.Dispose();
        _device?.Dispose();
        _enumerator?.Dispose();
    }
}
