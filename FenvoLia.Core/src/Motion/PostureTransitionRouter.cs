/*
 * Plans how the pet moves between postures and hubs. PlanHubPath runs a breadth-first search over
 * graph edges whose clips are usable, and PlanJumpCrouchPath joins such legs with catalog edges to
 * reach Crouch. PlanSteps maps posture pairs to fixed action lists, and PlanReversal decides how
 * to unwind an interrupted transition. The class keeps no state of its own, but edge filtering
 * reads V5MotionCatalog.HangClipsEnabled, so toggling that flag changes later plans.
 */
namespace FenvoLia.Core.Motion;

public static class PostureTransitionRouter
{
    public const double TransitionMaxRate = 2.0;
    /// <summary>
    /// Cap on the retract rate that PlanReversal returns.
    /// </summary>
    public const double InterruptMaxRate = 2.5;
    /// <summary>
    /// Fraction of the active span up to which an interrupted transition may play backward; past it
    /// the clip finishes forward.
    /// </summary>
    public const double ReversalMaxForwardProgress = 0.62;
    public const double WalkLandingMaxDuration = 0.2;

    /// <summary>
    /// Every "nothing to do" or "no route" result returns one of these shared instances rather than
    /// a new list.
    /// </summary>
    private static readonly MotionGraphEdge[] EmptyHubPath = Array.Empty<MotionGraphEdge>();
    private static readonly PostureTransitionAction[] StepsEmpty = Array.Empty<PostureTransitionAction>();
    private static readonly PostureTransitionAction[] StepsStandUp = [PostureTransitionAction.StandUp];
    private static readonly PostureTransitionAction[] StepsLoafToStand =
        [PostureTransitionAction.LoafToSit, PostureTransitionAction.StandUp];
    private static readonly PostureTransitionAction[] StepsCurlToStand =
        [PostureTransitionAction.Wake, PostureTransitionAction.StandUp];
    private static readonly PostureTransitionAction[] StepsSitDown =
        [PostureTransitionAction.SitDown];
    private static readonly PostureTransitionAction[] StepsLoafToSit =
        [PostureTransitionAction.LoafToSit];
    private static readonly PostureTransitionAction[] StepsCurlToSit =
        [PostureTransitionAction.Wake];

    /// <summary>
    /// Mirroring holds only before the swap frame. With initialMirror true and swap frame 30, frame
    /// 29 is mirrored and frame 30 is not. If initialMirror is false, or no swap frame is given,
    /// the result is initialMirror.
    /// </summary>
    public static bool EffectiveMirrorHorizontal(
        bool initialMirror,
        int sourceFrame,
        int? mirrorSwapFrame)
    {
        if (!initialMirror || mirrorSwapFrame is not { } swapAt)
            return initialMirror;
        return sourceFrame < swapAt;
    }

