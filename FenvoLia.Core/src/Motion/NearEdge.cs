/*
 * Plans a fall off a desktop edge near an anchor x. It picks the screen under the anchor, or the
 * nearest one, and takes its closer side. That side is flipped when it borders another screen and
 * the opposite side does not. Edge, offscreen and takeoff x come from that side and are scaled by
 * body length, and the floor is the screen bottom. The stop x is the anchor when there is no tree.
 * With a tree, the stop sits beside the branch edge only when the gap to the screen edge is wide
 * enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvoLia.Core.Motion;

/// <summary>Logical desktop slice (DIP), left-inclusive / right-exclusive.</summary>
public readonly record struct ScreenSpan(double Left, double Right, double Bottom);

/// <summary>Near-edge fall plan.</summary>
public sealed record EdgePlan(
    EdgeSide Side,
    ScreenSpan Screen,
    double EdgeX,
    double OffscreenX,
    double FloorY,
    double? StopX,
    double TakeoffX);

/// <summary>
/// Builds a near-edge fall from cursor context and expression size.
/// Multi-monitor seam off-ramp + tree-branch cap; single-screen fallback.
/// </summary>
public static class NearEdge
{
    /// <summary>
    /// Screens count as neighbours when one's edge lies within 2 DIP of the other's opposite edge.
    /// </summary>
    private const double SeamTolerance = 2.0;
    /// <summary>
    /// Example: with bodyLen 100 and a right edge at 1920, takeoff is 1920 − 35 = 1885.
    /// </summary>
    private const double TakeoffInsetBodies = 0.35;

    /// <param name="tree">Treetop outer branch edges (DIP) when the fall is on a tree.</param>
    public static EdgePlan Plan(
        IReadOnlyList<ScreenSpan> screens,
        double anchorX,
        double bodyLen,
        (double LeftEdge, double RightEdge)? tree = null)
    {
        if (screens.Count == 0)
        {
            throw new ArgumentException("no screens", nameof(screens));
        }

        var screen = At(screens, anchorX);
        // The record struct compares by value, so a second span with identical bounds is also
        // skipped as "self".
        var hasLeftNeighbor = screens.Any(s => s != screen && Math.Abs(s.Right - screen.Left) < SeamTolerance);
        var hasRightNeighbor = screens.Any(s => s != screen && Math.Abs(s.Left - screen.Right) < SeamTolerance);

        // An anchor exactly midway goes to the left side.
        var side = (anchorX - screen.Left) <= (screen.Right - anchorX)
            ? EdgeSide.Left
            : EdgeSide.Right;
        // A side facing a seam is swapped for the outer side. When both sides or neither have
        // neighbours, the nearer side stays.
        if (side == EdgeSide.Left && hasLeftNeighbor && !hasRightNeighbor)
        {
            side = EdgeSide.Right;
        }
        else if (side == EdgeSide.Right && hasRightNeighbor && !hasLeftNeighbor)
        {
            side = EdgeSide.Left;
        }

        var outward = side == EdgeSide.Left ? -1.0 : 1.0;
        var edgeX = side == EdgeSide.Left ? screen.Left : screen.Right;
        var offscreenX = edgeX + outward * MotionParams.EdgeOffscreenBodies * bodyLen;
        var takeoffX = edgeX - outward * TakeoffInsetBodies * bodyLen;

        double? stopX;
        if (tree is { } treePair)
        {
            var treeEdge = side == EdgeSide.Left ? treePair.LeftEdge : treePair.RightEdge;
            // Null means no stop when the branch is too close to the screen edge.
            stopX = Math.Abs(edgeX - treeEdge) >= MotionParams.NearEdgeOuterGapBodies * bodyLen
                ? treeEdge + outward * MotionParams.NearEdgeStopBesideBodies * bodyLen
                : (double?)null;
        }
        else
        {
            stopX = anchorX;
        }

        return new EdgePlan(side, screen, edgeX, offscreenX, screen.Bottom, stopX, takeoffX);
    }

    /// <summary>Screen containing x, else nearest by edge distance.</summary>
    public static ScreenSpan At(IReadOnlyList<ScreenSpan> screens, double x)
    {
        foreach (var spanScreen in screens)
        {
            if (x >= spanScreen.Left && x < spanScreen.Right)
            {
                return spanScreen;
            }
        }

        // Ties keep list order because OrderBy is stable. Plan rejects an empty list before
        // reaching here.
        return screens
            .OrderBy(s => Math.Min(Math.Abs(x - s.Left), Math.Abs(x - s.Right)))
            .First();
    }
}
