/*
 * Plans and animates a pet pushing a desktop icon sideways. PlanPush keeps icons that sit near the
 * bottom of the work area and asks TrySelectPushDirection for a push direction and a standing X
 * for each one. It then ranks them, picks at random among the best, and draws the slide distance,
 * tilt and an optional neighbor bump from the supplied Random. Sample turns elapsed time plus
 * those plan values into offsets: a skid until 0.42 s, a held rest until 2.05 s, then a
 * spring-like return, or an early return that starts from the pose reached so far. Sample keeps no
 * state, so callers may query any time in any order.
 */
namespace FenvoLia.Core.Motion;

public static class IconPushPhysics
{
    /// <summary>
    /// Timeline in seconds from push start: the skid eases in over 0.42, the icon stays displaced
    /// until 2.05, and the return spring runs 0.57 more, so the whole sequence ends at 2.62.
    /// </summary>
    public const double SkidDurationSeconds = 0.42;
    public const double RestEndSeconds = 2.05;
    public const double ReturnDurationSeconds = 0.57;
    public const double TotalDurationSeconds = RestEndSeconds + ReturnDurationSeconds;

    /// <summary>
    /// An early return shrinks the return to 0.36 s. The neighbor's damped bump starts 0.22 s into
    /// the skid and lasts 0.55 s.
    /// </summary>
    public const double EarlyReturnDurationSeconds = 0.36;
    public const double NeighborBumpStartSeconds = 0.22;
    public const double NeighborBumpDurationSeconds = 0.55;

    /// <summary>
    /// Distances in pet body sizes: the ideal stand point is 0.42 body from the icon's near edge
    /// and never closer than 0.15 body. With an 80 dip pet that is 33.6 and 12 dip.
    /// </summary>
    public const double IdealStandOffsetBodies = 0.42;
    public const double MinStandClearanceBodies = 0.15;

    /// <summary>
    /// Tries the side with more free room first, then the other. A side needs at least 36 dip after
    /// reserving a 12 dip margin, and the pet must fit on the opposite side of the icon within
    /// [minSafeX, maxSafeX]. Returns the direction (+1 right, -1 left), the stand X and the free
    /// room, which later caps the slide.
    /// </summary>
    private static (int PushDir, double StandX, double PushDistanceDip)? TrySelectPushDirection(
        DesktopIconRect icon,
        double workLeft,
        double workRight,
        double minSafeX,
        double maxSafeX,
        double petSizeDip)
    {
        double roomRight = Math.Max(0, workRight - icon.Right);
        double roomLeft = Math.Max(0, icon.Left - workLeft);
        // Equal room on both sides picks right.
        int primary = roomRight >= roomLeft ? 1 : -1;

        for (int attempt = 0; attempt < 2; attempt++)
        {
            int dir = attempt == 0 ? primary : -primary;
            double room = dir > 0 ? roomRight : roomLeft;
            double available = Math.Max(0, room - 12);
            if (available < 36)
            {
                continue;
            }

            if (dir > 0)
            {
                // Pushing right means standing left of the icon, so the stand point is capped at
                // clearX. Example: Left 100 and pet 80 give an ideal of 66.4 and a cap of 88. If
                // minSafeX exceeds 88 the pet cannot stand there, and the other side is tried.
                double clearX = icon.Left - MinStandClearanceBodies * petSizeDip;
                if (minSafeX > clearX)
                {
                    continue;
                }

                double standX = Math.Clamp(icon.Left - IdealStandOffsetBodies * petSizeDip, minSafeX, Math.Min(maxSafeX, clearX));
                return (dir, standX, available);
            }

            // Mirror case: stand right of the icon, at no less than Right plus 0.15 body.
            double clearXLeft = icon.Right + MinStandClearanceBodies * petSizeDip;
            if (maxSafeX < clearXLeft)
            {
                continue;
            }

            double standXLeft = Math.Clamp(icon.Right + IdealStandOffsetBodies * petSizeDip, Math.Max(minSafeX, clearXLeft), maxSafeX);
            return (dir, standXLeft, available);
        }

        return null;
    }

