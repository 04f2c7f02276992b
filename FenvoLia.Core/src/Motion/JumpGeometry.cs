/*
 * Geometry helpers for jumps, measured in dip and in body units, where one body is the pet size
 * (104 dip by default). They decide whether a leap is worth making, whether a foot-guided clip may
 * replace a procedural arc and which clip id fits a height difference. They also compute clip
 * offsets, residuals, anticipation start frames, cat-tree tier hops, facing, guided progress and a
 * parabolic arc. The methods share no state: SelectGuidedClipId calls CanUseGuidedClip on its v4
 * path, IsCatTreeTierHop builds on IsMeaningfulLeap and HasMidTier, and GuidedFootPosition builds
 * on GuidedProgress. Screen Y grows downward, so a rise has a negative dy.
 */
using FenvoLia.Core.Clips;

namespace FenvoLia.Core.Motion;

public static class JumpGeometry
{
    /// <summary>
    /// Distance thresholds come first, then fractions of pet size: at the default 104 dip, 0.35
    /// bodies is a 36.4 dip minimum vertical step and 0.30 bodies is a 31.2 dip residual limit.
    /// </summary>
    public const double MinMeaningfulLeapDip = 12.0;
    public const double MinGuidedVerticalBodies = 0.35;
    public const double MaxRecommendedResidualBodies = 0.30;

#pragma warning disable IDE0055
    /// <summary>
    /// Facing keeps a 4 dip deadzone. Tiers must be more than 20 dip apart, a point within 44 dip
    /// counts as on a tier, and a ground point must lie within 4.2 bodies of the tree top
    /// horizontally (436.8 dip at default size).
    /// </summary>
    public const double LeapFacingDeadzoneDip = 4.0;
    public const double MinMidTierSeparationDip = 20.0;
    public const double TreeTierToleranceDip = 44.0;
    public const double MaxLeapHorizontalBodies = 4.2;
#pragma warning restore IDE0055

    public const double GravityDipPerSec2 = 2600.0;
    public const double MaxHorizontalSpeedDipPerSec = 900.0;

    public static bool IsMeaningfulLeap(double fromX, double fromY, double toX, double toY)
    {
        // Any non-finite coordinate rejects the leap. Otherwise the straight-line distance must
        // reach 12 dip: a move of (9, 9) is 12.7 dip and qualifies, while (8, 8) is 11.3 dip and
        // does not.
        if (!double.IsFinite(fromX) || !double.IsFinite(fromY) || !double.IsFinite(toX) || !double.IsFinite(toY))
        {
            return false;
        }

        return double.Hypot(toX - fromX, toY - fromY) >= MinMeaningfulLeapDip;
    }

    /// <summary>同じ高さの床間ジャンプを guided クリップ対象外にする。</summary>
    public static bool IsFlatHop(double fromY, double toY, double petSizeDip = 104.0)
    {
        // Non-finite heights count as flat, so the jump stays outside guided clips.
        if (!double.IsFinite(fromY) || !double.IsFinite(toY))
        {
            return true;
        }

        // Pet size is floored at 1 dip so a zero or negative size cannot collapse the threshold.
        // At 104 dip a 30 dip difference is flat (below 36.4) and 40 dip is not.
        var petSize    = Math.Max(1.0, petSizeDip);
        var minStepDip = petSize * MinGuidedVerticalBodies;
        return Math.Abs(toY - fromY) < minStepDip;
    }

    /// <summary>
    /// 足クリップを再生して良いか。標高差が小さいジャンプは除外する。
    /// </summary>
    public static bool CanUseGuidedClip(bool goesUp, JumpKind kind, double fromY, double toY, double petSizeDip = 104.0)
    {
        // Non-finite heights never allow a guided clip, the opposite default from IsFlatHop.
        if (!double.IsFinite(fromY) || !double.IsFinite(toY))
        {
            return false;
        }

        var petSize    = Math.Max(1.0, petSizeDip);
        var minStepDip = petSize * MinGuidedVerticalBodies;
        var dyDip      = toY - fromY;
        // Only two combinations qualify: a Small jump going up by at least 0.35 bodies, or a Big
        // jump going down by that much. For example, from 300 to 250 gives -dy = 50 ≥ 36.4. Every
        // other kind returns false, including StepDown and Down.
        if (goesUp && kind == JumpKind.Small)
        {
            return -dyDip >= minStepDip;
        }

        return !goesUp && kind == JumpKind.Big && dyDip >= minStepDip;
    }

