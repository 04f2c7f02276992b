/*
 * Loads a clip catalog from JSON and decides which clips play for posture changes such as standing
 * up, sitting down, crouching before a jump or moving between posture hubs. Parse builds an
 * id-keyed dictionary and the set of ids flagged as v5. The planners check the global
 * MotionLibrarySwitch and V5MotionCatalog on every call and prefer v5 transition clips that are
 * enabled and present. Otherwise they fall back to older ids such as sittostand, standtosit or t5.
 * Hub routing is delegated to PostureTransitionRouter, and StepsFor turns each returned edge into
 * a step with a frame range, a rate and a facing.
 */
using System.Text.Json;
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Clips;

public readonly record struct StandUpPlan(string ClipId, int FromFrame, int ToFrame, double Rate, bool FacingRight);

/// <summary>
/// IsDedicatedRight is true when PlanSitDown picks tr.standRToSit after walking right, or picks t5;
/// it is false for tr.standLToSit and standtosit.
/// </summary>
public readonly record struct SitDownPlan(
    string ClipId,
    int FromFrame,
    int ToFrame,
    double Rate,
    bool FacingRight,
    bool IsDedicatedRight);

public readonly record struct HubTransitionStep(string ClipId, int FromFrame, int ToFrame, double Rate, bool FacingRight);

public sealed class ClipIndex
{
    /// <summary>
    /// Only the fallback paths of PlanStandUp and PlanSitDown use these defaults, after
    /// ClampTransitionRate. The v5 paths use each clip's EffectiveV5Rate instead.
    /// </summary>
    public const double DefaultStandUpRate = 1.85;
    public const double DefaultSitDownRate = 1.85;

    public double SitPx { get; }
    public IReadOnlyDictionary<string, ClipInfo> Clips { get; }

    /// <summary>Clip ids that have sprite frames (v5 catalog).</summary>
    public IReadOnlySet<string> V5AvailableIds { get; }

