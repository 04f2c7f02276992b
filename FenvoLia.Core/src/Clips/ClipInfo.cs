/*
 * Holds one clip's size, timing, anchor and optional per-frame data, and derives values clamped to
 * the clip's frame range so out-of-range frames never index past an array. Absent optional data
 * gives neutral results: scale 1, floor lift 0, walk distance 0.
 */
namespace FenvoLia.Core.Clips;

public sealed record ClipInfo(
    string Id,
    string File,
    int Frames,
    int Fps,
    int Width,
    int Height,
    double AnchorX,
    double FootY,
    bool NativeFacingLeft = false,
    int? TakeoffFrame = null,
    int? HoldFrame = null,
    int? LandFrame = null,
    double[]? FrameScale = null,
    WalkInfo? Walk = null,
    IReadOnlyDictionary<string, ClipSegment>? Segments = null,
    int[]? Exits = null,
    int? ScrubCenter = null,
    int TrimStart = 0,
    double? FullEndOffsetX = null,
    double? FullEndOffsetY = null,
    int? ActiveStart = null,
    int? ActiveEnd = null,
    string? EndTailSide = null,
    int? LiftoffFrame = null,
    int? TouchdownFrame = null,
    int? ApexFrame = null,
    int? CrouchStartFrame = null,
    int? PushoffStartFrame = null,
    FootTrackInfo? FootTrack = null,
    int? SettleStartFrame = null,
    double? SettleStartOffsetX = null,
    bool EndsInSit = false,
    double? ClipRisePx = null,
    string? StartHub = null,
    string? EndHub = null,
    bool Loop = false,
    double? TargetRate = null,
    bool PendingReview = false,
    string? LibraryVersion = null,
    FloorClampInfo? LandingFloorClamp = null,
    int? MirrorSwapFrame = null)
{
    /// <summary>
    /// A clip counts as v5 either through its version string, compared case-insensitively, or when
    /// both hubs are set, even with no version.
    /// </summary>
    public bool IsV5 =>
        string.Equals(LibraryVersion, "v5", StringComparison.OrdinalIgnoreCase)
        || (StartHub != null && EndHub != null);

    public bool HasLandingFloorClamp =>
        LandingFloorClamp?.LiftPx is { Length: > 0 };

    public double EffectiveV5Rate =>
        FenvoLia.Core.Motion.V5MotionCatalog.ClampPlaybackRate(TargetRate ?? 1, 1);

    public int EffectiveActiveStart =>
        Math.Clamp(ActiveStart ?? 0, 0, Math.Max(0, Frames - 1));

    /// <summary>
    /// The end is never below the start, and both become 0 when Frames is 0; for example, Frames 10
    /// with ActiveEnd null gives 9, while ActiveStart 4 with ActiveEnd 2 gives 4.
    /// </summary>
    public int EffectiveActiveEnd =>
        Math.Clamp(ActiveEnd ?? Math.Max(0, Frames - 1), EffectiveActiveStart, Math.Max(0, Frames - 1));

    public double LandingFloorClampLiftPx(double frame) =>
        LandingFloorClamp?.SampleLift(frame) ?? 0;

    public double ScaleAt(int frame)
    {
        if (FrameScale is not { Length: > 0 } s)
            return 1.0;
        // Frames past the table reuse its last entry and negative frames its first.
        return s[Math.Clamp(frame, 0, s.Length - 1)];
    }

    public double WalkDistance(int from, int to)
    {
        if (Walk is not { Cycle: > 0 } w || from < 0 || to < 0) return 0;
        // Frames is preferred, and the length of the Dx array is used only when Frames is not
        // positive.
        int n = Frames > 0 ? Frames : w.Dx.Length;
        if (n <= 0) return 0;
        int f1 = Math.Clamp(from, 0, n - 1), f2 = Math.Clamp(to, 0, n - 1);
        // When to precedes from, the count wraps around the loop: with n 10, from 8 and to 2 it
        // covers 10 - 8 + 2 = 4 frames, times Cycle / n; equal frames give 0.
        return ((f2 >= f1 ? f2 - f1 : n - f1 + f2) * (w.Cycle / n));
    }
}