    /// <summary>
    /// 標高差に合うガイドクリップを選ぶ。v5 カタログのクリップが残差内ならそれを返し、
    /// マッチしたが残差が大きすぎるときは null（手続き型アーク）を返す。
    /// v5 が使えないときは v4 クリップから標高差が最も近いものを選ぶ。
    /// </summary>
    public static string? SelectGuidedClipId(
        bool goesUp,
        JumpKind kind,
        double fromY,
        double toY,
        double petSizeDip = 104.0,
        ClipIndex? clips = null,
        bool preferCatTreeReuse = false,
        Action<string>? log = null)
    {
        // Non-finite heights and differences under 0.35 bodies return null, with no clip lookup at
        // all.
        if (!double.IsFinite(fromY) || !double.IsFinite(toY))
        {
            return null;
        }

        var petSize = Math.Max(1.0, petSizeDip);
        var dyDip   = Math.Abs(toY - fromY);
        var minStep = petSize * MinGuidedVerticalBodies;
        if (dyDip < minStep)
        {
            return null;
        }

        // v5 カタログから標高差で選ぶ
        if (MotionLibrarySwitch.IsV5 && clips is not null && clips.V5AvailableIds.Count > 0)
        {
            // dyBodies is signed and positive for a rise because Y grows downward. The catalog
            // selects by this signed value, while the residual below compares magnitudes.
            var dyBodies = (fromY - toY) / petSize;
            var v5Id     = V5MotionCatalog.SelectJumpClipId(dyBodies, clips.V5AvailableIds);
            if (v5Id is not null
                && clips[v5Id] is { } v5Candidate
                && v5Candidate.FullEndOffsetX.HasValue
                && v5Candidate.FullEndOffsetY.HasValue)
            {
                // Clip pixels convert to dip by petSize / SitPx. With no SitPx the scale is 0,
                // which makes v5ClipBodies 0. The residual then uses the catalog's nominal height,
                // or the target itself (zero residual) when no nominal height is known.
                var v5Scale     = clips.SitPx > 0.0 ? petSize / clips.SitPx : 0.0;
                var v5ClipBodies = v5Candidate.ClipRisePx is > 0.0 and var r
                    ? r * v5Scale
                    : Math.Abs(v5Candidate.FullEndOffsetY!.Value) * v5Scale;
                // The clip height is ClipRisePx when it is positive, else |FullEndOffsetY|. It is
                // already in dip, so dividing by pet size gives bodies.
                var v5ClipForResidual = v5ClipBodies > 0.0
                    ? v5ClipBodies / petSize
                    : (V5MotionCatalog.NominalJumpBodies(v5Id) ?? Math.Abs(dyBodies));
                // Example: SitPx 200, pet 104 and ClipRisePx 300 give 156 dip, which is 1.5
                // bodies. A target 130 dip higher is 1.25 bodies, so the residual is 0.25 ≤ 0.30
                // and the clip is accepted.
                var v5Residual = Math.Abs(Math.Abs(dyBodies) - v5ClipForResidual);
                if (v5Residual <= MaxRecommendedResidualBodies)
                {
                    return v5Id;
                }

                // A rejected match is only logged here. Control then falls through to the reuse
                // attempt and afterwards to the null return below, not to the v4 choice.
                log?.Invoke(
                    $"jump: v5 residual too large -> fallback v4 procedural arc "
                    + $"(clip={v5Id} target={Math.Abs(dyBodies):0.00} clip={v5ClipForResidual:0.00} residual={v5Residual:0.00} bodies)");
            }

            // v5 上昇クリップがマッチしないときは j0h/j0m の再利用を試みる。
            if (goesUp && preferCatTreeReuse && clips.SitPx > 0.0)
            {
                // Reuse compares in dip. Each of j0h and j0m gets its rise as ClipRisePx, or
                // |FullEndOffsetY| when that is not positive, scaled to dip. The closest wins only
                // if its miss divided by pet size stays within 0.30 bodies. This also runs when
                // the catalog returned no id.
                var reuseScale = petSize / clips.SitPx;
                string? bestReuse = null;
                var bestReuseResidual = double.PositiveInfinity;
                foreach (var id in new[] { "j0h", "j0m" })
                {
                    if (clips[id] is not { } c
                        || c.FullEndOffsetX is null
                        || c.FullEndOffsetY is null)
                    {
                        continue;
                    }

                    var reuseRise = c.ClipRisePx is > 0.0 and var rr
                        ? rr * reuseScale
                        : Math.Abs(c.FullEndOffsetY!.Value) * reuseScale;
                    var reuseResidual = Math.Abs(dyDip - reuseRise);
                    // The comparison is strict, so on a tie the earlier id, j0h, is kept.
                    if (reuseResidual < bestReuseResidual)
                    {
                        bestReuseResidual = reuseResidual;
                        bestReuse = id;
                    }
                }

                if (bestReuse is not null && bestReuseResidual / petSize <= MaxRecommendedResidualBodies)
                {
                    return bestReuse;
                }
            }

            // v5 カタログにマッチはしたが残差が大きすぎる → 手続き型アーク
            if (v5Id is not null)
            {
                return null;
            }
        }

        // The v4 choice is reached when v5 is off, no clip index or v5 ids are available, or the
        // catalog returned no id. It still requires CanUseGuidedClip, so only Small rises and Big
        // drops get a clip.
        if (!CanUseGuidedClip(goesUp, kind, fromY, toY, petSizeDip))
        {
            return null;
        }

        if (!goesUp)
        {
            // Every qualifying drop uses j0b regardless of its height.
            return "j0b";
        }

        // 上昇: v4 候補からターゲット Y 距離が近いものを選ぶ
        if (clips is not null && clips.SitPx > 0.0)
        {
            // The target and each clip rise are compared in dip. A clip's rise comes from
            // ClipRisePx, else |FullEndOffsetY|, else the first-to-last Dy span of its foot track,
            // else one pet size. Unlike the v5 path there is no residual limit, so the closest
            // always wins. Example with SitPx 100 and pet 104: rises of 120, 90 and 60 px become
            // 124.8, 93.6 and 62.4 dip, and a 100 dip target picks 93.6.
            var targetRisePx = Math.Abs(toY - fromY);
            var petScale     = Math.Max(1.0, petSizeDip) / clips.SitPx;
            string? best = null;
            var bestResidual = double.PositiveInfinity;
            foreach (var id in new[] { "j0h", "j0m", "j0a" })
            {
                if (clips[id] is not { } candidate
                    || candidate.FullEndOffsetX is null
                    || candidate.FullEndOffsetY is null)
                {
                    continue;
                }

                var clipRisePx = candidate.ClipRisePx is > 0.0 and var r
                    ? r * petScale
                    : Math.Abs(candidate.FullEndOffsetY!.Value) * petScale;
                if (clipRisePx <= 0.0 && candidate.FootTrack?.Dy is { Length: > 1 } dy)
                {
                    clipRisePx = Math.Abs(dy[^1] - dy[0]) * petScale;
                }

                if (clipRisePx <= 0.0)
                {
                    clipRisePx = petSizeDip;
                }

                var residual = Math.Abs(targetRisePx - clipRisePx);
                if (residual < bestResidual)
                {
                    bestResidual = residual;
                    best         = id;
                }
            }

            if (best is not null)
            {
                return best;
            }
        }

        // With no clip index, no SitPx, or none of the three clips carrying both end offsets, a
        // qualifying rise falls back to j0a.
        return "j0a";
    }

