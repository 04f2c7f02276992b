/*
 * Holds every typing-layer tunable in one value struct that can be built from built-in defaults or
 * from the current MotionParams values. FromMotionParams reads the static MotionParams each time
 * it is called and clamps each value to a range before storing it. Callers that reload settings
 * therefore get a new snapshot on each call, and an existing instance never changes.
 */
using System;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Hot-reloadable tunables for <see cref="TypingLayersStateMachine"/>, read from <see cref="MotionParams"/>.
/// </summary>
public readonly record struct TypingLayerParams(
    bool TypingLayersEnabled = true,
    double TypingTailTypingRate = 0.9,
    double TypingTailPauseRate = 0.35,
    double TypingTailIdleRate = 0.25,
    double TypingTailDampingTauSeconds = 0.25,
    double TypingTailPauseRampSeconds = 1.2,
    double TypingTailIdleAfterSeconds = 8,
    double TypingTailBurstRate = 2.0,
    double TypingTailBurstDurationSeconds = 0.35,
    double TypingTailBurstCooldownSeconds = 2.0,
    int TypingTailBurstKeysPerSecond = 7,
    double TypingTailMicroRate = 1.6,
    double TypingTailMicroDurationSeconds = 0.4,
    double TypingHeadDriftRate = 0.42,
    double TypingHeadGlanceCooldownSeconds = 6.0,
    double TypingHeadHalfLidWakeSeconds = 0.2,
    double TypingBlinkFastTypingScale = 1.5,
    double TypingBlinkDoubleChance = 0.2,
    double TypingBlinkDurationSeconds = 0.34,
    double IdleBlinkMinSeconds = 2.5,
    double IdleBlinkMaxSeconds = 6.0,
    double IdleMicroMinSeconds = 8.0,
    double IdleMicroMaxSeconds = 20.0)
{
    /// <summary>
    /// The arguments are positional and repeat the constructor defaults in declaration order, so a
    /// changed default or a reordered parameter has to be matched here.
    /// </summary>
    public static TypingLayerParams Default => new(
        true, 0.9, 0.35, 0.25, 0.25, 1.2, 8, 2.0, 0.35, 2.0, 7, 1.6, 0.4,
        0.42, 6.0, 0.2, 1.5, 0.2, 0.34, 2.5, 6.0, 8.0, 20.0);

    /// <summary>
    /// Builds a new snapshot on each call, so a hot-reloaded MotionParams value takes effect the
    /// next time this runs.
    /// </summary>
    public static TypingLayerParams FromMotionParams()
    {
        // The flag is true from 0.5 upward, so 0.4 turns the layers off. Rates are clamped to
        // fixed bands and durations get small positive floors. Burst keys per second are rounded
        // with Math.Round's default to-even rule and floored at 2, so 6.5 gives 6 and 7.5 gives 8.
        // Each Max value is raised to at least its floored Min, so a blink min of 3 and max of 2
        // gives a max of 3, and a min of 0.2 becomes 0.5.
        return new TypingLayerParams(
            TypingLayersEnabled: MotionParams.TypingLayersEnabled >= 0.5,
            TypingTailTypingRate: Math.Clamp(MotionParams.TypingTailTypingRate, 0.05, 2.5),
            TypingTailPauseRate: Math.Clamp(MotionParams.TypingTailPauseRate, 0.05, 2.5),
            TypingTailIdleRate: Math.Clamp(MotionParams.TypingTailIdleRate, 0.05, 2.5),
            TypingTailDampingTauSeconds: Math.Max(0.04, MotionParams.TypingTailDampingTauSeconds),
            TypingTailPauseRampSeconds: Math.Max(0.05, MotionParams.TypingTailPauseRampSeconds),
            TypingTailIdleAfterSeconds: Math.Max(1.0, MotionParams.TypingTailIdleAfterSeconds),
            TypingTailBurstRate: Math.Clamp(MotionParams.TypingTailBurstRate, 0.5, 2.5),
            TypingTailBurstDurationSeconds: Math.Max(0.05, MotionParams.TypingTailBurstDurationSeconds),
            TypingTailBurstCooldownSeconds: Math.Max(0.2, MotionParams.TypingTailBurstCooldownSeconds),
            TypingTailBurstKeysPerSecond: Math.Max(2, (int)Math.Round(MotionParams.TypingTailBurstKeysPerSecond)),
            TypingTailMicroRate: Math.Clamp(MotionParams.TypingTailMicroRate, 0.5, 2.5),
            TypingTailMicroDurationSeconds: Math.Max(0.05, MotionParams.TypingTailMicroDurationSeconds),
            TypingHeadDriftRate: Math.Clamp(MotionParams.TypingHeadDriftRate, 0.1, 2.5),
            TypingHeadGlanceCooldownSeconds: Math.Max(0.5, MotionParams.TypingHeadGlanceCooldownSeconds),
            TypingHeadHalfLidWakeSeconds: Math.Max(0.05, MotionParams.TypingHeadHalfLidWakeSeconds),
            TypingBlinkFastTypingScale: Math.Max(1.0, MotionParams.TypingBlinkFastTypingScale),
            TypingBlinkDoubleChance: Math.Clamp(MotionParams.TypingBlinkDoubleChance, 0.0, 1.0),
            TypingBlinkDurationSeconds: Math.Clamp(MotionParams.TypingBlinkDurationSeconds, 0.25, 0.45),
            IdleBlinkMinSeconds: Math.Max(0.5, MotionParams.IdleBlinkMinSeconds),
            IdleBlinkMaxSeconds: Math.Max(Math.Max(0.5, MotionParams.IdleBlinkMinSeconds), MotionParams.IdleBlinkMaxSeconds),
            IdleMicroMinSeconds: Math.Max(1.0, MotionParams.IdleMicroMinSeconds),
            IdleMicroMaxSeconds: Math.Max(Math.Max(1.0, MotionParams.IdleMicroMinSeconds), MotionParams.IdleMicroMaxSeconds));
    }
}
