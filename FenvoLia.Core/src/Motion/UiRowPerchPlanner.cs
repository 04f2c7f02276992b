/*
 * Computes where a small on-screen character may walk along a horizontal UI surface and what it
 * does next, with every length measured in multiples of the character's size in DIPs ("bodies").
 * An instance carries two pieces of timing state: when the last nearby scan happened and
 * per-window hop cooldowns. The static methods pass a surface through RowSafeBounds to get inset
 * foot limits; PlanRowWalkTarget uses those to choose a walk destination, DecideNextRowAction uses
 * PlanRowWalkTarget to decide between walking, climbing and descending, and ReconcileRowSurface
 * re-finds the current row after the surfaces move.
 */
using System;
using System.Collections.Generic;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Pure helpers for the row / wander-along state machine. These routines keep the fiddly
/// "walk along this shelf vs. move on" math testable without a window manager.
/// </summary>
public sealed class UiRowPerchPlanner
{
    public const double MinScanIntervalSeconds = 5.0;
    public const double MinRowWalkSpanBodies = 1.4;
    public const double RowEdgeMarginBodies = 0.35;
    public const double MinRowWalkDeltaBodies = 0.45;
    public const double RowScrollRescanIntervalSeconds = 1.5;
    public const double MaxRowScrollFollowBodies = 0.65;

    /// <summary>
    /// Negative infinity lets the very first CanScanNearby call succeed.
    /// </summary>
    private double _lastScanAt = Double.NegativeInfinity;
    private readonly Dictionary<long, double> _windowCooldownUntil = new Dictionary<long, double>();

    /// <summary>True when enough time has passed since the last nearby surface scan.</summary>
    public bool CanScanNearby(double nowSeconds, double minIntervalSeconds = MinScanIntervalSeconds)
    {
        // A NaN or infinite time always answers false; a negative interval is treated as 0.
        return Double.IsFinite(nowSeconds) && nowSeconds - _lastScanAt >= Math.Max(0.0, minIntervalSeconds);
    }

    public void RecordNearbyScan(double nowSeconds)
    {
        if (Double.IsFinite(nowSeconds)) _lastScanAt = nowSeconds;
    }

    /// <summary>True while a recently hopped window is still on its cooldown.</summary>
    public bool IsWindowOnCooldown(long windowHandle, double nowSeconds)
    {
        if (!Double.IsFinite(nowSeconds)) return false;
        if (!_windowCooldownUntil.TryGetValue(windowHandle, out double until)) return false;
        return nowSeconds < until;
    }

    public void RecordWindowHop(long windowHandle, double nowSeconds, double cooldownSeconds)
    {
        // Zero or negative cooldowns are ignored, so they cannot shorten an existing cooldown.
        if (!Double.IsFinite(nowSeconds) || !Double.IsFinite(cooldownSeconds) || cooldownSeconds <= 0.0) return;
        _windowCooldownUntil[windowHandle] = nowSeconds + cooldownSeconds;
        // Prune expired entries so the dictionary does not grow without bound.
        if (_windowCooldownUntil.Count <= 24) return;
        // Pruning starts only past 24 entries and removes only expired ones, so the map can stay
        // above 24 while many cooldowns are active.
        var remove = new List<long>();
        foreach (KeyValuePair<long, double> kv in _windowCooldownUntil)
            if (kv.Value <= nowSeconds) remove.Add(kv.Key);
        foreach (long key in remove) _windowCooldownUntil.Remove(key);
    }

    public void Reset()
    {
        _lastScanAt = Double.NegativeInfinity;
        _windowCooldownUntil.Clear();
    }

    /// <summary>Horizontal foot limits for a row walk, inset so the buddy never straddles an edge.</summary>
    public static (double Left, double Right)? RowSafeBounds(UiSurfaceRect surface, double petSizeDip)
    {
        if (!Double.IsFinite(petSizeDip) || petSizeDip <= 0.0
            || !Double.IsFinite(surface.Left) || !Double.IsFinite(surface.Right)
            || surface.Right <= surface.Left)
            return null;

        // The inset is 0.35 body but never more than a quarter of the width; a 100–300 surface
        // with size 80 gives margin min(28, 50) = 28 and bounds (128, 272).
        double margin = Math.Min(RowEdgeMarginBodies * petSizeDip, surface.Width * 0.25);
        double left = surface.Left + margin;
        double right = surface.Right - margin;
        return right >= left ? (left, right) : null;
    }