    /// <summary>クリップの向きと希望の向きから、終点 X オフセットを dip 換算で返す。
    /// FullEndOffsetX が無いときは足トラックの始点・終点差を使う。</summary>
    public static double EffectiveClipEndOffsetX(ClipInfo clip, bool wantRight, double dipPerPx)
    {
        // The offset is negated when the clip's native facing differs from the wanted one.
        // Example: a left-facing clip wanted facing right, with offset -50 px at 0.5 dip per px,
        // yields +25 dip.
        var clipRightOriented = !clip.NativeFacingLeft;
        var direction = wantRight != clipRightOriented ? -1.0 : 1.0;
        double fullEndOffsetX;
        // Offsets within 0.001 of zero are treated as absent. With fewer than two foot-track Dx
        // samples the offset is 0.
        if (clip.FullEndOffsetX is { } endX && Math.Abs(endX) > 0.001)
        {
            fullEndOffsetX = endX;
        }
        else if (clip.FootTrack is { Dx.Length: > 1 } footTrack)
        {
            var dx = footTrack.Dx;
            fullEndOffsetX = dx[^1] - dx[0];
        }
        else
        {
            fullEndOffsetX = 0.0;
        }

        return direction * fullEndOffsetX * dipPerPx;
    }

    /// <summary>ターゲットとクリップ終点の残差（body 数）。</summary>
    public static double ResidualBodies(
        double startX,
        double startY,
        double targetX,
        double targetY,
        double clipEndX,
        double clipEndY,
        double petSizeDip = 104.0)
    {
        var petSize = Math.Max(1.0, petSizeDip);
        // The clip's own end displacement is subtracted from the wanted displacement. Example: a
        // target at (200, -100) from the start with clip end (150, -80) leaves (50, -20). That is
        // about 53.9 dip or 0.52 bodies, which IsResidualTooLarge rejects against 0.30.
        var expectedEndX = (targetX - startX) - clipEndX;
        var expectedEndY = (targetY - startY) - clipEndY;
        return double.Hypot(expectedEndX, expectedEndY) / petSize;
    }

