/*
 * Catalogs the V5 motion clips and how they map onto the hub graph. Edges are built once from
 * MotionGraphData, and clip availability is gated by the pending-review set and the static
 * HangClipsEnabled flag. Resolve chooses between a V5 clip and a V4 fallback id and produces log
 * text, while ShouldEmitFallbackLog dedupes such text process-wide until ResetFallbackLogDedup.
 * The remaining members are lookup tables and clamps for end frames, playback rates and jump clips
 * by height in body units.
 */
using System.Collections.Concurrent;

namespace FenvoLia.Core.Motion;

/// <summary>
/// TargetRate is always kept within 0.8 to 2.5, so 3.0 is stored as 2.5 and 0.5 as 0.8.
/// </summary>
public readonly record struct MotionGraphEdge(
    string ClipId,
    MotionHub StartHub,
    MotionHub EndHub,
    bool MirrorHorizontal = false,
    double TargetRate = 1.0,
    int? MirrorSwapFrame = null)
{
    public double TargetRate
    {
        get => _targetRate;
        init => _targetRate = Math.Clamp(value, 0.8, 2.5);
    }

    /// <summary>
    /// The field initializer clamps the positional argument, and the init accessor clamps
    /// object-initializer and with-expression values.
    /// </summary>
    private readonly double _targetRate = Math.Clamp(TargetRate, 0.8, 2.5);
}

public readonly record struct V5ClipResolution(
    string RequestedV5Id,
    string ResolvedId,
    bool IsV5,
    string? FallbackLog);

public static class V5MotionCatalog
{
    /// <summary>
    /// Keys are the messages already emitted, and the byte values are unused. TryAdd lets only one
    /// caller win per message, even when callers race.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> EmittedFallbackLogs = new(StringComparer.Ordinal);

    /// <summary>返回 true 表示这条日志文本是首次需要输出；重复文本应被丢弃。</summary>
    public static bool ShouldEmitFallbackLog(string message) => EmittedFallbackLogs.TryAdd(message, 0);

    /// <summary>
    /// Clears the record, so every message may be emitted once again.
    /// </summary>
    public static void ResetFallbackLogDedup() => EmittedFallbackLogs.Clear();

    /// <summary>
    /// Unlocks the PendingReviewIds clips for IsClipEnabled and PlanHubPath.
    /// </summary>
    public static bool HangClipsEnabled { get; set; }