    /// <summary>
    /// Returns null on missing input, on a non-finite or non-positive size, on a work area narrower
    /// than 1.6 pet bodies, on an empty safe range, or when no icon qualifies.
    /// </summary>
    public static IconPushPlan? PlanPush(
        IReadOnlyList<DesktopIconRect> iconsDip,
        double workLeft,
        double workTop,
        double workRight,
        double workBottom,
        double petSizeDip,
        double currentFootX,
        Random rng)
    {
        if (iconsDip is null || iconsDip.Count == 0 || rng is null)
        {
            return null;
        }

        if (!double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return null;
        }

        if (!double.IsFinite(workLeft) || !double.IsFinite(workTop) || !double.IsFinite(workRight) || !double.IsFinite(workBottom))
        {
            return null;
        }

        if (workRight - workLeft < petSizeDip * 1.6 || workBottom <= workTop)
        {
            return null;
        }

        (double minSafeX, double maxSafeX) = ScreenBoundsGuard.SafeHorizontalRange(workLeft, workRight, petSizeDip, 0.72);
        if (maxSafeX < minSafeX)
        {
            return null;
        }

        // Icons whose bottom is within half a body of the work-area bottom go to foot. Those up to
        // 2.4 bodies above it go to nearFallback, which is used only when foot is empty.
        var foot = new List<(DesktopIconRect Icon, int PushDir, double StandX, double PushDistanceDip)>();
        var nearFallback = new List<(DesktopIconRect Icon, int PushDir, double StandX, double PushDistanceDip)>();

        for (int i = 0; i < iconsDip.Count; i++)
        {
            DesktopIconRect candidateIcon = iconsDip[i];
            // Rejects icons with non-finite coordinates, icons under 24 dip on a side, and icons
            // outside the work area, allowing 8 dip past the sides and 24 past the bottom.
            if (!double.IsFinite(candidateIcon.Left) || !double.IsFinite(candidateIcon.Top) || !double.IsFinite(candidateIcon.Right) || !double.IsFinite(candidateIcon.Bottom)
                || candidateIcon.Width < 24 || candidateIcon.Height < 24
                || candidateIcon.Left < workLeft - 8 || candidateIcon.Right > workRight + 8
                || candidateIcon.Top < workTop || candidateIcon.Bottom > workBottom + 24)
            {
                continue;
            }

            double gap = workBottom - candidateIcon.Bottom;
            if (gap > 2.4 * petSizeDip)
            {
                continue;
            }

            // Skips icons whose bottom lies within three quarters of a body of the work-area top.
            if (candidateIcon.Bottom < workTop + petSizeDip * 0.75)
            {
                continue;
            }

            (int PushDir, double StandX, double PushDistanceDip)? selection = TrySelectPushDirection(
                candidateIcon,
                workLeft,
                workRight,
                minSafeX,
                maxSafeX,
                petSizeDip);
            if (selection is null)
            {
                continue;
            }

            (int candidatePushDir, double candidateStandX, double candidatePushDistanceDip) = selection.Value;
            if (gap <= 0.5 * petSizeDip)
            {
                foot.Add((candidateIcon, candidatePushDir, candidateStandX, candidatePushDistanceDip));
            }
            else
            {
                nearFallback.Add((candidateIcon, candidatePushDir, candidateStandX, candidatePushDistanceDip));
            }
        }

        List<(DesktopIconRect Icon, int PushDir, double StandX, double PushDistanceDip)> candidates =
            foot.Count > 0 ? foot : nearFallback;
        if (candidates.Count == 0)
        {
            return null;
        }

        // Lower score wins: each dip of gap to the bottom weighs 1.4 and each dip of horizontal
        // distance from the pet's foot weighs 0.35. An icon 10 dip up and 100 dip away scores 14 +
        // 35 = 49.
        candidates.Sort((a, b) =>
        {
            double scoreA = Math.Max(0, workBottom - a.Icon.Bottom) * 1.4 + Math.Abs(a.Icon.CenterX - currentFootX) * 0.35;
            double scoreB = Math.Max(0, workBottom - b.Icon.Bottom) * 1.4 + Math.Abs(b.Icon.CenterX - currentFootX) * 0.35;
            return scoreA.CompareTo(scoreB);
        });

        // Picks uniformly from up to the four best candidates, so repeated pushes vary.
        int poolSize = Math.Min(candidates.Count, 4);
        (DesktopIconRect icon, int pushDir, double standX, double pushDistanceDip) = candidates[rng.Next(poolSize)];

        // The slide is drawn between 48 and 108 dip and capped by the free room. With only 40 dip
        // of room, both bounds become 40.
        double maxSlide = Math.Min(108, pushDistanceDip);
        double minSlide = Math.Min(48, maxSlide);
        double slideDistanceDip = minSlide + rng.NextDouble() * (maxSlide - minSlide);
        double maxTiltDeg = 7 + rng.NextDouble() * 4.5;
        // For foot icons, footY is the icon bottom raised to at least workBottom minus 0.15 body
        // and capped at workBottom. For example, bottom 1000, pet 80 and icon bottom 980 give 988.
        // Other icons use their own bottom.
        double footY = workBottom - icon.Bottom <= 0.5 * petSizeDip
            ? Math.Min(workBottom, Math.Max(icon.Bottom, workBottom - MinStandClearanceBodies * petSizeDip))
            : icon.Bottom;

        // Finds the nearest icon on the push side in roughly the same row, with centers within 0.6
        // icon heights. It may overlap by up to 6 dip, and its gap must be within the slide plus
        // 0.9 icon widths. Such a neighbor gets a bump of 14 to 28 dip.
        DesktopIconRect? neighbor = null;
        double nearestNeighborDx = double.MaxValue;
        for (int i = 0; i < iconsDip.Count; i++)
        {
            DesktopIconRect other = iconsDip[i];
            if (other == icon)
            {
                continue;
            }

            if (Math.Abs(other.CenterY - icon.CenterY) > 0.6 * icon.Height)
            {
                continue;
            }

            double neighborGap;
            if (pushDir > 0)
            {
                if (other.Left < icon.Right - 6)
                {
                    continue;
                }

                neighborGap = other.Left - icon.Right;
            }
            else
            {
                if (other.Right > icon.Left + 6)
                {
                    continue;
                }

                neighborGap = icon.Left - other.Right;
            }

            if (neighborGap > slideDistanceDip + icon.Width * 0.9)
            {
                continue;
            }

            if (neighborGap < nearestNeighborDx)
            {
                nearestNeighborDx = neighborGap;
                neighbor = other;
            }
        }

        double neighborSlideDip = neighbor.HasValue ? 14 + rng.NextDouble() * 14 : 0;

        return new IconPushPlan(
            icon,
            standX,
            footY,
            pushDir > 0,
            pushDir,
            slideDistanceDip,
            maxTiltDeg,
            neighbor,
            neighborSlideDip);
    }