    public static bool IsResidualTooLarge(
        double startX,
        double startY,
        double targetX,
        double targetY,
        double clipEndX,
        double clipEndY,
        double petSizeDip = 104.0) =>
        ResidualBodies(startX, startY, targetX, targetY, clipEndX, clipEndY, petSizeDip)
        > MaxRecommendedResidualBodies;

    /// <summary>
    /// fall.land ではタッチダウンまで影を非表示にする。
    /// </summary>
    public static bool ShouldHideFallLandShadow(string clipId, int? touchdownFrame, int currentFrame)
    {
        // Hiding needs the exact id under ordinal comparison and a positive touchdown frame. It
        // applies only to frames from 0 up to, but not including, touchdown.
        return string.Equals(clipId, "fall.land", StringComparison.Ordinal)
            && touchdownFrame is > 0
            && currentFrame >= 0
            && currentFrame < touchdownFrame.Value;
    }

    /// <summary>
    /// 離陸前アンティシペーション（溜め→撃ち出し）の開始フレームを解く（liftoff 固定で遡る）。
    /// </summary>
    public static int ComputeGuidedStartFrame(
        int liftoffLocalFrame,
        int? pushoffLocalFrame,
        double fps,
        double rate,
        double unitRandom)
    {
        // Taking Min and Max lets the range work whichever order the two parameters hold. The
        // clamped unit random then picks a duration inside it.
        var anticipationSeconds = Math.Min(
            MotionParams.JumpAnticipationMinSeconds,
            MotionParams.JumpAnticipationMaxSeconds);
        var span = Math.Max(
            MotionParams.JumpAnticipationMinSeconds,
            MotionParams.JumpAnticipationMaxSeconds)
            - anticipationSeconds;
        var unit = Math.Clamp(unitRandom, 0.0, 1.0);
        var baseSeconds = anticipationSeconds + span * unit;
        var safeRate = Math.Clamp(rate, 0.5, 2.5);
        // The duration becomes frames as seconds × fps (at least 1) × rate clamped to 0.5–2.5. For
        // example, 0.4 s at 60 fps and rate 1 gives 24 frames.
        var maxFrames = (int)Math.Round(baseSeconds * Math.Max(1.0, fps) * safeRate);
        const int anticipationMarginFrames = 12;
        // The start is capped at the pushoff frame (liftoff − 12 when there is none) and never
        // later than liftoff − 12. Example: liftoff 100, pushoff 70 and 24 frames give clamp(76,
        // 0, 70) = 70. With liftoff under 12 the start is 0.
        var groundyFrames = pushoffLocalFrame ?? Math.Max(0, liftoffLocalFrame - anticipationMarginFrames);
        var maxBackoff = Math.Max(0, Math.Min(groundyFrames, liftoffLocalFrame - anticipationMarginFrames));
        return Math.Clamp(liftoffLocalFrame - maxFrames, 0, maxBackoff);
    }