    public static readonly IReadOnlySet<string> PendingReviewIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "hang.loop",
        "hang.climb",
        "hang.drop",
    };

    /// <summary>
    /// Nominal jump height in body units. Up and down clips of the same size share a value, and
    /// other ids give null.
    /// </summary>
    public static double? NominalJumpBodies(string clipId) => clipId switch
    {
        "jump.up.s" or "jump.down.s" => 0.8,
        "jump.up.m" or "jump.down.m" => 1.2,
        "jump.up.l" or "jump.down.l" => 1.6,
        "jump.big" => 1.72,
        _ => null,
    };

    /// <summary>
    /// A narrower range than ClampPlaybackRate.
    /// </summary>
    public static double ClampJumpRate(double targetRate) => Math.Clamp(targetRate, 0.8, 1.25);

    /// <summary>
    /// Built once when the type initializes. An unknown hub name throws InvalidOperationException,
    /// which surfaces as TypeInitializationException on first use. Edges keep the default rate 1.0
    /// and have no swap frame.
    /// </summary>
    public static readonly IReadOnlyList<MotionGraphEdge> DefaultTransitionEdges =
        MotionGraphData.Edges.Select(e =>
        {
            var from = ParseHub(e.From)
                ?? throw new InvalidOperationException($"graph.json edges 含未知枢纽：{e.Clip} {e.From} → {e.To}");
            var to = ParseHub(e.To)
                ?? throw new InvalidOperationException($"graph.json edges 含未知枢纽：{e.Clip} {e.From} → {e.To}");
            return new MotionGraphEdge(e.Clip, from, to, e.Mirror);
        }).ToArray();

    /// <summary>
    /// Linear scan that needs clip id, start and end all to match. It returns the first such edge,
    /// or null.
    /// </summary>
    public static MotionGraphEdge? TransitionEdge(string clipId, MotionHub from, MotionHub to)
    {
        foreach (var edge in DefaultTransitionEdges)
        {
            if (edge.ClipId == clipId && edge.StartHub == from && edge.EndHub == to)
                return edge;
        }
        return null;
    }

    /// <summary>v4 素材 ID 兜底映射。</summary>
    public static readonly IReadOnlyDictionary<string, string> V4FallbackMap =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["idle.sit.a"] = "slowblink",
            ["idle.sit.b"] = "sitidle",
            ["idle.sitTail"] = "sittail",
            ["idle.stand"] = "standidle",
            ["idle.loaf"] = "loafidle",
            ["idle.curl"] = "loaftocurl",
            ["tr.sitToStandR"] = "sittostand",
            ["tr.standRToSit"] = "t5",
            ["tr.standLToSit"] = "standtosit",
            ["tr.sitToLoaf"] = "sittoloaf",
            ["tr.loafToSit"] = "loaftosit",
            ["tr.loafToCurl"] = "loaftocurl",
            ["tr.curlToSit"] = "wake",
            ["tr.turnR2L"] = "t4",
            ["tr.sitToCrouch"] = "sittostand",
            ["tr.standRToCrouch"] = "standidle",
            ["tr.standLToCrouch"] = "standidle",
            ["loco.walkR"] = "walk",
            ["loco.trotR"] = "run",
            ["jump.up.s"] = "j0a",
            ["jump.up.m"] = "j0m",
            ["jump.up.l"] = "j0h",
            ["jump.big"] = "j1",
            ["jump.down.s"] = "j0b",
            ["jump.down.m"] = "j2",
            ["jump.down.l"] = "j2",
            ["fall.air"] = "fallair",
            ["fall.land"] = "fallland",
            ["hang.loop"] = "wh",
            ["hang.climb"] = "wc",
            ["hang.drop"] = "fallair",
            ["act.groom"] = "groom",
            ["act.knead"] = "knead",
            ["act.yawn"] = "yawn",
            ["act.stretch"] = "stretch",
            ["act.lookaround"] = "lookaround",
            ["act.drink"] = "drink",
            ["act.pat"] = "pat",
            ["act.airplane"] = "airplane",
            ["act.backturn"] = "backturn",
            ["act.wake"] = "wake",
            ["act.reach"] = "reach",
            ["act.po"] = "po",
            ["act.wp"] = "wp",
        };

    /// <summary>
    /// Clip-specific frames at which a transition counts as settled, earlier than its active end.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> TransitionSettledExitFrames =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["tr.sitToStandR"] = 138,
            ["tr.turnR2L"] = 56,
            ["tr.standLToCrouch"] = 53,
        };

    /// <summary>
    /// Settled frames for clips that return to sitting. These are read by TransitionEndFrame and
    /// NaturalPlaybackEndFrame.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> SitReturnSettledExitFrames =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["act.lookaround"] = 187,
            ["tr.loafToSit"] = 190,
            ["jump.big"] = 101,
            ["jump.down.s"] = 87,
        };

    /// <summary>
    /// The first table is checked before the second. A settled frame is used only when it appears
    /// in exits and lies before activeEnd. For tr.turnR2L with exits [56] and activeEnd 70 the
    /// result is 56. With null exits it is 70.
    /// </summary>
    public static int TransitionEndFrame(string clipId, int activeEnd, IReadOnlyList<int>? exits)
    {
        if (TransitionSettledExitFrames.TryGetValue(clipId, out var settled) ||
            SitReturnSettledExitFrames.TryGetValue(clipId, out settled))
        {
            if (exits is not null && exits.Contains(settled) && settled < activeEnd)
                return settled;
        }
        return activeEnd;
    }

    /// <summary>
    /// Only the sit-return table applies. For jump.big with exits containing 101, 120 frames give
    /// 101, but 90 frames give 89, since 101 is not below 89. Zero frames give 0.
    /// </summary>
    public static int NaturalPlaybackEndFrame(string clipId, int totalFrames, IReadOnlyList<int>? exits)
    {
        var maxFrame = Math.Max(0, totalFrames - 1);
        if (SitReturnSettledExitFrames.TryGetValue(clipId, out var settled) &&
            exits is not null &&
            exits.Contains(settled) &&
            settled >= 0 &&
            settled < maxFrame)
        {
            return settled;
        }
        return maxFrame;
    }

    /// <summary>
    /// tr.turnR2L always plays at 0.8, whatever target is given. Other clips use the target or the
    /// fallback, clamped.
    /// </summary>
    public static double TransitionRate(string clipId, double? targetRate, double fallback = 1.0) =>
        clipId == "tr.turnR2L"
            ? 0.8
            : ClampPlaybackRate(targetRate ?? fallback);

    /// <summary>
    /// The product is clamped. For example, 2.0 times 1.5 gives 2.5.
    /// </summary>
    public static double ClampPlaybackRate(double targetRate, double multiplier = 1.0) =>
        Math.Clamp(targetRate * multiplier, 0.8, 2.5);

    /// <summary>
    /// Exact, case-sensitive match. Unknown names give null.
    /// </summary>
    public static MotionHub? ParseHub(string raw) => raw switch
    {
        "H-sit" => MotionHub.Sit,
        "H-standR" => MotionHub.StandR,
        "H-standL" => MotionHub.StandL,
        "H-loaf" => MotionHub.Loaf,
        "H-curl" => MotionHub.Curl,
        "H-crouch" => MotionHub.Crouch,
        "H-hang" => MotionHub.Hang,
        "H-fallAir" => MotionHub.FallAir,
        _ => null
    };

    /// <summary>
    /// Pending-review clips stay disabled while HangClipsEnabled is false, even if they are in the
    /// set.
    /// </summary>
    public static bool IsClipEnabled(string clipId, IReadOnlySet<string> availableV5Ids)
    {
        if (PendingReviewIds.Contains(clipId) && !HangClipsEnabled)
            return false;
        return availableV5Ids.Contains(clipId);
    }

    /// <summary>
    /// An enabled clip under V5 resolves to itself. Otherwise an explicit fallback id wins, then
    /// the map entry, then the V5 id unchanged. For example, an unavailable "loco.walkR" under V5
    /// becomes "walk" with log text. Under V4 it becomes "walk" with no log.
    /// </summary>
    public static V5ClipResolution Resolve(
        string v5Id,
        MotionLibraryVersion library,
        IReadOnlySet<string> availableV5Ids,
        string? fallbackV4Id = null)
    {
        if (library == MotionLibraryVersion.V5 && IsClipEnabled(v5Id, availableV5Ids))
            return new V5ClipResolution(v5Id, v5Id, IsV5: true, FallbackLog: null);

        var fallback = fallbackV4Id ?? (V4FallbackMap.TryGetValue(v5Id, out var mapped) ? mapped : v5Id);
        var log = library == MotionLibraryVersion.V5 ? $"v5: fallback {v5Id} -> {fallback}" : null;
        return new V5ClipResolution(v5Id, fallback, IsV5: false, FallbackLog: log);
    }

    /// <summary>
    /// Positive values rise and negative values drop; zero counts as a rise. Each case lists its
    /// clips in order of preference. With no set the first is returned, and with none available the
    /// result is null. A rise of 1.3 prefers jump.up.m, then s, l and big.
    /// </summary>
    public static string? SelectJumpClipId(
        double riseBodies,
        IReadOnlySet<string>? availableV5Ids = null)
    {
        string[] candidates;
        if (riseBodies >= 0)
        {
            candidates = riseBodies switch
            {
                <= 1.0 => ["jump.up.s", "jump.up.m", "jump.up.l", "jump.big"],
                <= 1.4 => ["jump.up.m", "jump.up.s", "jump.up.l", "jump.big"],
                <= 1.65 => ["jump.up.l", "jump.big", "jump.up.m", "jump.up.s"],
                _ => ["jump.big", "jump.up.l", "jump.up.m", "jump.up.s"],
            };
        }
        else
        {
            var drop = -riseBodies;
            candidates = drop switch
            {
                <= 1.0 => ["jump.down.s", "jump.down.m", "jump.down.l"],
                <= 1.4 => ["jump.down.m", "jump.down.s", "jump.down.l"],
                _ => ["jump.down.l", "jump.down.m", "jump.down.s"],
            };
        }

        // Only plain membership is checked here, not IsClipEnabled.
        if (availableV5Ids is null)
            return candidates[0];

        foreach (var id in candidates)
        {
            if (availableV5Ids.Contains(id))
                return id;
        }
        return null;
    }
}