    /// <summary>
    /// Builds the edge chain from the current hub to Crouch for a jump in the given direction. It
    /// returns the shared empty list when reduceMotion is set, when already crouching, or when any
    /// needed leg cannot be found.
    /// </summary>
    public static IReadOnlyList<MotionGraphEdge> PlanJumpCrouchPath(
        MotionHub from,
        bool facingRight,
        bool jumpRight,
        IReadOnlySet<string>? availableClipIds = null,
        bool reduceMotion = false)
    {
        if (reduceMotion || from == MotionHub.Crouch)
            return EmptyHubPath;

        var result = new List<MotionGraphEdge>(4);

        // With no availability set, every id passes.
        bool Usable(string id) =>
            availableClipIds is null || V5MotionCatalog.IsClipEnabled(id, availableClipIds);

        // A leg from a hub to itself succeeds and adds nothing. Otherwise the leg is appended, and
        // an empty search result means failure.
        bool Append(MotionHub a, MotionHub b)
        {
            if (a == b)
                return true;
            var leg = PlanHubPath(a, b, availableClipIds);
            result.AddRange(leg);
            return leg.Count > 0;
        }

        var side = jumpRight ? MotionHub.StandR : MotionHub.StandL;

        var current = from;
        // A start that is not standing routes through Sit first.
        if (current is not MotionHub.StandL and not MotionHub.StandR)
        {
            if (!Append(current, MotionHub.Sit))
                return EmptyHubPath;
            // When the pet already faces the jump direction, it crouches straight from Sit and the
            // plan ends there. The edge is mirrored for a left jump.
            if (facingRight == jumpRight && Usable("tr.sitToCrouch"))
            {
                result.Add(new MotionGraphEdge(
                    "tr.sitToCrouch",
                    MotionHub.Sit,
                    MotionHub.Crouch,
                    MirrorHorizontal: !jumpRight));
                return result;
            }
            // Otherwise it stands up on the side it faces. The next Append then moves it to the
            // jump side.
            current = facingRight ? MotionHub.StandR : MotionHub.StandL;
            if (!Append(MotionHub.Sit, current))
                return EmptyHubPath;
        }

        if (!Append(current, side))
            return EmptyHubPath;

        // A left jump prefers the dedicated left-stand crouch edge when the catalog has it.
        if (!jumpRight && Usable("tr.standLToCrouch"))
        {
            if (V5MotionCatalog.TransitionEdge("tr.standLToCrouch", MotionHub.StandL, MotionHub.Crouch) is { } left)
            {
                result.Add(left);
                return result;
            }
        }

        // The right-stand clip is looked up with side as its start. A left jump therefore falls
        // back only if the graph holds that clip from StandL.
        if (!Usable("tr.standRToCrouch") ||
            V5MotionCatalog.TransitionEdge("tr.standRToCrouch", side, MotionHub.Crouch) is not { } right)
        {
            return EmptyHubPath;
        }
        result.Add(right);
        return result;
    }

    /// <summary>
    /// Finds a route with the fewest edges. Among equally short routes, the order of the edges list
    /// decides. Unreachable targets give the empty list.
    /// </summary>
    public static IReadOnlyList<MotionGraphEdge> PlanHubPath(
        MotionHub from,
        MotionHub to,
        IReadOnlySet<string>? availableClipIds = null,
        bool reduceMotion = false,
        IReadOnlyList<MotionGraphEdge>? edges = null)
    {
        if (reduceMotion || from == to)
            return EmptyHubPath;

        var graph = edges ?? V5MotionCatalog.DefaultTransitionEdges;
        var usable = new List<MotionGraphEdge>(graph.Count);
        foreach (var edge in graph)
        {
            // With a set, IsClipEnabled decides. Without one, every edge is kept except
            // pending-review clips, which need HangClipsEnabled.
            if (availableClipIds is not null)
            {
                if (V5MotionCatalog.IsClipEnabled(edge.ClipId, availableClipIds))
                    usable.Add(edge);
            }
            else if (!V5MotionCatalog.PendingReviewIds.Contains(edge.ClipId) || V5MotionCatalog.HangClipsEnabled)
            {
                usable.Add(edge);
            }
        }

        var queue = new Queue<(MotionHub Node, List<MotionGraphEdge> Path)>();
        // A hub is marked visited when first enqueued, so it is reached only by its first
        // (shortest) path. The start is pre-marked so cycles never re-enter it.
        var visited = new HashSet<MotionHub> { from };
        queue.Enqueue((from, new List<MotionGraphEdge>()));

        while (queue.Count > 0)
        {
            var (node, path) = queue.Dequeue();
            foreach (var edge in usable)
            {
                if (edge.StartHub != node || visited.Contains(edge.EndHub))
                    continue;

                // Each branch gets its own copy, so sibling paths never share a list.
                var nextPath = new List<MotionGraphEdge>(path.Count + 1);
                nextPath.AddRange(path);
                nextPath.Add(edge);

                // Returning at discovery keeps the result shortest, because breadth-first order
                // reaches hubs level by level.
                if (edge.EndHub == to)
                    return nextPath;

                visited.Add(edge.EndHub);
                queue.Enqueue((edge.EndHub, nextPath));
            }
        }

        return EmptyHubPath;
    }