    /// <summary>
    /// A non-positive or non-finite time yields a zero pose, and any non-negative pushDir counts as
    /// rightward. An early return takes effect only when its start is finite, non-negative, before
    /// the rest ends, and already reached.
    /// </summary>
    public static IconPushSample Sample(
        double elapsedSeconds,
        int pushDir,
        double slideDistanceDip,
        double maxTiltDeg,
        double neighborSlideDip,
        double? earlyReturnStartSeconds = null)
    {
        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
        {
            return new IconPushSample(0, 0, 0, 0, 0, EndOfSequence: false, IsReturning: false);
        }

        int dir = pushDir >= 0 ? 1 : -1;

        if (earlyReturnStartSeconds is { } returnStart && double.IsFinite(returnStart) && returnStart >= 0
            && returnStart < RestEndSeconds && elapsedSeconds >= returnStart)
        {
            double progress = (elapsedSeconds - returnStart) / EarlyReturnDurationSeconds;
            if (progress >= 1.0)
            {
                return new IconPushSample(0, 0, 0, 0, 0, EndOfSequence: true, IsReturning: true);
            }

            (double iconDx, double footDy, double iconTilt, double neighborDx, double neighborTilt) =
                EvaluateSkidOrRest(returnStart, dir, slideDistanceDip, maxTiltDeg, neighborSlideDip);

            // The pose frozen at returnStart decays. Slide and tilt follow the oscillating spring
            // envelope, while foot lift and neighbor shrink linearly, so at progress 0.5 the
            // neighbor sits at half its frozen offset.
            double settle = SpringEnvelope(progress);
            double inv = 1.0 - progress;
            return new IconPushSample(
                iconDx * settle,
                footDy * inv,
                iconTilt * settle,
                neighborDx * inv,
                neighborTilt * inv,
                EndOfSequence: false,
                IsReturning: true);
        }

        if (elapsedSeconds >= RestEndSeconds)
        {
            // A normal return starts from the full slide and tilt. The neighbor stays at zero here
            // because its bump ended at 0.77 s.
            double returnProgress = (elapsedSeconds - RestEndSeconds) / ReturnDurationSeconds;
            if (returnProgress >= 1.0)
            {
                return new IconPushSample(0, 0, 0, 0, 0, EndOfSequence: true, IsReturning: true);
            }

            double settle = SpringEnvelope(returnProgress);
            double iconDx = dir * slideDistanceDip * settle;
            double iconTilt = dir * maxTiltDeg * settle;
            return new IconPushSample(iconDx, 0, iconTilt, 0, 0, EndOfSequence: false, IsReturning: true);
        }

        (double dx, double dy, double tilt, double ndx, double ntilt) =
            EvaluateSkidOrRest(elapsedSeconds, dir, slideDistanceDip, maxTiltDeg, neighborSlideDip);

        return new IconPushSample(dx, dy, tilt, ndx, ntilt, EndOfSequence: false, IsReturning: false);
    }

