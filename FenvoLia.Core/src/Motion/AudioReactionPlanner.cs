/*
 * Turns a per-frame audio peak into a reaction: a one-off startle when a loud spike jumps well
 * above a smoothed baseline, or a side-to-side tilt once mid-level sound has lasted long enough.
 * Sample must be called every frame with real elapsed time, because it advances the baseline, the
 * music and silence timers, the sway phase and the tilt. Reset restores the starting state.
 */
namespace FenvoLia.Core.Motion;

public readonly record struct AudioReactionOutput(
    AudioReactionKind Kind,
    double SwayTiltDegrees);

public sealed class AudioReactionPlanner
{
    public const double StartlePeakThreshold = 0.56;
    public const double StartleDeltaOverBaseline = 0.32;
    public const double StartleCooldownSeconds = 18.0;
    public const double MusicMinPeak = 0.07;
    public const double MusicMaxPeak = 0.52;
    public const double MusicSustainSeconds = 3.5;
    public const double MaxMusicTiltDegrees = 1.8;
    public const double SilenceDecayDelaySeconds = 1.2;

    private double _lastStartleAt = double.NegativeInfinity;
    private double _baseline;
    private double _musicAccumSeconds;
    private double _silenceSeconds;
    private double _swayPhase;
    private double _currentTilt;

    public AudioReactionOutput Sample(double peak01, double nowSeconds, double dtSeconds)
    {
        var peak = double.IsFinite(peak01) ? Math.Clamp(peak01, 0.0, 1.0) : 0.0;
        var dt = double.IsFinite(dtSeconds) ? Math.Clamp(dtSeconds, 0.0, 1.0) : 0.0;
        var now = double.IsFinite(nowSeconds) ? nowSeconds : 0;

        // 指數移動平均追蹤背景基線。
        var baselineLocal = _baseline;
        // The alpha grows with dt but stays within 0.02–0.25. At dt = 0.016 it is 0.0224, so one
        // frame moves the baseline about 2% toward the peak.
        var baselineAlpha = Math.Clamp(dt * 1.4, 0.02, 0.25);
        _baseline = baselineLocal + (baselineAlpha * (peak - baselineLocal));

        // The test uses the baseline from before this frame, so a spike does not dilute its own
        // delta. With a baseline of 0.10 and a peak of 0.60 the delta is 0.50, which is a startle
        // unless one fired in the last 18 s.
        if (peak >= StartlePeakThreshold &&
            peak - baselineLocal >= StartleDeltaOverBaseline &&
            now - _lastStartleAt >= StartleCooldownSeconds)
        {
            _lastStartleAt = now;
            _musicAccumSeconds = 0;
            _silenceSeconds = 0;
            _currentTilt = 0.0;
            return new AudioReactionOutput(AudioReactionKind.StartleSpike, 0.0);
        }

        if (peak is >= MusicMinPeak and <= MusicMaxPeak)
        {
            _silenceSeconds = 0.0;
            _musicAccumSeconds += dt;
        }
        else if (peak < MusicMinPeak)
        {
            _silenceSeconds += dt;
            if (_silenceSeconds > SilenceDecayDelaySeconds)
            {
                _musicAccumSeconds = 0.0;
            }
        }
        else
        {
            // A peak above the music band that is not a startle only clears the silence timer, and
            // music time neither grows nor resets.
            _silenceSeconds = 0.0;
        }

        // Sway needs 3.5 s of accumulated band-level sound, and more than 1.2 s of quiet sends the
        // tilt back to decay.
        if (_musicAccumSeconds < MusicSustainSeconds || _silenceSeconds > SilenceDecayDelaySeconds)
        {
            // 音樂節奏停歇時目標 0°，每幀逐步衰減殘存角度，避免硬切抖動。
            if (Math.Abs(_currentTilt) > 0.01)
            {
                // At dt = 0.016 the factor is 0.904 per frame, and a dt of 1/6 s or more zeroes
                // the tilt at once.
                var retreat = Math.Max(0.0, 1.0 - Math.Clamp(dt * 6.0, 0.05, 1.0));
                _currentTilt *= retreat;
                if (Math.Abs(_currentTilt) <= 0.01)
                {
                    _currentTilt = 0.0;
                }
            }
            else
            {
                _currentTilt = 0.0;
            }

            return new AudioReactionOutput(AudioReactionKind.None, _currentTilt);
        }

        _swayPhase += dt * 5.2;
        if (_swayPhase > 628.3185307179587)
        {
            _swayPhase -= 628.3185307179587;
        }

        var intensity = Math.Clamp(
            (peak - MusicMinPeak) / Math.Max(0.01, MusicMaxPeak - MusicMinPeak),
            0.0,
            1.0);
        // The ramp starts at 0.25 at the sustain point and reaches 1.0 about 0.45 s later. At full
        // ramp a peak of 0.295 (intensity 0.5) gives a target of 1.8 × 0.725 = 1.305°.
        var ramp = Math.Clamp((_musicAccumSeconds - MusicSustainSeconds) / 0.6 + 0.25, 0.25, 1.0);
        var targetTilt = MaxMusicTiltDegrees * (0.45 + (0.55 * intensity)) * ramp;
        var swayTilt = Math.Clamp(
            Math.Sin(_swayPhase) * targetTilt,
            -MaxMusicTiltDegrees,
            MaxMusicTiltDegrees);

        // 每幀平滑趨近 sway 目標角度，換向時不把舊角度歸零，避免閃爍與抖動。
        var swayAlpha = Math.Clamp(dt * 8.0, 0.10, 1.0);
        _currentTilt = Math.Clamp(
            _currentTilt + ((swayTilt - _currentTilt) * swayAlpha),
            -MaxMusicTiltDegrees,
            MaxMusicTiltDegrees);

        return new AudioReactionOutput(AudioReactionKind.RhythmSway, _currentTilt);
    }

    public void Reset()
    {
        _baseline = 0.0;
        _lastStartleAt = double.NegativeInfinity;
        _musicAccumSeconds = 0.0;
        _silenceSeconds = 0.0;
        _swayPhase = 0.0;
        _currentTilt = 0.0;
    }
}