    public static bool IsDirectHubSeam(MotionHub? previousEndHub, MotionHub? nextStartHub) =>
        previousEndHub is not null && nextStartHub is not null && previousEndHub == nextStartHub;

    /// <summary>
    /// Checks that each edge starts where the previous one ended. Empty and single-edge lists count
    /// as closed.
    /// </summary>
    public static bool IsClosedHubChain(IReadOnlyList<MotionGraphEdge> edges)
    {
        for (var index = 1; index < edges.Count; index++)
        {
            if (edges[index - 1].EndHub != edges[index].StartHub)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only moves into Stand or Sit from the listed postures have steps. Any other pair, such as
    /// Stand to Loaf, returns the same empty list as a no-op.
    /// </summary>
    public static IReadOnlyList<PostureTransitionAction> PlanSteps(
        PetBasePosture from,
        PetBasePosture to,
        bool reduceMotion = false)
    {
        if (reduceMotion || from == to)
            return StepsEmpty;

        return (from, to) switch
        {
            (PetBasePosture.Sit, PetBasePosture.Stand) => StepsStandUp,
            (PetBasePosture.Loaf, PetBasePosture.Stand) => StepsLoafToStand,
            (PetBasePosture.Curl, PetBasePosture.Stand) => StepsCurlToStand,
            (PetBasePosture.Stand, PetBasePosture.Sit) => StepsSitDown,
            (PetBasePosture.Loaf, PetBasePosture.Sit) => StepsLoafToSit,
            (PetBasePosture.Curl, PetBasePosture.Sit) => StepsCurlToSit,
            _ => StepsEmpty,
        };
    }

    /// <summary>
    /// For example, 0.5 becomes 1.0 and 3.0 becomes 2.0.
    /// </summary>
    public static double ClampTransitionRate(double preferredRate) =>
        Math.Clamp(preferredRate, 1.0, 2.0);

    /// <summary>
    /// Worked example with start 10 and end 60. Frame 35 gives progress 0.5, so the clip reverses
    /// to 10 when reverse playback is allowed. Frame 50 gives 0.8, so it finishes forward. Frame 59
    /// is within 1.5 of the end, so it snaps to 60.
    /// </summary>
    public static PostureReversalDecision PlanReversal(
        double currentFrame,
        int activeStart,
        int activeEnd,
        bool canReversePlayback = true,
        bool isPhysical = false)
    {
        // Physical interruptions jump at once to the raw activeStart, without clamping.
        if (isPhysical)
            return new PostureReversalDecision(PostureReversalKind.Immediate, activeStart, 1.0);

        // Negative starts become 0, and end never falls below start.
        var start = Math.Max(0, activeStart);
        var end = Math.Max(start, activeEnd);
        var clamped = Math.Clamp(currentFrame, start, end);
        // Within 1.5 frames of the start, it snaps back with no animation.
        if (clamped <= start + 1.5)
            return new PostureReversalDecision(PostureReversalKind.Immediate, start, 1.0);

        // Keeps the divisor at least one frame.
        var span = Math.Max(1.0, end - start);
        var progress = (clamped - start) / span;
        var retractRate = Math.Min(InterruptMaxRate, MotionParams.InterruptRetractRate);
        if (canReversePlayback && progress <= ReversalMaxForwardProgress)
        {
            return new PostureReversalDecision(
                PostureReversalKind.ReverseToOrigin,
                start,
                retractRate);
        }

        // Near the end, it snaps forward rather than playing a sliver of the clip.
        if (end - clamped <= 1.5)
            return new PostureReversalDecision(PostureReversalKind.Immediate, end, 1.0);

        return new PostureReversalDecision(
            PostureReversalKind.FinishForward,
            end,
            retractRate);
    }
}