    /// <summary>
    /// Shared by the forward phase and by the early return's frozen pose.
    /// </summary>
    private static (double IconDx, double FootDy, double IconTilt, double NeighborDx, double NeighborTilt)
        EvaluateSkidOrRest(
            double t,
            int dir,
            double slideDistanceDip,
            double maxTiltDeg,
            double neighborSlideDip)
    {
        double iconDx;
        double footDy;
        double iconTilt;

        if (t < SkidDurationSeconds)
        {
            // Cubic ease-out: halfway through the skid, u is 0.5 and ease is 0.875, so the icon
            // has covered 87.5% of the slide. The foot offset follows a half sine that reaches 2.5
            // dip in magnitude mid-skid.
            double u = Math.Clamp(t / SkidDurationSeconds, 0, 1);
            double inv = 1 - u;
            double ease = 1 - inv * inv * inv;
            iconDx = dir * slideDistanceDip * ease;
            footDy = -2.5 * Math.Sin(Math.PI * u);
            iconTilt = dir * maxTiltDeg * ease;
        }
        else
        {
            iconDx = dir * slideDistanceDip;
            footDy = 0;
            iconTilt = dir * maxTiltDeg;
        }

        double neighborDx = 0;
        double neighborTilt = 0;
        // The neighbor's damped sine starts at zero, swings once each way while decaying, and is
        // back at zero when nt reaches 1. After that the neighbor stays at rest.
        if (neighborSlideDip > 0 && t >= NeighborBumpStartSeconds)
        {
            double nt = (t - NeighborBumpStartSeconds) / NeighborBumpDurationSeconds;
            if (nt < 1.0)
            {
                double wave = Math.Exp(-3.2 * nt) * Math.Sin(nt * Math.PI * 2.0) / 0.483;
                neighborDx = dir * neighborSlideDip * wave;
                neighborTilt = dir * (maxTiltDeg * NeighborBumpDurationSeconds) * wave;
            }
        }

        return (iconDx, footDy, iconTilt, neighborDx, neighborTilt);
    }

    /// <summary>
    /// Starts at 1 and oscillates while decaying. At u = 1 it is about 0.0024, so the jump to the
    /// zero end sample is barely visible.
    /// </summary>
    private static double SpringEnvelope(double u)
    {
        return Math.Exp(-5.8 * u) * Math.Cos(u * Math.PI * 2.2);
    }
}