    /// <summary>
    /// Picks a new foot X for a same-height row walk: continue along the shelf, away
    /// from the current foot, without hopping windows. Returns null when the surface
    /// is too narrow or there is no room to move far enough in either direction.
    /// </summary>
    public static double? PlanRowWalkTarget(
        UiSurfaceRect surface,
        double currentFootX,
        double petSizeDip,
        Random rng)
    {
        if (!Double.IsFinite(petSizeDip) || petSizeDip <= 0.0
            || !Double.IsFinite(currentFootX) || rng == null)
            return null;

        // Surfaces narrower than 1.4 bodies are too short for a row walk.
        if (surface.Width < MinRowWalkSpanBodies * petSizeDip) return null;

        (double left, double right)? maybeBounds = RowSafeBounds(surface, petSizeDip);
        if (maybeBounds is not (double left, double right)) return null;

        double minDelta = MinRowWalkDeltaBodies * petSizeDip;
        if (right - left < minDelta) return null;

        // A foot outside the safe bounds is clamped first, so the room on each side is measured
        // from the nearest edge.
        double foot = Math.Clamp(currentFootX, left, right);
        double roomRight = right - foot;
        double roomLeft = foot - left;

        bool goRight;
        // The coin flip uses the random source only when both directions have room.
        if (roomRight >= minDelta && roomLeft >= minDelta) goRight = rng.Next(2) == 0;
        else if (roomRight >= minDelta) goRight = true;
        else if (roomLeft >= minDelta) goRight = false;
        else return null;

        double roomThisWay = goRight ? roomRight : roomLeft;
        // Distance is uniform between minDelta and all the room that way; with bounds 128–272,
        // size 80 (minDelta 36) and foot 140, only rightward fits and the target falls in 176–272.
        double distance = minDelta + rng.NextDouble() * Math.Max(0.0, roomThisWay - minDelta);
        double target = goRight ? foot + distance : foot - distance;
        return Math.Clamp(target, left, right);
    }

    public static UiRowReconcileResult ReconcileRowSurface(
        UiSurfaceRect currentRow,
        double currentFootX,
        IReadOnlyList<UiSurfaceRect> freshSurfaces,
        double windowTopDip,
        double windowBottomDip,
        double petSizeDip,
        double maxFollowShiftBodies = MaxRowScrollFollowBodies)
    {
        if (!Double.IsFinite(petSizeDip) || petSizeDip <= 0.0
            || !Double.IsFinite(currentFootX)
            || !Double.IsFinite(windowTopDip) || !Double.IsFinite(windowBottomDip)
            || windowBottomDip <= windowTopDip
            || freshSurfaces == null || freshSurfaces.Count == 0)
            return new UiRowReconcileResult(UiRowReconcileKind.Lost, null, 0, 0);

        // Follows vertical shifts up to 0.65 body but at least 8 DIPs, so tiny characters can
        // still track small scrolls.
        double maxFollow = Math.Max(8.0, maxFollowShiftBodies * petSizeDip);
        // Title strips need 0.6 body of width to be kept; other kinds need 0.35 body.
        double minWidth = currentRow.Kind == UiSurfaceKind.WindowTitleStrip
            ? 0.6 * petSizeDip
            : RowEdgeMarginBodies * petSizeDip;

        UiSurfaceRect? best = null;
        double bestScore = double.MaxValue;

        for (int i = 0; i < freshSurfaces.Count; i++)
        {
            UiSurfaceRect s = freshSurfaces[i];
            if (s.Kind == UiSurfaceKind.DesktopIcon) continue;
            if (!Double.IsFinite(s.Left) || !Double.IsFinite(s.Top) || !Double.IsFinite(s.Right) || !Double.IsFinite(s.Bottom))
                continue;
            if (s.Width < minWidth || s.Height < 8.0) continue;
            // Candidates must lie within the window's vertical extent, with 2 DIPs of slack.
            if (s.Top < windowTopDip - 2.0 || s.Bottom > windowBottomDip + 2.0) continue;

            double shift = Math.Abs(s.Top - currentRow.Top);
            if (shift > maxFollow) continue;

            double overlap = Math.Min(s.Right, currentRow.Right) - Math.Max(s.Left, currentRow.Left);
            double currentW = Math.Min(s.Width, currentRow.Width);
            // The foot may sit up to a quarter body beyond a candidate's edges, and the candidate
            // must overlap at least 35% of the narrower of the two widths.
            if (currentFootX < s.Left - 0.25 * petSizeDip || currentFootX > s.Right + 0.25 * petSizeDip) continue;
            if (currentW > 0.0 && overlap < RowEdgeMarginBodies * currentW) continue;

            // Lowest vertical shift wins, with a 4-DIP penalty for a different kind; a same-kind
            // row 30 DIPs away (score 30) beats another kind 27 away (score 31). Ties keep the
            // earlier candidate.
            double kindPenalty = s.Kind == currentRow.Kind ? 0.0 : 4.0;
            double score = shift + kindPenalty;
            if (score >= bestScore) continue;
            bestScore = score;
            best = s;
        }

        if (best is not UiSurfaceRect chosen)
            return new UiRowReconcileResult(UiRowReconcileKind.Lost, null, 0, 0);

        (double left, double right)? maybeBounds = RowSafeBounds(chosen, petSizeDip);
        if (maybeBounds is not (double left, double right))
            return new UiRowReconcileResult(UiRowReconcileKind.Lost, null, 0, 0);

        double deltaTop = chosen.Top - currentRow.Top;
        double adjustedFoot = Math.Clamp(currentFootX, left, right);

        // Moves within 1.5 DIPs on top and foot and 2 DIPs on each edge report Unchanged with a
        // zero shift; anything larger reports Follow with the real vertical delta.
        if (Math.Abs(deltaTop) <= RowScrollRescanIntervalSeconds
            && Math.Abs(adjustedFoot - currentFootX) <= RowScrollRescanIntervalSeconds
            && Math.Abs(chosen.Left - currentRow.Left) <= 2.0
            && Math.Abs(chosen.Right - currentRow.Right) <= 2.0)
            return new UiRowReconcileResult(UiRowReconcileKind.Unchanged, chosen, 0, adjustedFoot);

        return new UiRowReconcileResult(UiRowReconcileKind.Follow, chosen, deltaTop, adjustedFoot);
    }

