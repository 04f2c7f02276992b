/*
 * Two immutable descriptions of a typing head timeline, where each constructor normalizes its
 * inputs so that later code can rely on ordered, in-range frame numbers. TypingHeadSegmentSpec
 * sorts each pair of bounds and clamps its active window, peak and hold into its own From..To
 * range. TypingHeadLayerSpec clamps its neutral band and P2 frame into 0..Frames-1 and keeps up to
 * five optional segments as they were passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Shared clip-relative model for the P1-only blink / glance / half-lid overlay used on the typing head timeline.
/// </summary>
public sealed class TypingHeadSegmentSpec
{
    public int From { get; }
    public int To { get; }
    public int ActiveStart { get; }
    public int ActiveEnd { get; }
    public int PeakFrame { get; }
    public IReadOnlyList<int> Exits { get; }
    public int? HoldFrom { get; }
    public int? HoldTo { get; }

    public TypingHeadSegmentSpec(int from, int to, int activeStart, int activeEnd, int? peakFrame = null, IReadOnlyList<int>? exits = null, int? holdFrom = null, int? holdTo = null)
    {
        // Swapped bounds are put in order, so from 12 and to 4 give From 4 and To 12.
        var segFrom = Math.Min(from, to);
        var segTo = Math.Max(from, to);
        From = segFrom;
        To = segTo;
        ActiveStart = Math.Clamp(activeStart, segFrom, segTo);
        // The lower clamp bound is ActiveStart, so the window can never be reversed; with a
        // segment of 0..10, activeStart 7 and activeEnd 3 both become 7.
        ActiveEnd = Math.Clamp(activeEnd, ActiveStart, segTo);
        // Without an explicit peak, integer division takes the midpoint of the active window, so
        // 3..8 gives 5; an explicit peak is clamped to the whole segment instead.
        PeakFrame = peakFrame is { } explicitPeak ? Math.Clamp(explicitPeak, segFrom, segTo) : (ActiveStart + ActiveEnd) / 2;
        // A null or empty exit list falls back to the two segment ends.
        Exits = exits is { Count: > 0 } ? exits : new[] { segFrom, segTo };
        // A hold is kept only when both ends are given; otherwise HoldFrom and HoldTo stay null.
        if (holdFrom is { } hf && holdTo is { } ht)
        {
            var holdA = Math.Min(hf, ht);
            var holdB = Math.Max(hf, ht);
            HoldFrom = Math.Clamp(holdA, segFrom, segTo);
            HoldTo = Math.Clamp(holdB, HoldFrom.Value, segTo);
        }
    }
}

/// <summary>
/// One typing-layer head timeline: P1 neutral band + optional P1-only reactive segments.
/// </summary>
public sealed class TypingHeadLayerSpec
{
    public double Fps { get; }
    public int Frames { get; }
    public int NeutralFrom { get; }
    public int NeutralTo { get; }
    /// <summary>Neutral id to hold on P2 during reactive segments (P2 frames are always neutral).</summary>
    public int P2NeutralFrame { get; }
    public bool HasP2Acting { get; }
    public TypingHeadSegmentSpec? Blink { get; }
    public TypingHeadSegmentSpec? Blink2 { get; }
    public TypingHeadSegmentSpec? GlanceDown { get; }
    public TypingHeadSegmentSpec? GlanceScreen { get; }
    public TypingHeadSegmentSpec? HalfLid { get; }

    public TypingHeadLayerSpec(
        double fps = 30,
        int frames = 1,
        int neutralFrom = 0,
        int neutralTo = 0,
        int p2NeutralFrame = 0,
        bool hasP2Acting = false,
        TypingHeadSegmentSpec? blink = null,
        TypingHeadSegmentSpec? blink2 = null,
        TypingHeadSegmentSpec? glanceDown = null,
        TypingHeadSegmentSpec? glanceScreen = null,
        TypingHeadSegmentSpec? halfLid = null)
    {
        // Both values are floored at 1, so Frames - 1 is at least 0 and the Math.Clamp calls below
        // always get min <= max.
        Fps = Math.Max(1, fps);
        Frames = Math.Max(1, frames);
        // With 10 frames, neutralFrom 12 and neutralTo 3 give nFrom 3 and nTo 9.
        var nFrom = Math.Clamp(Math.Min(neutralFrom, neutralTo), 0, Frames - 1);
        var nTo = Math.Clamp(Math.Max(neutralFrom, neutralTo), nFrom, Frames - 1);
        NeutralFrom = nFrom;
        NeutralTo = nTo;
        P2NeutralFrame = Math.Clamp(p2NeutralFrame, 0, Frames - 1);
        HasP2Acting = hasP2Acting;
        Blink = blink;
        Blink2 = blink2;
        GlanceDown = glanceDown;
        GlanceScreen = glanceScreen;
        HalfLid = halfLid;
    }
}
