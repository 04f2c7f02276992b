/*
 * Plans one play action for a pet on a web page. Plan first rejects private or secure-input
 * surfaces and any viewport smaller than 1.2 pet sizes in either dimension. It then draws a stare
 * delay and a glance flag and dispatches on the kind to a per-kind planner. Each planner narrows
 * the snapshot's element rects by kind, by usable on-screen area from InsideViewport, and by size
 * bounds scaled by the pet size. It picks one target, asks the variant picker for a variant and
 * builds a WebPlayPlan holding the target rect, a stand point and a facing flag. Planners return
 * null when nothing qualifies or when a trigger condition such as idle time, selection hold or a
 * recent click is unmet, and a manual trigger relaxes several of those conditions.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// Turns a <see cref="WebPageSnapshot"/>'s candidate element rects into a single <see cref="WebPlayPlan"/> for
/// the requested <see cref="WebPlayKind"/>.
///
/// Pure function of (snapshot, kind, config, variant-picker, rng) — no IO, no timers, no platform calls — so the
/// same snapshot always plans the same plan given the same rng seed. Returns <see langword="null"/> when the page
/// gives her no sensible target right now (no qualifying rect, viewport too small for her, etc.).
/// </summary>
public static class WebElementTargetPicker
{
    /// <summary>
    /// Minimum image width, in multiples of the pet's size, for an <c>ImageNap</c> target.
    /// </summary>
    public const double ImageNapMinWidthBodies = 1.5d;

    /// <summary>
    /// Minimum image height, in multiples of the pet's size, for an <c>ImageNap</c> target.
    /// </summary>
    public const double ImageNapMinHeightBodies = 1.0d;

    /// <summary>
    /// Seconds since the last typing required before <c>Watch</c> targets a video when no visual-slice
    /// permission has been granted.
    /// </summary>
    public const double WatchFallbackIdleTypingSeconds = 10.0d;

    /// <summary>
    /// The minimum rect width (in multiples of the pet's size) a text-line candidate must cover before it can be
    /// targeted.
    /// </summary>
    public const double MinTextLineWidthBodies = 0.85d;

    /// <summary>
    /// Stare and glance are drawn before dispatch on every call that passes the preconditions. So
    /// rng advances by two doubles even for kinds that never read them (Startle, BlankWait, Surf),
    /// which keeps the draw order the same for every kind. An unlisted kind yields null.
    /// </summary>
    public static WebPlayPlan? Plan(
        WebPlayKind kind,
        WebPageSnapshot snapshot,
        WebPlayConfig config,
        WebPlayVariantPicker variantPicker,
        Random rng,
        bool isManualTrigger = false)
    {
        // Preconditions every kind shares: no plan on a private/secure surface, no plan while the viewport is
        // too small for her.
        if (snapshot.IsBlockedByPrivacyOrFocus || snapshot.IsSecureInputFocused)
            return null;
        // Both sides must be at least 1.2 pet sizes; e.g. a pet of 80 px needs a viewport of at
        // least 96 by 96 px.
        if (snapshot.ViewportWidth < snapshot.PetSize * 1.2d || snapshot.ViewportHeight < snapshot.PetSize * 1.2d)
            return null;

        // Min and Max tolerate a config whose bounds are swapped; e.g. StareMin 3 and StareMax 1
        // still yield a uniform value in [1, 3), since NextDouble never reaches 1.
        double minStare = Math.Min(config.StareMinSeconds, config.StareMaxSeconds);
        double maxStare = Math.Max(config.StareMinSeconds, config.StareMaxSeconds);
        double stareAfter = minStare + rng.NextDouble() * (maxStare - minStare);
        // True with probability 0.45. Most planners pass it through, but GapNap, InputWatch and
        // Surf force it off, BlankWait forces it on and Startle derives it from the variant.
        bool glance = rng.NextDouble() < 0.45d;

        // isManualTrigger reaches only the planners that gate on a trigger condition; Push, Swat,
        // ImageNap, Tabs, CornerRub, ScrollTrack and ImageSniff plan the same way either way.
        return kind switch
        {
            WebPlayKind.Push => PlanPush(snapshot, config, stareAfter, glance, variantPicker, rng),
            WebPlayKind.Swat => PlanSwat(snapshot, stareAfter, glance, variantPicker, rng),
            WebPlayKind.ImageNap => PlanImageNap(snapshot, config, stareAfter, glance, variantPicker, rng),
            WebPlayKind.Watch => PlanWatch(snapshot, stareAfter, glance, isManualTrigger, variantPicker, rng),
            WebPlayKind.Pounce => PlanPounce(snapshot, config, stareAfter, glance, isManualTrigger, variantPicker, rng),
            WebPlayKind.Tabs => PlanTabs(snapshot, stareAfter, glance, variantPicker, rng),
            WebPlayKind.GapNap => PlanGapNap(snapshot, config, stareAfter, isManualTrigger, variantPicker, rng),
            WebPlayKind.Startle => PlanStartle(snapshot, config, isManualTrigger, variantPicker, rng),
            WebPlayKind.BlankWait => PlanBlankWait(snapshot, isManualTrigger, variantPicker, rng),
            WebPlayKind.InputWatch => PlanInputWatch(snapshot, stareAfter, isManualTrigger, variantPicker, rng),
            WebPlayKind.Surf => PlanSurf(snapshot, isManualTrigger, variantPicker, rng),
            WebPlayKind.CornerRub => PlanCornerRub(snapshot, stareAfter, glance, variantPicker, rng),
            WebPlayKind.LinkTease => PlanLinkTease(snapshot, stareAfter, glance, isManualTrigger, variantPicker, rng),
            WebPlayKind.ScrollTrack => PlanScrollTrack(snapshot, stareAfter, glance, variantPicker, rng),
            WebPlayKind.ImageSniff => PlanImageSniff(snapshot, stareAfter, glance, variantPicker, rng),
            _ => null,
        };
    }

    /// <summary>
    /// True when <paramref name="el"/>'s rect (clipped to the visual viewport) still has a usable on-screen area —
    /// the shared "target actually visible" filter every kind's eligibility applies.
    /// </summary>
    private static bool InsideViewport(WebElementRect el, WebPageSnapshot snap)
    {
        // Rects that fail IsValid are rejected before any clipping is done.
        if (!el.IsValid) return false;
        // Intersects the rect with the viewport and needs at least 12 px by 8 px of overlap. E.g.
        // a rect spanning x 0 to 100 in a viewport starting at 95 keeps 5 px and fails. A rect
        // wholly outside gives a negative extent and also fails.
        double l = Math.Max(el.Left, snap.ViewportLeft);
        double t = Math.Max(el.Top, snap.ViewportTop);
        double r = Math.Min(el.Right, snap.ViewportRight);
        double b = Math.Min(el.Bottom, snap.ViewportBottom);
        return r - l >= 12.0d && b - t >= 8.0d;
    }

    /// <summary>
    /// Euclidean distance, used to rank candidates by nearness to her foot or to the cursor.
    /// </summary>
    private static double Dist(double x1, double y1, double x2, double y2) => Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

    /// <summary>
    /// Push picks a text line near her foot and carves a word-sized strip off its right end as the
    /// target. It also looks for a lower rest line and draws a delay from the word-restore range.
    /// </summary>
    private static WebPlayPlan? PlanPush(WebPageSnapshot snap, WebPlayConfig cfg, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // Lines must be at least 0.85 pet sizes wide and 10 px to 0.7 pet sizes tall. The top must
        // lie at least 0.65 pet sizes below the viewport top, and the bottom at least 0.35 pet
        // sizes above the viewport bottom.
        List<WebElementRect> lines = snap.Elements
            .Where(e => e.Kind == WebElementKind.TextLine
                && InsideViewport(e, snap)
                && e.Width >= pet * MinTextLineWidthBodies
                && e.Height >= 10.0d && e.Height <= pet * 0.7d
                && e.Top >= snap.ViewportTop + (pet * 0.65d)
                && e.Bottom <= snap.ViewportBottom - (pet * 0.35d))
            .ToList();
        if (lines.Count == 0) return null;

        // Ranked by the line's bottom-right corner, the end where the strip is cut.
        WebElementRect chosen = lines.MinBy(l => Dist(l.Right, l.Bottom, snap.PetFoot.X, snap.PetFoot.Y));
        // The strip is 2.4 times the line height, clamped to 0.35 to 0.72 pet sizes; e.g. pet 80
        // and height 20 give 48 px, inside the 28 to 57.6 px range.
        double coverPx = Math.Clamp(chosen.Height * 2.4d, pet * 0.35d, pet * 0.72d);
        // Max clamps the strip's left edge to the line's own left edge.
        WebElementRect word = new(Math.Max(chosen.Left, chosen.Right - coverPx), chosen.Top, chosen.Right, chosen.Bottom, WebElementKind.TextLine);
        // She stands 0.34 pet sizes left of the strip, but never nearer than 0.45 pet sizes to the
        // viewport's left edge.
        double standX = Math.Max(snap.ViewportLeft + (pet * 0.45d), word.Left - (pet * 0.34d));

        // The nearest line below the pushed one that overlaps the word's horizontal span doubles as her rest spot.
        WebElementRect? restLine = lines
            .Where(l => l.Top > chosen.Bottom + 4.0d
                && l.Left <= word.Right + (pet * 0.5d)
                && l.Right >= word.Left - (pet * 0.3d))
            .OrderBy(l => l.Top)
            .Cast<WebElementRect?>().FirstOrDefault();

        // The picker is called only once a target exists, so an early null never consumes a
        // variant draw.
        WebPlayVariant variant = picker.Pick(WebPlayKind.Push, snap.SecondsSinceUserInput, rng);
        // The restore delay uses the same swap-tolerant uniform draw as the stare delay.
        double minRestore = Math.Min(cfg.WordRestoreMinSeconds, cfg.WordRestoreMaxSeconds);
        double maxRestore = Math.Max(cfg.WordRestoreMinSeconds, cfg.WordRestoreMaxSeconds);
        double restoreAfter = minRestore + rng.NextDouble() * (maxRestore - minRestore);

        // She stands on the pushed line's bottom edge. restLine may be null when no lower line
        // overlaps the word's span.
        return new WebPlayPlan(WebPlayKind.Push, variant, word, new WebGeoPoint(standX, chosen.Bottom), false, stare, glance, 0.0d, restLine, null, 1, restoreAfter);
    }

    /// <summary>
    /// Swat targets a strip placed just ahead of her foot inside the nearest line at least 1.05 pet
    /// sizes wide. Unlike Push it has no bottom-margin rule, and its pass count depends on the
    /// variant.
    /// </summary>
    private static WebPlayPlan? PlanSwat(WebPageSnapshot snap, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> lines = snap.Elements
            .Where(e => e.Kind == WebElementKind.TextLine
                && InsideViewport(e, snap)
                && e.Width >= pet * 1.05d
                && e.Height >= 10.0d && e.Height <= pet * 0.7d
                && e.Top >= snap.ViewportTop + (pet * 0.65d))
            .ToList();
        if (lines.Count == 0) return null;

        // Ranked by the line's bottom-center distance to her foot, because the strip can sit
        // anywhere along the line.
        WebElementRect chosen = lines.MinBy(l => Dist(l.CenterX, l.Bottom, snap.PetFoot.X, snap.PetFoot.Y));
        // The strip is 2.6 times the height, clamped to 0.38 to 0.72 pet sizes; e.g. pet 100 and
        // height 12 give 31.2, which is raised to 38.
        double coverPx = Math.Clamp(chosen.Height * 2.6d, pet * 0.38d, pet * 0.72d);
        // Place the strip just ahead of where she stands, kept inside the line with a margin on either side.
        double u = chosen.Left + (pet * 0.65d);
        // u is the leftmost allowed strip start, 0.65 pet sizes into the line; v is the rightmost
        // start that still leaves 0.1 pet sizes before the line's end.
        double v = chosen.Right - coverPx - (pet * 0.1d);
        // The preferred start is 0.3 pet sizes right of her foot, clamped to [u, v], and Max lets
        // u win when u exceeds v. E.g. a line from 100 to 300, pet 100 and cover 50 give u=165 and
        // v=240; a foot at 400 prefers 430, which is clamped to 240.
        double stripX = Math.Max(u, Math.Min(v, snap.PetFoot.X + (pet * 0.3d)));
        // The right edge is capped at the line's end, which narrows the strip when u won over v on
        // a short line.
        WebElementRect strip = new(stripX, chosen.Top, Math.Min(chosen.Right, stripX + coverPx), chosen.Bottom, WebElementKind.TextLine);
        // She stands 0.32 pet sizes left of the strip, but never nearer than 0.42 pet sizes to the
        // viewport's left edge.
        double standX = Math.Max(snap.ViewportLeft + (pet * 0.42d), strip.Left - (pet * 0.32d));

        WebPlayVariant variant = picker.Pick(WebPlayKind.Swat, snap.SecondsSinceUserInput, rng);
        // SwatCombo draws 2 or 3 passes, since Next's upper bound is exclusive. SwatThenSniff
        // fixes 2, and every other variant gives 1.
        int passCount = variant switch
        {
            WebPlayVariant.SwatCombo => rng.Next(2, 4),
            WebPlayVariant.SwatThenSniff => 2,
            _ => 1,
        };

        // The pass count and a fixed 3.0 fill the trailing slots where Push passes 1 and its
        // restore delay.
        return new WebPlayPlan(WebPlayKind.Swat, variant, strip, new WebGeoPoint(standX, chosen.Bottom), false, stare, glance, 0.0d, null, null, passCount, 3.0d);
    }

    /// <summary>
    /// Picks one image, weighted by its <c>BrightnessHint</c>; falls back to a uniform
    /// <paramref name="rng"/> pick when no image carries a hint.
    /// </summary>
    public static WebElementRect PickWeightedImage(IReadOnlyList<WebElementRect> images, Random rng)
    {
        // With no hints at all, every image would weigh the same 0.5-hint weight anyway, so a
        // uniform integer pick gives the same distribution.
        if (!images.Any(i => i.BrightnessHint.HasValue))
            return images[rng.Next(images.Count)];

        // weight = 0.25 + clamp(hint, 0, 1)² × 1.75; an image without a hint counts as 0.5.
        double[] weights = new double[images.Count];
        // Weights run from 0.25 at hint 0 to 2.0 at hint 1; hint 0.5 gives 0.25 + 0.4375 = 0.6875.
        // Clamping keeps out-of-range hints inside that span.
        double total = 0.0d;
        for (int i = 0; i < images.Count; i++)
        {
            double hint = Math.Clamp(images[i].BrightnessHint ?? 0.5d, 0.0d, 1.0d);
            weights[i] = 0.25d + (hint * hint * 1.75d);
            total += weights[i];
        }
        // Roulette selection: roll falls in [0, total), and weights are subtracted in list order
        // until it drops to zero or below. E.g. weights 0.25 and 2.0 (total 2.25) with roll 1.0 go
        // to 0.75, then to -1.25, which picks the second image.
        double roll = rng.NextDouble() * total;
        for (int i = 0; i < images.Count; i++)
        {
            roll -= weights[i];
            if (roll <= 0.0d) return images[i];
        }
        // Reached only when floating-point rounding leaves roll just above zero after the last
        // subtraction.
        return images[^1];
    }

    /// <summary>
    /// ImageNap needs an image at least 1.5 by 1.0 pet sizes. It chooses by brightness weight
    /// rather than nearness and draws its duration from the ImageNap config range.
    /// </summary>
    private static WebPlayPlan? PlanImageNap(WebPageSnapshot snap, WebPlayConfig cfg, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> images = snap.Elements
            .Where(e => e.Kind == WebElementKind.Image
                && InsideViewport(e, snap)
                && e.Width >= pet * ImageNapMinWidthBodies
                && e.Height >= pet * ImageNapMinHeightBodies)
            .ToList();
        if (images.Count == 0) return null;

        WebElementRect image = PickWeightedImage(images, rng);
        WebPlayVariant variant = picker.Pick(WebPlayKind.ImageNap, snap.SecondsSinceUserInput, rng);

        // PeekEdge rests lower, at the lesser of 0.1 pet sizes above the bottom and 85% down the
        // image; other variants use 0.14 pet sizes and 62%. E.g. image top 0, height 200 and pet
        // 100 give min(190, 170) = 170 for peek and min(186, 124) = 124 otherwise.
        double restingTop = variant == WebPlayVariant.ImageNapPeekEdge
            ? Math.Min(image.Bottom - (pet * 0.1d), image.Top + (image.Height * 0.85d))
            : Math.Min(image.Bottom - (pet * 0.14d), image.Top + (image.Height * 0.62d));
        // She rests on the image's centerline, low on the rect, so she plainly walks onto it.
        var standPoint = new WebGeoPoint(image.CenterX, restingTop);

        // The duration uses the same swap-tolerant uniform draw as the stare delay.
        double minDur = Math.Min(cfg.ImageNapMinSeconds, cfg.ImageNapMaxSeconds);
        double maxDur = Math.Max(cfg.ImageNapMinSeconds, cfg.ImageNapMaxSeconds);
        double duration = minDur + rng.NextDouble() * (maxDur - minDur);

        return new WebPlayPlan(WebPlayKind.ImageNap, variant, image, standPoint, false, stare, glance, duration, null);
    }

    /// <summary>
    /// Watch needs a video at least 1.35 by 0.85 pet sizes. It applies the trigger rule, keeps the
    /// largest video and places her below, left of or right of it.
    /// </summary>
    private static WebPlayPlan? PlanWatch(WebPageSnapshot snap, double stare, bool glance, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> eligible = snap.Elements
            .Where(e => e.Kind == WebElementKind.Video
                && InsideViewport(e, snap)
                && e.Width >= pet * 1.35d
                && e.Height >= pet * 0.85d)
            .ToList();
        if (eligible.Count == 0) return null;

        // With visual-slice permission only an animating video qualifies; without it, any eligible video once
        // typing has been idle long enough. A manual trigger accepts every eligible video.
        List<WebElementRect> candidates = eligible
            .Where(v => manual || (snap.HasVisualSlicePermission ? v.IsAnimatingHint : snap.SecondsSinceTyping >= WatchFallbackIdleTypingSeconds))
            .ToList();
        if (candidates.Count == 0) return null;

        // Area uses the full rect, not the part clipped to the viewport.
        WebElementRect video = candidates.MaxBy(v => v.Width * v.Height);

        // Room below the video → stand below it; else room on its left → stand left of it; else stand right of
        // it, facing back toward it.
        WebGeoPoint standPoint;
        bool faceAfter;
        // Room below means at least 0.42 pet sizes between the video's bottom and the viewport's
        // bottom.
        if (snap.ViewportBottom - video.Bottom >= pet * 0.42d)
        {
            // x sits 16% of the video width left of its center and is kept 0.5 pet sizes inside
            // the viewport sides. y is 0.32 pet sizes below the video, but at least 6 px above the
            // viewport bottom.
            double x = Math.Clamp(video.CenterX - (video.Width * 0.16d), snap.ViewportLeft + (pet * 0.5d), snap.ViewportRight - (pet * 0.5d));
            standPoint = new WebGeoPoint(x, Math.Min(snap.ViewportBottom - 6.0d, video.Bottom + (pet * 0.32d)));
            faceAfter = false;
        }
        else if (video.Left - snap.ViewportLeft >= pet * 0.9d)
        {
            // Left placement needs 0.9 pet sizes of margin; she stands 0.45 pet sizes left of the
            // video, level with its bottom.
            standPoint = new WebGeoPoint(video.Left - (pet * 0.45d), video.Bottom);
            faceAfter = false;
        }
        else
        {
            // Right placement is capped 0.45 pet sizes inside the viewport's right edge.
            standPoint = new WebGeoPoint(Math.Min(snap.ViewportRight - (pet * 0.45d), video.Right + (pet * 0.45d)), video.Bottom);
            faceAfter = true;
        }

        WebPlayVariant variant = picker.Pick(WebPlayKind.Watch, snap.SecondsSinceUserInput, rng);
        // The duration is uniform in [14, 36) seconds.
        double duration = 14.0d + (rng.NextDouble() * 22.0d);

        return new WebPlayPlan(WebPlayKind.Watch, variant, video, standPoint, faceAfter, stare, glance, duration, null);
    }

    /// <summary>
    /// Pounce targets the current text selection rather than any rect from the element list.
    /// </summary>
    private static WebPlayPlan? PlanPounce(WebPageSnapshot snap, WebPlayConfig cfg, double stare, bool glance, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // The selection must exist, pass InsideViewport, and be at least 0.22 pet sizes wide and 8
        // px tall.
        if (snap.SelectionRect is not { } selection || !InsideViewport(selection, snap)
            || selection.Width < pet * 0.22d || selection.Height < 8.0d)
            return null;
        // Unless triggered manually, the selection must have held still long enough.
        if (!manual && snap.SelectionStableSeconds < cfg.PounceHoldSeconds)
            return null;

        WebPlayVariant variant = picker.Pick(WebPlayKind.Pounce, snap.SecondsSinceUserInput, rng);

        // sniffFromRight is true when her foot is at or left of the selection's center, and
        // faceAfter is its negation.
        bool sniffFromRight = snap.PetFoot.X <= selection.CenterX;
        bool faceAfter = !sniffFromRight;

        // Only PounceMissGroom shifts her off center, by 0.55 pet sizes, rightward when
        // sniffFromRight and leftward otherwise. Every other variant stands at the selection's
        // center.
        double offsetFromCenter = variant == WebPlayVariant.PounceMissGroom
            ? (0.55d * pet) * (sniffFromRight ? 1.0d : -1.0d)
            : 0.0d;
        // The stand x is kept 0.45 pet sizes inside both viewport sides.
        double standX = Math.Clamp(selection.CenterX + offsetFromCenter, snap.ViewportLeft + (pet * 0.45d), snap.ViewportRight - (pet * 0.45d));

        // A miss ends in a short groom; a regular pounce lasts longer.
        double duration = variant == WebPlayVariant.PounceMissGroom ? 4.0d : 12.0d;

        // The stare is capped at 0.75 s, so a drawn 2.1 becomes 0.75.
        return new WebPlayPlan(WebPlayKind.Pounce, variant, selection, new WebGeoPoint(standX, selection.Bottom), faceAfter, Math.Min(stare, 0.75d), glance, duration, null);
    }

    /// <summary>
    /// Tabs plans a walk along a row of tabs that ends on the active tab.
    /// </summary>
    private static WebPlayPlan? PlanTabs(WebPageSnapshot snap, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // Tabs must be at least 32 px wide and 16 px to 0.75 pet sizes tall. They are sorted left
        // to right, so row order and indices follow screen order.
        List<WebElementRect> tabs = snap.Elements
            .Where(e => e.Kind is WebElementKind.Tab or WebElementKind.ActiveTab
                && InsideViewport(e, snap)
                && e.Width >= 32.0d
                && e.Height >= 16.0d && e.Height <= pet * 0.75d)
            .OrderBy(e => e.Left)
            .ToList();
        if (tabs.Count < 2) return null;

        // Keep the largest row of tabs sharing a center line, then walk up to 4 tabs from her nearer end of the
        // row toward the active tab.
        List<WebElementRect> row = [];
        // Each tab anchors a group of tabs whose centers lie within 0.35 pet sizes of it
        // vertically. A later group replaces the kept one only if it is strictly larger, so ties
        // keep the earlier group, and groups stay in left-to-right order.
        foreach (WebElementRect anchor in tabs)
        {
            List<WebElementRect> group = tabs.Where(t => Math.Abs(t.CenterY - anchor.CenterY) <= pet * 0.35d).ToList();
            if (group.Count > row.Count) row = group;
        }
        // Two or more tabs can still fail here when no two of them share a center line.
        if (row.Count < 2) return null;

        // If several active tabs share the row, the leftmost one counts.
        int activeIndex = row.FindIndex(t => t.Kind == WebElementKind.ActiveTab);
        if (activeIndex < 0) activeIndex = row.Count - 1; // no active marker — treat the last visible tab as the walk goal
        // She starts at whichever row end is horizontally nearer her foot, and a tie favors the
        // left end.
        int standIndex = Math.Abs(row[0].CenterX - snap.PetFoot.X) <= Math.Abs(row[row.Count - 1].CenterX - snap.PetFoot.X) ? 0 : row.Count - 1;

        var path = new List<WebElementRect>();
        if (standIndex <= activeIndex)
        {
            // Walking rightward covers indices from max(start, active - 4) to the active index
            // inclusive; e.g. start 0 and active 7 give tabs 3 through 7.
            for (int i = Math.Max(standIndex, activeIndex - 4); i <= activeIndex; i++) path.Add(row[i]);
        }
        else
        {
            // Walking leftward mirrors it, from min(start, active + 4) down to the active index.
            for (int i = Math.Min(standIndex, activeIndex + 4); i >= activeIndex; i--) path.Add(row[i]);
        }
        // A single-entry path arises only when her start index equals the active index.
        if (path.Count < 2)
        {
            // standIndex was the active tab itself — just stroll across a single neighbor.
            int other = activeIndex == 0 ? 1 : activeIndex - 1;
            // The neighbor is the tab left of the active one, or index 1 when the active tab is
            // first. The row holds at least 2 tabs, so both indices exist.
            path = new List<WebElementRect> { row[other], row[activeIndex] };
        }

        WebElementRect goal = path[^1];
        WebPlayVariant variant = picker.Pick(WebPlayKind.Tabs, snap.SecondsSinceUserInput, rng);

        // The goal is the active tab in every branch. faceAfter is set when she walked leftward,
        // and the stare is capped at 0.6 s.
        return new WebPlayPlan(WebPlayKind.Tabs, variant, goal, new WebGeoPoint(goal.CenterX, goal.Bottom), standIndex > activeIndex, Math.Min(stare, 0.6d), glance, 8.0d, null, path);
    }

    /// <summary>
    /// GapNap requires enough scroll-only reading time unless the trigger is manual. It then takes
    /// the paragraph gap nearest her foot.
    /// </summary>
    private static WebPlayPlan? PlanGapNap(WebPageSnapshot snap, WebPlayConfig cfg, double stare, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        if (!manual && snap.ScrollOnlyReadingSeconds < cfg.GapNapReadSeconds) return null;

        // Reported gaps must be at least 1 pet size wide and 0.45 pet sizes tall.
        List<WebElementRect> gaps = snap.Elements
            .Where(e => e.Kind == WebElementKind.ParagraphGap
                && InsideViewport(e, snap)
                && e.Width >= pet * 1.0d
                && e.Height >= pet * 0.45d)
            .ToList();
        if (gaps.Count == 0)
        {
            // Fallback: derive gaps from the whitespace between consecutive wide-enough text lines.
            List<WebElementRect> lines = snap.Elements
                .Where(e => e.Kind == WebElementKind.TextLine && InsideViewport(e, snap) && e.Width >= pet * 0.9d)
                .OrderBy(e => e.Top)
                .ToList();
            // Each adjacent pair of lines, ordered by top, yields a gap when the space between
            // them is 0.45 to 2.4 pet sizes and they overlap horizontally by at least 1 pet size.
            // E.g. pet 80, line A ending at y 100 over x 0 to 400, and line B starting at y 150
            // over x 40 to 300 give a gap spanning x 40 to 300 and y 100 to 150. Overlapping lines
            // give a negative height and are skipped.
            for (int i = 0; i < lines.Count - 1; i++)
            {
                double gapHeight = lines[i + 1].Top - lines[i].Bottom;
                if (gapHeight < pet * 0.45d || gapHeight > pet * 2.4d) continue;
                double left = Math.Max(lines[i].Left, lines[i + 1].Left);
                double right = Math.Min(lines[i].Right, lines[i + 1].Right);
                if (right - left < pet * 1.0d) continue;
                gaps.Add(new WebElementRect(left, lines[i].Bottom, right, lines[i + 1].Top, WebElementKind.ParagraphGap));
            }
        }
        if (gaps.Count == 0) return null;

        // Ranked by the gap's bottom-center distance to her foot.
        WebElementRect gap = gaps.MinBy(g => Dist(g.CenterX, g.Bottom, snap.PetFoot.X, snap.PetFoot.Y));
        WebPlayVariant variant = picker.Pick(WebPlayKind.GapNap, snap.SecondsSinceUserInput, rng);

        // She stands 4 px above the gap's bottom, glance is forced off, and the duration is
        // uniform in [25, 95) seconds.
        return new WebPlayPlan(WebPlayKind.GapNap, variant, gap, new WebGeoPoint(gap.CenterX, gap.Bottom - 4.0d), false, stare, false, 25.0d + (rng.NextDouble() * 70.0d));
    }

    private static WebPlayPlan? PlanStartle(WebPageSnapshot snap, WebPlayConfig cfg, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // Converts the configured radius from pet sizes to pixels.
        double radiusPx = cfg.StartleRadiusBodies * pet;

        List<WebElementRect> candidates = snap.Elements
            .Where(e => (e.Kind == WebElementKind.Button || e.Kind == WebElementKind.Link) && InsideViewport(e, snap))
            .ToList();

        WebElementRect cover;
        if (!manual)
        {
            WebGeoPoint click = snap.LastClickPoint ?? default;
            // An automatic startle needs a click within the last 1.2 s that landed within radiusPx
            // of her foot. The default point from the line above is never used, because a null
            // click returns here.
            if (snap.LastClickPoint is null || snap.SecondsSinceLastClick > 1.2d)
                return null;
            if (snap.PetFoot.DistanceTo(click) > radiusPx)
                return null;

            // Prefer a button/link rect containing the click point (with 12px of slack); otherwise use a
            // button-sized box centered on the click.
            cover = candidates
                .Cast<WebElementRect?>()
                .FirstOrDefault(c => click.X >= c!.Value.Left - 12.0d && click.X <= c.Value.Right + 12.0d
                    && click.Y >= c.Value.Top - 12.0d && click.Y <= c.Value.Bottom + 12.0d)
                ?? new WebElementRect(click.X - 24.0d, click.Y - 12.0d, click.X + 24.0d, click.Y + 12.0d, WebElementKind.Button);
        }
        else
        {
            if (candidates.Count == 0) return null;
            // A manual trigger takes the visible button or link whose center is nearest her foot,
            // and there is no click to match.
            cover = candidates.MinBy(c => Dist(c.CenterX, c.CenterY, snap.PetFoot.X, snap.PetFoot.Y));
        }

        WebPlayVariant variant = picker.Pick(WebPlayKind.Startle, snap.SecondsSinceUserInput, rng);

        // faceAfter is set when the covered rect's center lies left of her foot. She stays where
        // she stands, the stare is zero, and glance is on only for StartleGlanceBack.
        bool faceAfter = cover.CenterX < snap.PetFoot.X;
        return new WebPlayPlan(WebPlayKind.Startle, variant, cover, snap.PetFoot, faceAfter, 0.0d, variant == WebPlayVariant.StartleGlanceBack);
    }

    /// <summary>
    /// BlankWait targets empty pages.
    /// </summary>
    private static WebPlayPlan? PlanBlankWait(WebPageSnapshot snap, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // Counts every visible element except tabs and scrollbar thumbs; more than 2 blocks an
        // automatic trigger.
        int crowded = snap.Elements.Count(e => e.Kind is not WebElementKind.Tab and not WebElementKind.ActiveTab and not WebElementKind.ScrollbarThumb && InsideViewport(e, snap));
        if (!manual && crowded > 2) return null;

        // Builds a synthetic gap 1.6 pet sizes wide and 0.8 tall, centered horizontally, with its
        // bottom 62% down the viewport. E.g. a viewport of 0 to 1000 by 0 to 800 with pet 100
        // gives x 420 to 580 and y 416 to 496.
        double centerX = (snap.ViewportLeft + snap.ViewportRight) / 2.0d;
        double above = snap.ViewportTop + (snap.ViewportHeight * 0.62d);
        var fauxGap = new WebElementRect(centerX - (pet * 0.8d), above - (pet * 0.8d), centerX + (pet * 0.8d), above, WebElementKind.ParagraphGap);
        WebPlayVariant variant = picker.Pick(WebPlayKind.BlankWait, snap.SecondsSinceUserInput, rng);

        // The stare is fixed at 0.5, glance is always on and the duration is 18.
        return new WebPlayPlan(WebPlayKind.BlankWait, variant, fauxGap, new WebGeoPoint(centerX, above), false, 0.5d, true, 18.0d);
    }

    /// <summary>
    /// <see cref="WebPlayKind.InputWatch"/>: targets a visible input box at least 0.95× her size wide, no taller
    /// than 0.78× her size, with room above it for her to stand on its top edge.
    /// </summary>
    private static WebPlayPlan? PlanInputWatch(WebPageSnapshot snap, double stare, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // An automatic trigger is skipped while BodyTypingWatchActive is set.
        if (!manual && snap.BodyTypingWatchActive) return null;

        // Inputs must also be at least 16 px tall, with their top at least 0.75 pet sizes below
        // the viewport top.
        List<WebElementRect> inputs = snap.Elements
            .Where(e => e.Kind == WebElementKind.InputBox
                && InsideViewport(e, snap)
                && e.Width >= pet * 0.95d
                && e.Height >= 16.0d && e.Height <= pet * 0.78d
                && e.Top >= snap.ViewportTop + (pet * 0.75d))
            .ToList();
        if (inputs.Count == 0) return null;

        // Take the box whose top center is nearest her and stand on its top edge.
        WebElementRect input = inputs.MinBy(b => Dist(b.CenterX, b.Top, snap.PetFoot.X, snap.PetFoot.Y));
        WebPlayVariant variant = picker.Pick(WebPlayKind.InputWatch, snap.SecondsSinceUserInput, rng);

        // Glance is forced off and the duration is fixed at 16.
        return new WebPlayPlan(WebPlayKind.InputWatch, variant, input, new WebGeoPoint(input.CenterX, input.Top), false, stare, false, 16.0d, null, null);
    }

    /// <summary>
    /// Surf picks the line she moves to after the page scrolls under the line she is perched on.
    /// </summary>
    private static WebPlayPlan? PlanSurf(WebPageSnapshot snap, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> lines = snap.Elements
            .Where(e => e.Kind == WebElementKind.TextLine
                && InsideViewport(e, snap)
                && e.Width >= pet * MinTextLineWidthBodies)
            .OrderBy(e => e.Top)
            .ToList();
        // At least two wide-enough lines are needed, so a different line can exist to move to.
        if (lines.Count < 2) return null;

        // Use the line she's perched on; a manual trigger falls back to the middle line.
        WebElementRect currentLine;
        if (snap.PerchedOnTextLine is { } p)
        {
            currentLine = p;
        }
        else if (manual)
        {
            // The middle index rounds down; 4 or 5 lines both give index 2.
            currentLine = lines[lines.Count / 2];
        }
        else
        {
            return null;
        }

        // An automatic trigger needs a recent vertical scroll of at least 4 px in either
        // direction, while a manual trigger skips this and the perch requirement.
        if (!manual && Math.Abs(snap.RecentScrollDeltaY) < 4.0d) return null;

        // Projects her line's bottom by subtracting the scroll delta; e.g. bottom 300 with delta
        // 120 gives 180.
        double scrolledY = currentLine.Bottom - snap.RecentScrollDeltaY;
        // Off-top means the projected y lies within 0.55 pet sizes of the viewport top; off-bottom
        // means within 0.45 pet sizes of its bottom.
        bool scrolledOffTop = scrolledY <= snap.ViewportTop + (pet * 0.55d);
        bool scrolledOffBottom = scrolledY >= snap.ViewportBottom - (pet * 0.45d);

        WebElementRect next;
        // Off-top, or a manual trigger with a non-negative delta, takes the first line below both
        // the viewport top plus 0.95 pet sizes and her current line. With none, it takes the last
        // line. This test runs first, so it wins when both flags hold.
        if (scrolledOffTop || (manual && snap.RecentScrollDeltaY >= 0.0d))
            next = lines.Where(l => l.Bottom > snap.ViewportTop + (pet * 0.95d) && l.Bottom > currentLine.Bottom).Cast<WebElementRect?>().FirstOrDefault() ?? lines[^1];
        else if (scrolledOffBottom)
            next = lines.Where(l => l.Bottom < snap.ViewportBottom - (pet * 0.65d) && l.Bottom < currentLine.Bottom).Cast<WebElementRect?>().LastOrDefault() ?? lines[0];
        else
            next = lines.MinBy(l => Math.Abs(l.Bottom - scrolledY));

        WebPlayVariant variant = picker.Pick(WebPlayKind.Surf, snap.SecondsSinceUserInput, rng);
        // Keep her current x where the next line allows it.
        double standX = Math.Clamp(snap.PetFoot.X, next.Left + (pet * 0.4d), next.Right - (pet * 0.4d));
        bool faceAfter = next.CenterX < snap.PetFoot.X;

        // The target rect is her current line, and the next line fills the slot where Push passes
        // its rest line. Stare and the duration argument are both zero.
        return new WebPlayPlan(WebPlayKind.Surf, variant, currentLine, new WebGeoPoint(standX, next.Bottom), faceAfter, 0.0d, false, 0.0d, next);
    }

    /// <summary>
    /// CornerRub takes the image nearest her foot that is at least 0.85 pet sizes wide
    /// (MinTextLineWidthBodies) and 0.75 pet sizes tall.
    /// </summary>
    private static WebPlayPlan? PlanCornerRub(WebPageSnapshot snap, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> images = snap.Elements
            .Where(e => e.Kind == WebElementKind.Image
                && InsideViewport(e, snap)
                && e.Width >= pet * MinTextLineWidthBodies
                && e.Height >= pet * 0.75d)
            .ToList();
        if (images.Count == 0) return null;

        WebElementRect image = images.MinBy(i => Dist(i.CenterX, i.Bottom, snap.PetFoot.X, snap.PetFoot.Y));
        // She rubs from the left when at least 0.55 pet sizes of viewport lie left of the image;
        // otherwise from the right, with faceAfter set.
        bool rubFromLeft = (image.Left - snap.ViewportLeft) >= (pet * 0.55d);
        // She stands 0.24 pet sizes outside the chosen side, level with the image's bottom.
        double standX = rubFromLeft ? image.Left - (pet * 0.24d) : image.Right + (pet * 0.24d);

        WebPlayVariant variant = picker.Pick(WebPlayKind.CornerRub, snap.SecondsSinceUserInput, rng);
        return new WebPlayPlan(WebPlayKind.CornerRub, variant, image, new WebGeoPoint(standX, image.Bottom), !rubFromLeft, stare, glance);
    }

    private static WebPlayPlan? PlanLinkTease(WebPageSnapshot snap, double stare, bool glance, bool manual, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> links = snap.Elements
            .Where(e => (e.Kind == WebElementKind.Link || e.Kind == WebElementKind.Button)
                && InsideViewport(e, snap)
                && e.Width >= 24.0d
                && e.Height >= 12.0d && e.Height <= pet * 0.65d)
            .ToList();
        if (links.Count == 0) return null;

        WebElementRect link;
        // An automatic trigger with a known cursor ranks links by distance to the cursor. A manual
        // trigger, or a missing cursor, ranks them by bottom-center distance to her foot.
        if (!manual && snap.CursorPoint is { } cur)
        {
            link = links.MinBy(l => Dist(l.CenterX, l.CenterY, cur.X, cur.Y));
            // An automatic trigger needs the cursor within 1.4× her size of that link.
            if (Dist(link.CenterX, link.CenterY, cur.X, cur.Y) > pet * 1.4d) return null;
        }
        else
        {
            link = links.MinBy(l => Dist(l.CenterX, l.Bottom, snap.PetFoot.X, snap.PetFoot.Y));
        }

        // She stands 0.34 pet sizes left of the link, but never nearer than 0.45 pet sizes to the
        // viewport's left edge.
        double standX = Math.Max(snap.ViewportLeft + (pet * 0.45d), link.Left - (pet * 0.34d));
        WebPlayVariant variant = picker.Pick(WebPlayKind.LinkTease, snap.SecondsSinceUserInput, rng);

        return new WebPlayPlan(WebPlayKind.LinkTease, variant, link, new WebGeoPoint(standX, link.Bottom), false, stare, glance);
    }

    private static WebPlayPlan? PlanScrollTrack(WebPageSnapshot snap, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        // Takes the first visible scrollbar thumb in snapshot order; with none, there is no plan.
        if (snap.Elements.Cast<WebElementRect?>().FirstOrDefault(e => e!.Value.Kind == WebElementKind.ScrollbarThumb && InsideViewport(e.Value, snap)) is not { } thumb)
            return null;

        // She stands 0.45 pet sizes left of the thumb, but at least 0.5 pet sizes in from the
        // viewport's left edge.
        double standX = Math.Max(snap.ViewportLeft + (pet * 0.5d), thumb.Left - (pet * 0.45d));
        // Ground y sits 0.25 pet sizes below the thumb's center, clamped between 0.8 pet sizes
        // below the viewport top and 10 px above its bottom. E.g. a viewport from 0 to 600, pet
        // 100 and thumb center 20 give 45, raised to 80.
        double groundY = Math.Clamp(thumb.CenterY + (pet * 0.25d), snap.ViewportTop + (pet * 0.8d), snap.ViewportBottom - 10.0d);

        WebPlayVariant variant = picker.Pick(WebPlayKind.ScrollTrack, snap.SecondsSinceUserInput, rng);
        return new WebPlayPlan(WebPlayKind.ScrollTrack, variant, thumb, new WebGeoPoint(standX, groundY), false, stare, glance, 10.0d);
    }

    /// <summary>
    /// ImageSniff follows the CornerRub pattern with looser size limits of 0.8 by 0.7 pet sizes.
    /// </summary>
    private static WebPlayPlan? PlanImageSniff(WebPageSnapshot snap, double stare, bool glance, WebPlayVariantPicker picker, Random rng)
    {
        double pet = snap.PetSize;
        List<WebElementRect> images = snap.Elements
            .Where(e => e.Kind == WebElementKind.Image
                && InsideViewport(e, snap)
                && e.Width >= pet * 0.8d
                && e.Height >= pet * 0.7d)
            .ToList();
        if (images.Count == 0) return null;

        WebElementRect image = images.MinBy(i => Dist(i.CenterX, i.Bottom, snap.PetFoot.X, snap.PetFoot.Y));
        // Sniffing from the left needs 0.65 pet sizes of viewport margin, and she stands 0.34 pet
        // sizes outside the image's edge.
        bool fromLeft = (image.Left - snap.ViewportLeft) >= (pet * 0.65d);
        double standX = fromLeft ? image.Left - (pet * 0.34d) : image.Right + (pet * 0.34d);

        WebPlayVariant variant = picker.Pick(WebPlayKind.ImageSniff, snap.SecondsSinceUserInput, rng);
        return new WebPlayPlan(WebPlayKind.ImageSniff, variant, image, new WebGeoPoint(standX, image.Bottom), !fromLeft, stare, glance);
    }
}
