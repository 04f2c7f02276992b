using System.IO;
using System.Media;
using FenvoLia.Core.Desk;

namespace FenvoLia.App.Platform;

/// <summary>
/// Plays the short cue WAVs under <c>Assets/Sounds</c> at the chosen volume, keeping quiet when
/// <see cref="SoundPolicy"/> says so: sound off, a full-screen app or presentation, Windows quiet
/// time, sleep hours or a locked session.
/// </summary>
internal sealed class SoundService : IDisposable
{
    private readonly Func<bool> _enabled;
    private readonly Func<double> _volume;
    private readonly Func<bool> _inSleepHours;
    private readonly Func<bool> _isLocked;
    private SoundPlayer? _player;
    private bool _disposed;

    public SoundService(Func<bool> enabled, Func<double> volume, Func<bool> inSleepHours, Func<bool> isLocked)
    {
        _enabled = enabled;
        _volume = volume;
        _inSleepHours = inSleepHours;
        _isLocked = isLocked;
    }

    /// <summary>
    /// A <paramref name="preview"/> (the settings' listen button) answers only to the on/off switch
    /// and the volume, so the user hears the level being chosen.
    /// </summary>
    public void Play(SoundCueKind kind, bool preview = false)
    {
        if (_disposed) return;
        var volume = _volume();
        var allowed = preview
            ? SoundPolicy.ShouldPlay(_enabled(), volume, false, false, false, false)
            : SoundPolicy.ShouldPlay(_enabled(), volume, Win32Signals.IsFullscreenOrPresenting(),
                Win32Signals.IsQuietTime(), _inSleepHours(), _isLocked());
        if (!allowed) return;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", SoundPolicy.FileNameFor(kind));
        try
        {
            var wav = SoundPolicy.ScalePcm16Wav(File.ReadAllBytes(path), volume);
            // A new cue cuts the one still playing.
            _player?.Stop();
            _player?.Dispose();
            _player = new SoundPlayer(new MemoryStream(wav));
            _player.Play();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ProbeLog.Write($"sound {kind} failed: {e.Message}");
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _player?.Stop();
        _player?.Dispose();
        _player = null;
    }
}