    /// <summary>
    /// Weighted pick of what to do once the foot has settled on a row: an initial rest
    /// first, then walk along the row, continue up, or descend.
    /// </summary>
    public static UiRowNextAction DecideNextRowAction(
        UiSurfaceRect surface,
        double currentFootX,
        double petSizeDip,
        bool canContinueUp,
        bool canDescend,
        bool hasCompletedInitialRest,
        double restDozeChance,
        double restMinSeconds,
        double restMaxSeconds,
        double rowWalkChance,
        Random rng)
    {
        // Normalises the rest range regardless of argument order and floors it at 1 second; min 5
        // and max 2 become 2–5.
        double restAMin = Math.Max(1.0, Math.Min(restMinSeconds, restMaxSeconds));
        double restAMax = Math.Max(restAMin, Math.Max(restMinSeconds, restMaxSeconds));
        // Drawn before branching, so this consumes one random value on every call.
        double restSeconds = restAMin + rng.NextDouble() * (restAMax - restAMin);

        if (!hasCompletedInitialRest)
        {
            double chance = Math.Clamp(restDozeChance, 0.0, 1.0);
            // A chance of 1 or more always dozes without drawing; 0 or less never dozes.
            bool doze = chance >= 1.0 || (chance > 0.0 && rng.NextDouble() < chance);
            return doze
                ? new UiRowNextAction(UiRowNextActionKind.RestAndDoze, restSeconds, 0)
                : new UiRowNextAction(UiRowNextActionKind.RestAwake, restSeconds, 0);
        }

        // Planning the walk draws random numbers even if walking is not chosen, and a null target
        // removes walking from the weights.
        double? walkTarget = PlanRowWalkTarget(surface, currentFootX, petSizeDip, rng);
        double effectiveRowWalkChance = walkTarget is not null ? Math.Max(0.0, rowWalkChance) : 0.0;

        double continueUpWeight = canContinueUp ? RowEdgeMarginBodies : 0.0;
        double descendWeight = canDescend ? 0.4 : 0.3;
        // Weights split one random draw into bands; with rowWalkChance 0.5, continue-up 0.35 and
        // descend 0.4 the total is 1.25, so below 0.5 walks, below 0.85 climbs and the rest
        // descends.
        double totalWeight = effectiveRowWalkChance + continueUpWeight + descendWeight;
        if (totalWeight <= 0.0)
            return new UiRowNextAction(UiRowNextActionKind.DescendOrReturn, 0, 0);

        double next = rng.NextDouble() * totalWeight;

        if (walkTarget is double target && next < effectiveRowWalkChance)
            return new UiRowNextAction(UiRowNextActionKind.WalkAlongRow, 0, target);

        if (canContinueUp && next < effectiveRowWalkChance + continueUpWeight)
            return new UiRowNextAction(UiRowNextActionKind.ContinueUp, 0, 0);

        return new UiRowNextAction(UiRowNextActionKind.DescendOrReturn, 0, 0);
    }
}
