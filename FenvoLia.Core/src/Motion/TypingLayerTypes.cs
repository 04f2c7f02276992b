/*
 * Defines the typing layer's value types: a timestamped event with its log line, a per-step result
 * of tail and head positions plus events, and a seeded pseudo-random generator.
 */
using System;
using System.Collections.Generic;

namespace FenvoLia.Core.Motion;

public readonly record struct TypingLayerEvent(string Kind, string Detail, double Timestamp)
{
    public string LogLine => string.IsNullOrEmpty(Detail)
        ? $"typingLayer: {Kind} t={Timestamp:F3}"
        : $"typingLayer: {Kind} t={Timestamp:F3} {Detail}";
}

public readonly record struct TypingLayerStepResult(
    int TailFrame,
    double TailCursor,
    double TailRate,
    int HeadFrame,
    double HeadCursor,
    TypingHeadMode HeadMode,
    bool AtRejoinExit,
    IReadOnlyList<TypingLayerEvent> Events);

public struct TypingLayerRng
{
    public ulong State { get; private set; }

    public TypingLayerRng(ulong seed = 0x77747970696E6701UL)
    {
        // A zero seed is replaced by a fixed nonzero constant.
        State = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
    }

    public ulong NextUInt64()
    {
        // SplitMix64 step: advance the state by a fixed increment, then scramble it with
        // xor-shifts and multiplies.
        State += 0x9E3779B97F4A7C15UL;
        var z = (State ^ (State >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Keeps the top 53 bits and scales by 2^-53, giving [0, 1).
    /// </summary>
    public double NextUnit() => (NextUInt64() >> 11) * (1.0 / 9007199254740992.0);

    public double NextRange(double lo, double hi)
    {
        // Reversed bounds are swapped, so NextRange(5, 2) draws from [2, 5).
        var a = Math.Min(lo, hi);
        var b = Math.Max(lo, hi);
        return a + (b - a) * NextUnit();
    }
}