    /// <summary>
    /// treetop と中段の両方が取れ、Y 差が <see cref="MinMidTierSeparationDip"/> を超えるときだけ中段ありとする。
    /// </summary>
    public static bool HasMidTier(double? treeTopY, double? midPerchY)
    {
        // Missing or non-finite values mean no mid tier. The test is strict, so tiers exactly 20
        // dip apart do not count.
        if (treeTopY is null || midPerchY is null || !double.IsFinite(treeTopY.Value) || !double.IsFinite(midPerchY.Value))
        {
            return false;
        }

        return Math.Abs(midPerchY.Value - treeTopY.Value) > MinMidTierSeparationDip;
    }

    public static bool IsCatTreeTierHop(
        double startX,
        double startY,
        double targetX,
        double targetY,
        double groundY,
        (double X, double Y)? treeTop,
        (double X, double Y)? midPerch,
        double petSizeDip = 104.0)
    {
        if (treeTop is not { } top)
        {
            return false;
        }

        if (!IsMeaningfulLeap(startX, startY, targetX, targetY))
        {
            return false;
        }

        // The step must fit MaxLeapRiseBodies first. A rise must then fit JumpSmallMaxRiseBodies
        // and any other move must fit JumpStepDownMaxDropBodies.
        var petSize     = Math.Max(1.0, petSizeDip);
        var dyDip       = Math.Abs(targetY - startY);
        var maxStepDip  = MotionParams.MaxLeapRiseBodies * petSize;
        if (dyDip > maxStepDip)
        {
            return false;
        }

        // Going up needs the target more than 4 dip above the start (smaller Y). Level moves are
        // checked against the drop limit.
        var goingUp   = targetY < startY - 4.0;
        var riseBodies = dyDip / petSize;
        if (goingUp && riseBodies > MotionParams.JumpSmallMaxRiseBodies)
        {
            return false;
        }

        if (!goingUp && riseBodies > MotionParams.JumpStepDownMaxDropBodies)
        {
            return false;
        }

        // Ground points must lie within 44 dip of groundY vertically and within 4.2 bodies of the
        // tree top horizontally. Tier points must lie within 44 dip of the tier in straight-line
        // distance.
        var maxDX = MaxLeapHorizontalBodies * petSize;
        bool IsGroundNearTree((double X, double Y)? point) =>
            point is { } p
            && Math.Abs(p.Y - groundY) <= TreeTierToleranceDip
            && Math.Abs(p.X - top.X) <= maxDX;

        bool IsTop((double X, double Y)? point) =>
            point is { } p && double.Hypot(p.X - top.X, p.Y - top.Y) <= TreeTierToleranceDip;

        // With a separate mid tier, the accepted hops are ground↔mid and mid↔top in either
        // direction, and ground straight to top is rejected. Without a mid tier, only ground up to
        // top is accepted, not top down to ground.
        if (midPerch is { } mid && HasMidTier(top.Y, mid.Y))
        {
            bool IsMid((double X, double Y)? point) =>
                point is { } p && double.Hypot(p.X - mid.X, p.Y - mid.Y) <= TreeTierToleranceDip;

            if (IsGroundNearTree((startX, startY)) && IsMid((targetX, targetY)))
            {
                return true;
            }

            if (IsMid((startX, startY)) && IsGroundNearTree((targetX, targetY)))
            {
                return true;
            }

            if ((IsMid((startX, startY)) && IsTop((targetX, targetY)))
                || (IsTop((startX, startY)) && IsMid((targetX, targetY))))
            {
                return true;
            }

            return false;
        }

        return IsGroundNearTree((startX, startY)) && IsTop((targetX, targetY));
    }

    /// <summary>
    /// 飛ぶ直前の向き。|Δx| ≤ <see cref="LeapFacingDeadzoneDip"/> は現在の向きを維持。
    /// </summary>
    public static bool ResolveLeapFacingRight(bool currentFacingRight, double deltaX)
    {
        // Exactly 4 dip still keeps the current facing, while deltaX of -5 returns false (facing
        // left).
        if (Math.Abs(deltaX) <= LeapFacingDeadzoneDip)
        {
            return currentFacingRight;
        }

        return deltaX > 0.0;
    }