    private ClipIndex(double sitPx, IReadOnlyDictionary<string, ClipInfo> clips)
    {
        SitPx = sitPx;
        Clips = clips;
        // Built once from the parsed clips with ordinal comparison. It is the availability set
        // passed to the catalog and router, and an empty set makes the hub planners return
        // nothing.
        V5AvailableIds = new HashSet<string>(
            clips.Values.Where(c => c.IsV5).Select(c => c.Id),
            StringComparer.Ordinal);
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private sealed record Doc(int Version, double SitPx, List<ClipInfo> Clips);

    public static ClipIndex Parse(string json)
    {
        var doc = JsonSerializer.Deserialize<Doc>(json, Json)
            ?? throw new InvalidDataException("clips.json empty");
        // ToDictionary throws on two clips with the same id, so duplicate ids make Parse fail
        // rather than keep one.
        return new ClipIndex(doc.SitPx, doc.Clips.ToDictionary(c => c.Id));
    }

    /// <summary>
    /// Unknown ids give null instead of throwing, and every planner below relies on that to test
    /// whether a clip exists.
    /// </summary>
    public ClipInfo? this[string id] => Clips.TryGetValue(id, out var c) ? c : null;

    /// <summary>
    /// v5 catalog id → actual playable clip id (honours <see cref="MotionLibrarySwitch"/> and sprite
    /// availability). Prefer this over scattering <c>Motion.V5 == "x" ? this["x"] : this[...]</c>.
    /// </summary>
    public ClipInfo? ResolveV5(
        string v5Id,
        string? fallbackV4Id = null,
        Action<string>? log = null)
    {
        var resolution = V5MotionCatalog.Resolve(
            v5Id,
            MotionLibrarySwitch.Current,
            V5AvailableIds,
            fallbackV4Id);

        // A fallback line is logged only if the catalog produced one, the catalog allows emitting
        // it, and a callback was passed.
        if (resolution.FallbackLog is { } logLine
            && V5MotionCatalog.ShouldEmitFallbackLog(logLine)
            && log is not null)
            log(logLine);

        // The resolved id may still be missing from the index, in which case the result is null.
        return this[resolution.ResolvedId];
    }

    /// <summary>
    /// Posture hub inferred from the active clip id; unknown ids resume the sit hub.
    /// </summary>
    public static MotionHub InferMotionHub(string? activeClipId, bool facingRight)
        => activeClipId switch
        {
            "loaftocurl" or "curl" or "tr.loafToCurl" or "idle.curl" => MotionHub.Curl,
            "loaftwitch" or "sittoloaf" or "idle.loaf" or "loafidle" or "tr.sitToLoaf" => MotionHub.Loaf,
            "tr.sitToCrouch" or "tr.standRToCrouch" or "tr.standLToCrouch" => MotionHub.Crouch,
            "hang.loop" or "wh" => MotionHub.Hang,
            "hang.drop" or "fall.air" or "fallair" => MotionHub.FallAir,
            "sittostand" or "idle.stand"
                or "loco.walkR" or "loco.trotR" or "tr.turnR2L"
                or "walk" or "standidle" or "tr.sitToStandR"
                or "w1" or "wl" or "w2" or "run"
                => facingRight ? MotionHub.StandR : MotionHub.StandL,
            _ => MotionHub.Sit,
        };

    /// <summary>
    /// Ordered clip path between two posture hubs (empty if none or flag off).
    /// </summary>
    public IReadOnlyList<HubTransitionStep> PlanHubTransitionSteps(
        MotionHub from,
        MotionHub to,
        bool reduceMotion = false)
    {
        // This gives an empty path when the v5 switch is off or no v5 clips exist, so callers then
        // use the older non-hub plans.
        if (!MotionLibrarySwitch.IsV5 || V5AvailableIds.Count == 0)
            return Array.Empty<HubTransitionStep>();

        var edges = PostureTransitionRouter.PlanHubPath(from, to, V5AvailableIds, reduceMotion, null);
        return StepsFor(edges);
    }

    /// <summary>Clips for the crouch-start before a jump; none when she is already crouched.</summary>
    public IReadOnlyList<HubTransitionStep> PlanJumpCrouchSteps(
        MotionHub from,
        bool facingRight,
        bool jumpRight,
        bool reduceMotion = false,
        bool alreadyCrouched = false)
    {
        if (!MotionLibrarySwitch.IsV5 || V5AvailableIds.Count == 0)
            return Array.Empty<HubTransitionStep>();

        // When alreadyCrouched is set, the route starts from the Crouch hub instead of from.
        var edges = PostureTransitionRouter.PlanJumpCrouchPath(
            alreadyCrouched ? MotionHub.Crouch : from, facingRight, jumpRight, V5AvailableIds, reduceMotion);
        return StepsFor(edges);
    }

    private IReadOnlyList<HubTransitionStep> StepsFor(IReadOnlyList<MotionGraphEdge> edges)
    {
        if (edges.Count == 0)
            return Array.Empty<HubTransitionStep>();

        var steps = new List<HubTransitionStep>(edges.Count);
        foreach (var edge in edges)
        {
            var clip = this[edge.ClipId];
            // One missing clip drops the whole path, so callers never get a partial sequence that
            // would skip a posture.
            if (clip is null)
                return Array.Empty<HubTransitionStep>();
            var rate = V5MotionCatalog.TransitionRate(clip.Id, clip.TargetRate, edge.TargetRate);
            // The step's facing is the inverse of the edge's mirror flag. The end frame comes from
            // the catalog, which can cut the clip short at an exit.
            steps.Add(new HubTransitionStep(
                clip.Id,
                clip.EffectiveActiveStart,
                V5MotionCatalog.TransitionEndFrame(clip.Id, clip.EffectiveActiveEnd, clip.Exits),
                rate,
                !edge.MirrorHorizontal));
        }

        return steps;
    }

    public double SitDownEndShiftPx(bool walkedRight)
    {
        var from = walkedRight ? MotionHub.StandR : MotionHub.StandL;
        // This uses the same hub path a v5 sit-down would play, so the result is 0 when the switch
        // is off or no path exists.
        var steps = PlanHubTransitionSteps(from, MotionHub.Sit);
        var shift = 0d;
        foreach (var step in steps)
        {
            var clip = this[step.ClipId];
            // Only clips whose id starts with "tr." add their end offset, and each one is adjusted
            // for the step's facing.
            if (clip is null || !clip.Id.StartsWith("tr.", StringComparison.Ordinal))
                continue;
            shift += MotionSeamShift.TransitionEndShiftPx(
                clip.FullEndOffsetX,
                step.FacingRight);
        }

        return shift;
    }

    /// <summary>Walk clip — prefers V5 <c>loco.walkR</c> when flag on.</summary>
    public ClipInfo? PreferredWalkClip
    {
        get
        {
            // loco.walkR is used only when the switch is on, the catalog enables it and the index
            // holds it. Otherwise walk is tried, then wl.
            if (MotionLibrarySwitch.IsV5 && V5MotionCatalog.IsClipEnabled("loco.walkR", V5AvailableIds))
            {
                if (this["loco.walkR"] is { } v5Walk)
                    return v5Walk;
            }

            return this["walk"] ?? this["wl"];
        }
    }

    public static bool IsWalkClipId(string? id)
        => id is "loco.walkR" or "loco.trotR" or "wl" or "walk" or "run";

    /// <summary>
    /// v5 stand-up: sit-to-stand rise → <c>tr.turnR2L</c> (only when facing must change).
    /// Does not run standalone <c>loco.turnR2L</c> as an idle turn.
    /// </summary>
    /// <param name="currentFacingRight">Sprite facing before stand-up (often sit-hub right).</param>
    /// <param name="walkRight">Facing after rise — defines <c>tr.turnR2L</c> target.</param>
    public IReadOnlyList<HubTransitionStep> PlanV5StandUpSteps(bool currentFacingRight, bool walkRight)
    {
        // The rise must exist and be flagged IsV5; otherwise the result is empty and callers can
        // use PlanStandUp.
        if (!MotionLibrarySwitch.IsV5 || !V5MotionCatalog.IsClipEnabled("tr.sitToStandR", V5AvailableIds)
            || this["tr.sitToStandR"] is not { IsV5: true } rise)
            return Array.Empty<HubTransitionStep>();

        var steps = new List<HubTransitionStep>(2);
        steps.Add(new HubTransitionStep(
            rise.Id, rise.EffectiveActiveStart,
            V5MotionCatalog.TransitionEndFrame(rise.Id, rise.EffectiveActiveEnd, rise.Exits),
            rise.EffectiveV5Rate,
            currentFacingRight));

        // A second step is added only when the facing must change and a v5 tr.turnR2L exists. Both
        // steps carry the facing from before the turn.
        if (currentFacingRight != walkRight
            && V5MotionCatalog.IsClipEnabled("tr.turnR2L", V5AvailableIds)
            && this["tr.turnR2L"] is { IsV5: true } turn)
        {
            // Beat 1: stand (ended in place). Beat 2: turn toward the walk target.
            steps.Add(new HubTransitionStep(
                turn.Id, turn.EffectiveActiveStart,
                V5MotionCatalog.TransitionEndFrame(turn.Id, turn.EffectiveActiveEnd, turn.Exits),
                V5MotionCatalog.TransitionRate(turn.Id, turn.TargetRate, 1.0),
                currentFacingRight));
        }

        return steps;
    }

    public StandUpPlan? PlanStandUp(bool walkRight, double rate = DefaultStandUpRate)
    {
        // The v5 branch ignores the rate argument and keeps the clip's full active end. Its facing
        // is walkRight itself.
        if (MotionLibrarySwitch.IsV5
            && V5MotionCatalog.IsClipEnabled("tr.sitToStandR", V5AvailableIds)
            && this["tr.sitToStandR"] is { } ris)
            return new StandUpPlan(
                ris.Id, ris.EffectiveActiveStart, ris.EffectiveActiveEnd, ris.EffectiveV5Rate, walkRight);

        if (this["sittostand"] is not { } s)
            return null;
        var r = PostureTransitionRouter.ClampTransitionRate(rate);
        // The fallback clip is given the opposite facing, !walkRight.
        return new StandUpPlan(s.Id, s.EffectiveActiveStart, s.EffectiveActiveEnd, r, !walkRight);
    }

    public SitDownPlan? PlanSitDown(
        bool walkedRight,
        bool? endFacingRight = null,
        double rate = DefaultSitDownRate)
    {
        if (MotionLibrarySwitch.IsV5)
        {
            // After walking left, tr.standLToSit is chosen, facing right unless endFacingRight
            // says otherwise, and never marked dedicated.
            if (!walkedRight
                && V5MotionCatalog.IsClipEnabled("tr.standLToSit", V5AvailableIds)
                && this["tr.standLToSit"] is { } tl)
                return new SitDownPlan(
                    tl.Id, tl.EffectiveActiveStart, tl.EffectiveActiveEnd, tl.EffectiveV5Rate,
                    endFacingRight ?? true, false);

            // tr.standRToSit also serves a walk to the left when the left clip is unavailable, and
            // then it is not marked dedicated.
            if (V5MotionCatalog.IsClipEnabled("tr.standRToSit", V5AvailableIds)
                && this["tr.standRToSit"] is { } tr)
            {
                var facing = endFacingRight ?? walkedRight;
                return new SitDownPlan(
                    tr.Id, tr.EffectiveActiveStart, tr.EffectiveActiveEnd, tr.EffectiveV5Rate,
                    facing, walkedRight);
            }
        }

        bool dedicated;
        ClipInfo? clip;
        // Walk-right sit-down: prefer t5 (dedicated right run). Either way play once toward sit.
        clip = walkedRight ? this["t5"] : null;
        dedicated = clip is not null;
        clip ??= this["standtosit"];
        if (clip is null)
            return null;

        var run = endFacingRight ?? (dedicated || !walkedRight);
        var r = PostureTransitionRouter.ClampTransitionRate(rate);
        return new SitDownPlan(clip.Id, clip.EffectiveActiveStart, clip.EffectiveActiveEnd, r, run, dedicated);
    }
}