    /// <summary>
    /// ガイドジャンプ中の liftoff..touchdown 間の進行率（線形と整形済み）。
    /// <paramref name="footTrack"/> 指定時は整形済み進行率を脚の y から求める。
    /// </summary>
    public static (double LinearProgress, double ShapedMotion) GuidedProgress(
        bool isClimbUp,
        double frame,
        int? liftoffFrame = null,
        int? touchdownFrame = null,
        FootTrackInfo? footTrack = null)
    {
        // Missing frames default to 152–174 for a climb and 60–112 otherwise. Touchdown is forced
        // at least one frame after liftoff, so the division below never hits zero.
        var lift = liftoffFrame ?? (isClimbUp ? 152 : 60);
        var land = touchdownFrame ?? (isClimbUp ? 174 : 112);
        land = Math.Max(lift + 1, land);
        if (frame <= lift)
        {
            return (0.0, 0.0);
        }

        if (frame >= land)
        {
            return (1.0, 1.0);
        }

        var linear = Math.Clamp((frame - lift) / (land - lift), 0.0, 1.0);
        // With a foot track, the shaped value is how far the foot's Y has moved from its liftoff
        // value toward its touchdown value. A total change of 1 or less falls back to the curves
        // below.
        if (footTrack is { Dy.Length: > 0 } ft)
        {
            var y0 = ft.SampleY(lift);
            var y1    = ft.SampleY(land);
            var total = y1 - y0;
            if (Math.Abs(total) > 1.0)
            {
                var fromLift = Math.Clamp((ft.SampleY(frame) - y0) / total, 0.0, 1.0);
                return (linear, fromLift);
            }
        }

        // Climbs ease out with t(2−t) and other jumps ease in with t². At linear 0.5 a climb gives
        // 0.75 and a drop gives 0.25.
        var shaped = isClimbUp
            ? linear * (2.0 - linear)
            : linear * linear;
        return (linear, Math.Clamp(shaped, 0.0, 1.0));
    }

    /// <summary>足の位置と本体オフセット。X は線形進行率、Y は整形済み進行率で補間する。</summary>
    public static (double FootX, double FootY, double BodyOffX, double BodyOffY) GuidedFootPosition(
        bool isClimbUp,
        double startX,
        double startY,
        double targetX,
        double targetY,
        double frame,
        double clipEndX = 0.0,
        double clipEndY = 0.0,
        int? liftoffFrame = null,
        int? touchdownFrame = null,
        FootTrackInfo? footTrack = null)
    {
        var (linear, shaped) = GuidedProgress(isClimbUp, frame, liftoffFrame, touchdownFrame, footTrack);
        // The clip's end displacement is removed from the foot's path and returned as body offset
        // instead. Foot plus body offset therefore follows the straight start-to-target line and
        // reaches the target when both progress values reach 1.
        var footX  = startX + ((targetX - startX) - clipEndX) * linear;
        var footY  = startY + ((targetY - startY) - clipEndY) * shaped;
        return (footX, footY, clipEndX * linear, clipEndY * shaped);
    }

    public static double ArcHeight(double y0, double y1, double clearance)
    {
        // This solves for the height h that puts the top of SampleArcY's parabola at clearance
        // above the higher endpoint, taking the larger root of 16h² − p·h + deltaY² = 0. Example:
        // y0 = y1 = 100 with clearance 20 gives p 320 and h 20, and the midpoint samples to 80.
        var deltaY      = y1 - y0;
        var minY        = Math.Min(y0, y1) - Math.Max(0.0, clearance);
        var startLift   = Math.Max(0.0, y0 - minY);
        var p           = 8.0 * deltaY + 16.0 * startLift;
        var discriminant = Math.Max(0.0, p * p - 64.0 * deltaY * deltaY);
        return (p + Math.Sqrt(discriminant)) / 32.0;
    }

    public static double SampleArcY(double y0, double y1, double arcHeight, double t)
    {
        var clamped = Math.Clamp(t, 0.0, 1.0);
        // This is linear interpolation minus a parabola of depth h peaking at t = 0.5. Since Y
        // grows downward, subtracting lifts the pet.
        return y0 + (y1 - y0) * clamped - 4.0 * arcHeight * clamped * (1.0 - clamped);
    }

    public static bool IsDescendingInAir(double y0, double y1, double arcHeight, double t)
    {
        var clamped = Math.Clamp(t, 0.0, 1.0);
        // This is the t-derivative of SampleArcY, and a positive value means Y is increasing down
        // the screen. For a level arc with h 20 it is negative before t = 0.5 and positive after.
        var derivative = (y1 - y0) - 4.0 * arcHeight * (1.0 - 2.0 * clamped);
        return derivative > 0.0;
    }
}
