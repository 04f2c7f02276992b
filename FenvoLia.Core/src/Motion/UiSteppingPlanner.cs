/*
 * Plans hop sequences for a pet character across the top edges of on-screen UI surfaces, in
 * device-independent units with Y growing downward. Three public planners share one pipeline: one
 * climbs toward a window's top edge, one makes short nearby hops, and one descends to a target
 * surface. Each trims surfaces hidden by other windows or the app's own overlays, filters them by
 * size and position, collapses overlapping duplicates and sorts them by top edge. Each then
 * repeats a loop: collect the surfaces whose rise or drop and horizontal reach fit limits, pick
 * one by weighted randomness, choose a jittered foot X, and append a step that carries the
 * surface's sink depth and wave flag. The caller's Random drives every choice, so identical inputs
 * can yield different paths, and a null result means no usable plan.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// <para>
/// <strong>対象:</strong> 見えている UI 面（テキスト行・タブ・ボタン・窓）の頂辺（上縁）を結ぶ「登り」と、
/// 降りた先の複数の UI 面からランダムに選ぶ経路。
/// </para>
/// <para>
/// <strong>テキスト行（<see cref="UiSurfaceKind.TextLine"/>）の頂辺歩行のみ「しゃくれ」:</strong> 文面を受け止めるための沈み込みと、
/// 行内波アニメーションを付ける。
/// </para>
/// <para><strong>足場選択:</strong> 次点候補のスコア選択と、登りの段数・開始条件に非決定性をごく少量混ぜ、
/// 登り方・降り方のループ感と決定論的な行き詰まりを避ける。</para>
/// </summary>
public static class UiSteppingPlanner
{
    /// <summary>
    /// 面の最小上昇（身長比）。
    /// </summary>
    public const double MinStepRiseBodies = 0.42;
    /// <summary>1 段の最大上昇（身長比）。</summary>
    public const double MaxStepRiseBodies = 1.6;

    /// <summary>初足場のみ緩和する上限（身長比）。開始足元より上のテキスト行を拾いやすくする。</summary>
    public const double FirstStepRelaxedMaxRiseBodies = 2.5;
    /// <summary>
    /// Minimum width of a text line, in body lengths, before it counts as a foothold;
    /// MinWidthForKind multiplies it by the pet size (a 64 dip pet needs lines at least 38.4 dip
    /// wide).
    /// </summary>
    public const double MinTextLineWidthBodies = 0.6;
    /// <summary>
    /// 高さが極端に小さな面（3dp ノッチ等）は足場に使わない（誤検出バンパ対策）。
    /// </summary>
    public const double MinSurfaceHeightDip = 8.0;
    /// <summary>
    /// 高さが極端に大きな面は足場に使わない（背景取り込み対策）。
    /// </summary>
    public const double MaxSurfaceHeightDip = 180.0;

    /// <summary>面の種類ごとの最小幅。</summary>
    private static double MinWidthForKind(UiSurfaceKind kind, double petSizeDip)
    {
        // Widths scale with the pet size. With a 64 dip pet, text lines need 38.4 dip, tabs and
        // both button kinds need 22.4 dip, and every other kind, desktop icons included, needs
        // 28.8 dip.
        return kind switch
        {
            UiSurfaceKind.TextLine => MinTextLineWidthBodies * petSizeDip,
            _ when IsCompactInteractive(kind) => 0.35 * petSizeDip,
            _ => 0.45 * petSizeDip,
        };
    }

    /// <summary>窓に隠れた横方向の切れ目を取り、足場に使える矩形へ分割する。</summary>
    public static List<UiSurfaceRect> ClipUnoccludedSurfaces(
        IReadOnlyList<UiSurfaceRect> surfacesDip,
        IReadOnlyList<UiExclusionRect>? occludingWindowsDip,
        IReadOnlyList<UiExclusionRect>? ownOverlayRectsDip,
        double petSizeDip)
    {
        // The result is built fresh, so the caller's list is never modified; one input surface can
        // yield zero, one or several output rectangles.
        var result = new List<UiSurfaceRect>();
        // An invalid pet size would make every width threshold meaningless, so it yields an empty
        // list rather than unfiltered surfaces.
        if (surfacesDip == null || surfacesDip.Count == 0 || !double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return result;
        }

        for (int i = 0; i < surfacesDip.Count; i++)
        {
            UiSurfaceRect s = surfacesDip[i];
            // A non-finite edge would poison the overlap arithmetic below, so such surfaces are
            // skipped before any other test.
            if (!double.IsFinite(s.Left) || !double.IsFinite(s.Top) || !double.IsFinite(s.Right) || !double.IsFinite(s.Bottom))
            {
                continue;
            }

            double height = s.Bottom - s.Top;
            // The same 8 to 180 dip height band is applied again by PlanClimb and PlanDescend, so
            // surfaces from either path meet the same bounds.
            if (height < MinSurfaceHeightDip || height > MaxSurfaceHeightDip)
            {
                continue;
            }

            // The kind-specific minimum width is tested once on the whole surface here and again
            // on each surviving piece at the end.
            double minW = MinWidthForKind(s.Kind, petSizeDip);
            if (s.Right - s.Left < minW)
            {
                continue;
            }

            // Each surface starts as one horizontal span. Every excluder cuts away its full
            // horizontal extent, even when it covers only part of the surface's height.
            var spans = new List<(double L, double R)> { (s.Left, s.Right) };
            if (occludingWindowsDip != null && occludingWindowsDip.Count > 0)
            {
                for (int w = 0; w < occludingWindowsDip.Count; w++)
                {
                    UiExclusionRect win = occludingWindowsDip[w];
                    if (!double.IsFinite(win.Left) || !double.IsFinite(win.Top) || !double.IsFinite(win.Right) || !double.IsFinite(win.Bottom))
                    {
                        continue;
                    }

                    // Degenerate excluders with zero or negative size are ignored rather than
                    // cutting anything.
                    if (win.Right <= win.Left || win.Bottom <= win.Top)
                    {
                        continue;
                    }

                    // Any positive vertical overlap counts, so a window that touches only one
                    // pixel row of a text line still removes that horizontal range.
                    double vOverlap = Math.Min(s.Bottom, win.Bottom) - Math.Max(s.Top, win.Top);
                    if (vOverlap <= 0)
                    {
                        continue;
                    }

                    // Cuts accumulate: each window works on the spans left by the previous ones,
                    // and the loop stops early once nothing is left.
                    spans = SubtractHorizontalSpan(spans, win.Left, win.Right);
                    if (spans.Count == 0)
                    {
                        break;
                    }
                }
            }

            if (spans.Count == 0)
            {
                continue;
            }

            // 自身の可視オーバーレイ（ピッカー等）に隠れた区間も、他アプリ窓と同様に除く。
            if (ownOverlayRectsDip != null && ownOverlayRectsDip.Count > 0)
            {
                // Same cutting rules as the window loop above, applied to the spans that the
                // windows left over.
                for (int w = 0; w < ownOverlayRectsDip.Count; w++)
                {
                    UiExclusionRect win = ownOverlayRectsDip[w];
                    if (!double.IsFinite(win.Left) || !double.IsFinite(win.Top) || !double.IsFinite(win.Right) || !double.IsFinite(win.Bottom))
                    {
                        continue;
                    }

                    if (win.Right <= win.Left || win.Bottom <= win.Top)
                    {
                        continue;
                    }

                    double vOverlap = Math.Min(s.Bottom, win.Bottom) - Math.Max(s.Top, win.Top);
                    if (vOverlap <= 0)
                    {
                        continue;
                    }

                    spans = SubtractHorizontalSpan(spans, win.Left, win.Right);
                    if (spans.Count == 0)
                    {
                        break;
                    }
                }
            }

            // Cutting can leave slivers. For example, a 40 dip text line cut in the middle may
            // leave two 15 dip pieces, and with a 64 dip pet both fail the 38.4 dip minimum and
            // are dropped.
            for (int j = 0; j < spans.Count; j++)
            {
                (double left, double right) = spans[j];
                if (right - left < minW)
                {
                    continue;
                }

                // Each piece keeps the original top, bottom and kind, so later depth and wave
                // choices match the uncut surface.
                result.Add(new UiSurfaceRect(left, s.Top, right, s.Bottom, s.Kind));
            }
        }

        return result;
    }

    /// <summary>
    /// Removes the open interval from cutLeft to cutRight from every span. For example, [(0,100)]
    /// cut by (30,60) becomes [(0,30),(60,100)], and a cut covering (0,100) entirely yields an
    /// empty list.
    /// </summary>
    private static List<(double L, double R)> SubtractHorizontalSpan(
        List<(double L, double R)> spans,
        double cutLeft,
        double cutRight)
    {
        // An empty or inverted cut returns the same list instance unchanged.
        if (cutRight <= cutLeft)
        {
            return spans;
        }

        // A single cut can split at most one span into two pieces, so the capacity needs only one
        // extra slot.
        var next = new List<(double L, double R)>(spans.Count + 1);
        for (int i = 0; i < spans.Count; i++)
        {
            (double l, double r) = spans[i];
            // Spans that merely touch the cut at an edge count as untouched and are copied whole.
            if (cutRight <= l || cutLeft >= r)
            {
                next.Add((l, r));
                continue;
            }

            if (cutLeft > l)
            {
                next.Add((l, cutLeft));
            }

            if (cutRight < r)
            {
                next.Add((cutRight, r));
            }
        }

        return next;
    }

    /// <summary>
    /// 足場に着地したときキャラ足元が面の下へ沈む量（面高さに応じて）。
    /// テキスト行は「しゃくれ」とホップ波用に大きめ、インタラクティブ UI は浅めにする。
    /// </summary>
    public static double ComputeDepressDip(UiSurfaceKind kind, double heightDip)
    {
        // Zero, negative or non-finite heights give no sink at all instead of a negative or NaN
        // offset.
        if (heightDip <= 0 || !double.IsFinite(heightDip))
        {
            return 0;
        }

        // Sink depth is a fraction of the surface height kept within a band per kind. A 20 dip
        // text line sinks 6.0 dip and a 50 dip one is capped at 11. A 30 dip button sinks 5.4 dip.
        // A 100 dip card computes 14 but is capped at 5.5.
        return kind switch
        {
            UiSurfaceKind.TextLine => Math.Clamp(heightDip * 0.30, 4.0, 11.0),
            UiSurfaceKind.Tab or UiSurfaceKind.Button or UiSurfaceKind.TaskbarButton or UiSurfaceKind.DesktopIcon => Math.Clamp(heightDip * 0.18, 3.5, 6.5),
            _ => Math.Clamp(heightDip * 0.14, 3.0, 5.5),
        };
    }

    /// <summary>
    /// Only text lines get the in-line wave; ToStep stores this flag on every step it builds.
    /// </summary>
    public static bool UsesStripWave(UiSurfaceKind kind) => kind == UiSurfaceKind.TextLine;

    /// <summary>
    /// 開始足元から、足場に当たるたびジャンプを挟みつつ横移動も含めて目標の上縁まで登る段列を作る。
    /// </summary>
    /// <param name="includeWindowTop">
    /// true のとき、最後にウインドウの上縁へ出る踏み段を含める。
    /// false のときは足場列までにしてウインドウには触れない。
    /// </param>
    /// <param name="stopChance">
    /// 足場（デスクトップアイコン以外）に着地したとき、この確率で登りを中断してそこまでの段列を返す。
    /// 1.0 なら常に 1 段で停止。0 なら中断しない。
    /// </param>
    /// <param name="occludingWindowsDip">
    /// 面の背面に別ウインドウがある場合、その横幅を画面座標で渡し、テキスト行等を重なり外の区間に分割して候補にする。
    /// </param>
    /// <param name="ownOverlayRectsDip">
    /// 自身の可視オーバーレイ（ピッカー等）。<paramref name="occludingWindowsDip"/> と同形式で、
    /// 同じくメイン窓座標の左上原点。重なる区間は足場から除く。
    /// </param>
    public static List<UiHopStep>? PlanClimb(
        IReadOnlyList<UiSurfaceRect> surfacesDip,
        double windowLeftDip,
        double windowTopDip,
        double windowRightDip,
        double spanLeftDip,
        double spanRightDip,
        double startFootX,
        double startFootY,
        double petSizeDip,
        Random rng,
        bool includeWindowTop = true,
        double stopChance = 0.0,
        IReadOnlyList<UiExclusionRect>? occludingWindowsDip = null,
        IReadOnlyList<UiExclusionRect>? ownOverlayRectsDip = null)
    {
        // Any invalid input returns null rather than a partial plan, so callers treat null as "no
        // climb possible".
        if (surfacesDip == null || surfacesDip.Count == 0 || rng == null)
        {
            return null;
        }

        if (!double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return null;
        }

        if (!double.IsFinite(windowLeftDip) || !double.IsFinite(windowTopDip) || !double.IsFinite(windowRightDip))
        {
            return null;
        }

        if (!double.IsFinite(startFootX) || !double.IsFinite(startFootY))
        {
            return null;
        }

        if (windowRightDip <= windowLeftDip)
        {
            return null;
        }

        // Rise limits in dip. For a 64 dip pet the minimum rise is about 26.9 dip, so surfaces
        // closer than that above the current foot are not worth a hop.
        double stepMinRise = MinStepRiseBodies * petSizeDip;
        // 1 段の上昇上限は小ジャンプ上限より少し低くする。
        double stepMaxRise = Math.Min(MaxStepRiseBodies, MotionParams.JumpSmallMaxRiseBodies - 0.05) * petSizeDip;
        // Horizontal reach per hop, taken from the shared motion parameters and scaled by pet
        // size; it is reused for the final leap onto the window top.
        double maxLeapDxCap = MotionParams.MaxLeapUpDXBodies * petSizeDip;

        // Surfaces whose top lies above this line are excluded. With the window top included, the
        // last 0.3 bodies below the window edge is reserved for the final leap. Without it, only a
        // 2 dip margin is kept.
        double climbTopDip = includeWindowTop ? (windowTopDip + 0.3 * petSizeDip) : (windowTopDip - 2.0);

        // Clipping runs only when there is something to clip against; otherwise the raw list is
        // filtered directly below.
        IReadOnlyList<UiSurfaceRect> surfacesForPlan =
            (occludingWindowsDip is { Count: > 0 }) || (ownOverlayRectsDip is { Count: > 0 })
                ? ClipUnoccludedSurfaces(surfacesDip, occludingWindowsDip, ownOverlayRectsDip, petSizeDip)
                : surfacesDip;

        var candidate = new List<UiSurfaceRect>(surfacesForPlan.Count);
        for (int i = 0; i < surfacesForPlan.Count; i++)
        {
            UiSurfaceRect s = surfacesForPlan[i];
            if (!double.IsFinite(s.Left) || !double.IsFinite(s.Top) || !double.IsFinite(s.Right) || !double.IsFinite(s.Bottom))
            {
                continue;
            }

            double height = s.Bottom - s.Top;
            if (height < MinSurfaceHeightDip || height > MaxSurfaceHeightDip)
            {
                continue;
            }

            // Smaller Y is higher on screen, so this drops surfaces above the climb ceiling.
            if (s.Top < climbTopDip)
            {
                continue;
            }

            // Surfaces are trimmed to the window's horizontal range before the width test, so a
            // line mostly off-window can still fail here.
            double left = Math.Max(s.Left, windowLeftDip);
            double right = Math.Min(s.Right, windowRightDip);
            double visibleWidth = right - left;
            double minW = MinWidthForKind(s.Kind, petSizeDip);
            if (visibleWidth < minW)
            {
                continue;
            }

            candidate.Add(new UiSurfaceRect(left, s.Top, right, s.Bottom, s.Kind));
        }

        if (candidate.Count == 0)
        {
            return null;
        }

        // Overlapping detections are merged first, so the weighted pick is not skewed toward one
        // spot that was reported several times.
        var deduped = DeduplicateOverlapping(candidate);
        if (deduped.Count == 0)
        {
            return null;
        }

        // 上縁の Y が大きい順に並べる。
        deduped.Sort((UiSurfaceRect a, UiSurfaceRect b) => b.Top.CompareTo(a.Top));

        // Each step records a foot X, the surface top it lands on, the surface itself, the sink
        // depth and the wave flag.
        var steps = new List<UiHopStep>();
        double curY = startFootY;

        // Feet stay 0.45 bodies inside each window edge. For example, a 1000 dip wide window and a
        // 64 dip pet give 28.8 to 971.2. If the window is narrower than 0.9 bodies, the whole
        // width is used instead.
        double carryWinMin = windowLeftDip + 0.45 * petSizeDip;
        double carryWinMax = windowRightDip - 0.45 * petSizeDip;
        if (carryWinMax < carryWinMin)
        {
            carryWinMin = windowLeftDip;
            carryWinMax = windowRightDip;
        }

        // The starting X is pulled into the carry band, so the first horizontal reach is measured
        // from a point the pet could actually stand on.
        double curX = Math.Clamp(startFootX, carryWinMin, carryWinMax);
        // An inverted or non-finite span counts as no span; then neither candidate weighting nor
        // the final landing is biased.
        bool hasSpan = double.IsFinite(spanLeftDip) && double.IsFinite(spanRightDip) && spanRightDip >= spanLeftDip;

        // Caps the number of intermediate surfaces. The loop also ends early when nothing is
        // reachable or when a random stop fires.
        const int maxPlanSteps = 16;
        for (int guard = 0; guard < maxPlanSteps; guard++)
        {
            // Once at least one surface has been used and the window top is within one normal
            // step, the loop stops and the final leap below finishes the climb.
            if (includeWindowTop && steps.Count > 0 && curY - windowTopDip <= stepMaxRise)
            {
                break;
            }

            // 2 段目以降は水平方向の到達範囲も条件にして候補を集める。
            var reachable = CollectReachable(
                deduped,
                curX,
                curY,
                stepMinRise,
                stepMaxRise,
                maxLeapDxCap,
                carryWinMin,
                carryWinMax,
                petSizeDip,
                requireHorizontal: steps.Count > 0);

            // 1 段目で候補がなければ水平条件を外して探す。
            if (reachable.Count == 0 && steps.Count == 0)
            {
                // The first hop may land anywhere on a surface in the right height band, because
                // the start position is not yet standing on UI.
                reachable = CollectReachable(
                    deduped,
                    curX,
                    curY,
                    stepMinRise,
                    stepMaxRise,
                    maxLeapDxCap,
                    carryWinMin,
                    carryWinMax,
                    petSizeDip,
                    requireHorizontal: false);
            }

            // それでもなければ 1 段目に限り上昇上限を緩める（まず水平条件付き、次に水平条件なし）。
            if (reachable.Count == 0 && steps.Count == 0)
            {
                // Third tier: the rise cap is raised to 2.5 bodies, 160 dip for a 64 dip pet, but
                // horizontal reach is still required.
                double firstStepMaxRise = FirstStepRelaxedMaxRiseBodies * petSizeDip;
                reachable = CollectReachable(
                    deduped,
                    curX,
                    curY,
                    stepMinRise,
                    firstStepMaxRise,
                    maxLeapDxCap,
                    carryWinMin,
                    carryWinMax,
                    petSizeDip,
                    requireHorizontal: true);
            }

            if (reachable.Count == 0 && steps.Count == 0)
            {
                // Last tier for the first hop: relaxed rise and no horizontal limit. Later hops
                // never get these fallbacks.
                double firstStepMaxRise = FirstStepRelaxedMaxRiseBodies * petSizeDip;
                reachable = CollectReachable(
                    deduped,
                    curX,
                    curY,
                    stepMinRise,
                    firstStepMaxRise,
                    maxLeapDxCap,
                    carryWinMin,
                    carryWinMax,
                    petSizeDip,
                    requireHorizontal: false);
            }

            // With no reachable surface the loop ends with whatever steps already exist; whether
            // they suffice is decided after the loop.
            if (reachable.Count == 0)
            {
                break;
            }

            (double, double)? pickSpan = hasSpan ? (spanLeftDip, spanRightDip) : null;
            // The candidates arrive lowest first, so PickCandidate's half-pool trimming tends
            // toward shallower rises.
            UiSurfaceRect chosen = PickCandidate(reachable, curX, pickSpan, rng);

            // Horizontal limits apply from the second hop onward, matching how the candidates were
            // collected for that hop.
            double nextX = ChooseStepX(
                chosen,
                curX,
                maxLeapDxCap,
                carryWinMin,
                carryWinMax,
                petSizeDip,
                requireHorizontal: steps.Count > 0,
                pickSpan,
                rng);

            steps.Add(ToStep(chosen, nextX));
            curX = nextX;
            curY = chosen.Top;

            // Desktop icons never end the climb early. The stop chance is clamped, so values above
            // 1 always stop after the first non-icon landing, and an early stop returns without
            // the window-top step.
            if (stopChance > 0 && chosen.Kind != UiSurfaceKind.DesktopIcon)
            {
                double chance = Math.Clamp(stopChance, 0.0, 1.0);
                if (chance >= 1.0 || rng.NextDouble() < chance)
                {
                    return steps;
                }
            }
        }

        // No surface was ever reachable, so there is no climb to report.
        if (steps.Count == 0)
        {
            return null;
        }

        // Without the window-top step, the surfaces reached so far form the whole plan, however
        // far they are from the top.
        if (!includeWindowTop)
        {
            return steps;
        }

        // ウインドウ上面前に、届く足場があればさらにもう一段（水平付き）を試す
        if (curY - windowTopDip > MotionParams.MaxLeapRiseBodies * petSizeDip)
        {
            var extra = CollectReachable(
                deduped,
                curX,
                curY,
                stepMinRise,
                stepMaxRise,
                maxLeapDxCap,
                carryWinMin,
                carryWinMax,
                petSizeDip,
                requireHorizontal: true);
            if (extra.Count > 0)
            {
                // This picks the highest reachable surface, the one with the smallest top,
                // deterministically, to close as much of the gap as one step allows.
                UiSurfaceRect pick = extra[0];
                for (int i = 1; i < extra.Count; i++)
                {
                    if (extra[i].Top < pick.Top)
                    {
                        pick = extra[i];
                    }
                }

                (double, double)? finalSpan = hasSpan ? (spanLeftDip, spanRightDip) : null;
                double xFinal = ChooseStepX(
                    pick,
                    curX,
                    maxLeapDxCap,
                    carryWinMin,
                    carryWinMax,
                    petSizeDip,
                    requireHorizontal: true,
                    finalSpan,
                    rng);
                steps.Add(ToStep(pick, xFinal));
                curX = xFinal;
                curY = pick.Top;
            }
        }

        // まだ大きく離れていれば失敗
        if (curY - windowTopDip > MotionParams.MaxLeapRiseBodies * petSizeDip + 20)
        {
            return null;
        }

        // The final landing is limited to the requested span when there is one, otherwise to the
        // carry band, and also to within one leap of the current foot.
        double leapSpanMinX = hasSpan ? spanLeftDip : carryWinMin;
        double leapSpanMaxX = hasSpan ? spanRightDip : carryWinMax;
        double topMinX = Math.Max(leapSpanMinX, curX - maxLeapDxCap);
        double topMaxX = Math.Min(leapSpanMaxX, curX + maxLeapDxCap);
        if (topMinX > topMaxX)
        {
            return null;
        }

        // The foot keeps its X when possible. For example, curX 500 with allowed range 520 to 700
        // lands at 520.
        double landTopX = Math.Clamp(curX, topMinX, topMaxX);
        // The window-top step has no surface, zero sink and no wave, since it is not a detected UI
        // surface.
        steps.Add(new UiHopStep(landTopX, windowTopDip, null, 0, false));
        return steps;
    }

    /// <summary>
    /// 機能面（入力欄・メディア・タブ等）を足場として読み取り、開始足元から 1〜4 ホップで飛び移る近傍移動用。
    /// 上の足場へ登れたときだけ確率で続きの段を足す。
    /// </summary>
    public static List<UiHopStep>? PlanNearbyHop(
        IReadOnlyList<UiSurfaceRect> surfacesDip,
        double windowLeftDip,
        double windowTopDip,
        double windowRightDip,
        double startFootX,
        double startFootY,
        double petSizeDip,
        Random rng,
        IReadOnlyList<UiExclusionRect>? occludingWindowsDip = null,
        IReadOnlyList<UiExclusionRect>? ownOverlayRectsDip = null,
        double maxUpRiseBodies = 1.8,
        double maxUpDXBodies = 1.8,
        double maxDownDropBodies = 2.2,
        double maxDownDXBodies = 2.2,
        double stopChance = 0.35)
    {
        // Same input checks as PlanClimb. Unlike PlanClimb, clipping below always runs, and its
        // size and finiteness filters cover the surfaces here.
        if (surfacesDip == null || surfacesDip.Count == 0 || rng == null)
        {
            return null;
        }

        if (!double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return null;
        }

        if (!double.IsFinite(windowLeftDip) || !double.IsFinite(windowTopDip) || !double.IsFinite(windowRightDip))
        {
            return null;
        }

        if (!double.IsFinite(startFootX) || !double.IsFinite(startFootY))
        {
            return null;
        }

        if (windowRightDip <= windowLeftDip)
        {
            return null;
        }

        IReadOnlyList<UiSurfaceRect> surfacesForPlan = ClipUnoccludedSurfaces(surfacesDip, occludingWindowsDip, ownOverlayRectsDip, petSizeDip);
        var candidate = new List<UiSurfaceRect>(surfacesForPlan.Count);
        for (int i = 0; i < surfacesForPlan.Count; i++)
        {
            UiSurfaceRect s = surfacesForPlan[i];
            // Desktop icons are never used for nearby hops, and surfaces more than 2 dip above the
            // window top are excluded.
            if (s.Kind == UiSurfaceKind.DesktopIcon)
            {
                continue;
            }

            if (s.Top < windowTopDip - 2)
            {
                continue;
            }

            double left = Math.Max(s.Left, windowLeftDip);
            double right = Math.Min(s.Right, windowRightDip);
            double minW = MinWidthForKind(s.Kind, petSizeDip);
            if (right - left < minW)
            {
                continue;
            }

            candidate.Add(new UiSurfaceRect(left, s.Top, right, s.Bottom, s.Kind));
        }

        if (candidate.Count == 0)
        {
            return null;
        }

        var deduped = DeduplicateOverlapping(candidate);
        if (deduped.Count == 0)
        {
            return null;
        }

        // The candidates are sorted lowest first, so any upward pool keeps shallow rises at the
        // front.
        deduped.Sort((UiSurfaceRect a, UiSurfaceRect b) => b.Top.CompareTo(a.Top));

        double stepMinRise = MinStepRiseBodies * petSizeDip;
        double maxRise = maxUpRiseBodies * petSizeDip;
        double maxDx = maxUpDXBodies * petSizeDip;
        double maxDrop = maxDownDropBodies * petSizeDip;
        double maxDownDx = maxDownDXBodies * petSizeDip;
        // Nearby hops use a narrower 0.3 body inset from each window edge than the climb does,
        // with the same fallback to the full width when the window is too narrow.
        double winMin = windowLeftDip + 0.3 * petSizeDip;
        double winMax = windowRightDip - 0.3 * petSizeDip;
        if (winMax < winMin)
        {
            winMin = windowLeftDip;
            winMax = windowRightDip;
        }

        // 1) 上の足場へ登る
        List<UiSurfaceRect> reachableUp = CollectReachable(
            deduped,
            startFootX,
            startFootY,
            stepMinRise,
            maxRise,
            maxDx,
            winMin,
            winMax,
            petSizeDip,
            requireHorizontal: true);

        // Only an upward first hop can be followed by more hops; the level and downward branches
        // clear this flag and return a single step.
        bool wantsStop = true;
        List<UiSurfaceRect> pool = reachableUp;
        double poolMaxDx = maxDx;
        if (pool.Count == 0)
        {
            // 2) ほぼ同じ高さの足場へ横移動（ある程度離れた位置に着地できるもの）
            var reachableLevel = new List<UiSurfaceRect>();
            for (int i = 0; i < deduped.Count; i++)
            {
                UiSurfaceRect c = deduped[i];
                // Level means the height difference in either direction is under the minimum rise.
                double drop = c.Top - startFootY;
                if (Math.Abs(drop) >= stepMinRise)
                {
                    continue;
                }

                (double landMinFull, double landMaxFull) = LandingRange(c, winMin, winMax, petSizeDip);
                double landMinLevel = Math.Max(landMinFull, startFootX - maxDownDx);
                double landMaxLevel = Math.Min(landMaxFull, startFootX + maxDownDx);
                if (landMinLevel > landMaxLevel)
                {
                    continue;
                }

                // A level hop must be able to reach at least 0.45 bodies, 28.8 dip for a 64 dip
                // pet, away from the start; otherwise it would barely move.
                if (Math.Max(Math.Abs(landMinLevel - startFootX), Math.Abs(landMaxLevel - startFootX)) < 0.45 * petSizeDip)
                {
                    continue;
                }

                reachableLevel.Add(c);
            }

            if (reachableLevel.Count > 0)
            {
                // The three surfaces closest in height are kept, so the random pick stays among
                // the flattest hops.
                reachableLevel.Sort((UiSurfaceRect a, UiSurfaceRect b) =>
                    Math.Abs(a.Top - startFootY).CompareTo(Math.Abs(b.Top - startFootY)));
                wantsStop = false;
                pool = reachableLevel.Take(3).ToList();
                poolMaxDx = maxDownDx;
            }
        }

        if (pool.Count == 0)
        {
            // 3) 下の足場へ降りる。上昇上限以内の浅い段を優先する。
            var sameLevelHops = new List<UiSurfaceRect>();
            var adjacentHops = new List<UiSurfaceRect>();
            // Drops no deeper than the smaller of the drop cap and the rise cap form the preferred
            // group. Deeper drops, up to the drop cap, are used only when no such shallow drop
            // exists.
            double maxHopVertical = Math.Min(maxDrop, maxRise);
            for (int i = 0; i < deduped.Count; i++)
            {
                UiSurfaceRect c = deduped[i];
                double drop = c.Top - startFootY;
                if (drop < stepMinRise || drop > maxDrop)
                {
                    continue;
                }

                (double landMin, double landMax) = LandingRange(c, winMin, winMax, petSizeDip);
                double hopMin = Math.Max(landMin, startFootX - maxDownDx);
                double hopMax = Math.Min(landMax, startFootX + maxDownDx);
                if (hopMin > hopMax)
                {
                    continue;
                }

                if (drop <= maxHopVertical)
                {
                    sameLevelHops.Add(c);
                }
                else
                {
                    adjacentHops.Add(c);
                }
            }

            List<UiSurfaceRect> jumpPool = sameLevelHops.Count > 0 ? sameLevelHops : adjacentHops;
            if (jumpPool.Count == 0)
            {
                // Nothing upward, level or downward is reachable, so no hop is planned.
                return null;
            }

            wantsStop = false;
            pool = jumpPool;
            poolMaxDx = maxDownDx;
        }

        // No target span is passed, so the choice is weighted only by kind and by distance from
        // the current foot.
        UiSurfaceRect chosen = PickCandidate(pool, startFootX, null, rng);
        double stepX = ChooseStepX(
            chosen,
            startFootX,
            poolMaxDx,
            winMin,
            winMax,
            petSizeDip,
            requireHorizontal: true,
            null,
            rng);

        var steps = new List<UiHopStep>() { ToStep(chosen, stepX) };

        if (!wantsStop)
        {
            return steps;
        }

        // The same clamped probability first decides whether to stop after the first upward hop
        // and then, below, whether to stop after each extra hop.
        double p = Math.Clamp(stopChance, 0.0, 1.0);
        if (p >= 1.0 || rng.NextDouble() < p)
        {
            return steps;
        }

        // 停まらなかった分は、さらに 3 段まで（近傍のみ）
        double curX2 = stepX;
        double curY2 = chosen.Top;
        // Later hops use the climb's tighter per-step rise cap instead of maxUpRiseBodies, but
        // keep the upward horizontal reach.
        double nearRiseCap = Math.Min(MaxStepRiseBodies, MotionParams.JumpSmallMaxRiseBodies - 0.05) * petSizeDip;
        // At most three more hops, so a nearby plan has one to four steps; a missing candidate or
        // a stop roll ends it sooner.
        for (int k = 0; k < 3; k++)
        {
            var more = CollectReachable(
                deduped,
                curX2,
                curY2,
                stepMinRise,
                nearRiseCap,
                maxDx,
                winMin,
                winMax,
                petSizeDip,
                requireHorizontal: true);
            if (more.Count == 0)
            {
                break;
            }

            UiSurfaceRect c2 = PickCandidate(more, curX2, null, rng);
            double x2 = ChooseStepX(c2, curX2, maxDx, winMin, winMax, petSizeDip, true, null, rng);
            steps.Add(ToStep(c2, x2));
            curX2 = x2;
            curY2 = c2.Top;
            if (rng.NextDouble() < p)
            {
                break;
            }
        }

        return steps;
    }

    /// <summary>
    /// 机（UI 足場）の上から降りるとき、1 段で届く上縁の集合を作り、次点候補へ着地する段列を作る。
    /// </summary>
    /// <param name="surfacesDip">
    /// メインウインドウ内の左上原点（Dip）。
    /// </param>
    /// <param name="startFootX">現在の足元 X。</param>
    /// <param name="startFootY">現在の足元 Y（下向きが正）。</param>
    /// <param name="targetLandY">最終着地の足場上縁（標準カーソル直下の足場の上縁）。</param>
    /// <param name="targetLandMinX">最終着地の X 許容下限（標準カーソル直下の足場の横範囲に基づく）。</param>
    /// <param name="targetLandMaxX">最終着地の X 許容上限。下限以上であること。</param>
    public static List<UiHopStep>? PlanDescend(
        IReadOnlyList<UiSurfaceRect> surfacesDip,
        double windowLeftDip,
        double windowTopDip,
        double windowRightDip,
        double startFootX,
        double startFootY,
        double targetLandY,
        double targetLandMinX,
        double targetLandMaxX,
        double petSizeDip,
        Random rng,
        IReadOnlyList<UiExclusionRect>? occludingWindowsDip = null,
        IReadOnlyList<UiExclusionRect>? ownOverlayRectsDip = null,
        double maxDropBodies = 2.2,
        double maxDownDXBodies = 2.2)
    {
        // Same input checks as the other planners, plus a finite target Y.
        if (surfacesDip == null || surfacesDip.Count == 0 || rng == null)
        {
            return null;
        }

        if (!double.IsFinite(petSizeDip) || petSizeDip <= 0)
        {
            return null;
        }

        if (!double.IsFinite(windowLeftDip) || !double.IsFinite(windowTopDip) || !double.IsFinite(windowRightDip))
        {
            return null;
        }

        if (!double.IsFinite(startFootX) || !double.IsFinite(startFootY) || !double.IsFinite(targetLandY))
        {
            return null;
        }

        // The target must lie more than one minimum rise below the start, so a level or upward
        // target returns null.
        if (windowRightDip <= windowLeftDip || targetLandY <= startFootY + MinStepRiseBodies * petSizeDip)
        {
            return null;
        }

        double stepMinRise = MinStepRiseBodies * petSizeDip;
        // The drop cap is never below the minimum rise and the sideways reach never below half a
        // body, so tiny parameters still leave a usable window.
        double maxLeapDropCap = Math.Max(stepMinRise, maxDropBodies * petSizeDip);
        double maxDownDx = Math.Max(0.5 * petSizeDip, maxDownDXBodies * petSizeDip);

        // 床（目標上縁）より高い候補のみ（目標と同じ高さの面は下降の足場にしない）
        IReadOnlyList<UiSurfaceRect> surfacesForPlan =
            (occludingWindowsDip is { Count: > 0 }) || (ownOverlayRectsDip is { Count: > 0 })
                ? ClipUnoccludedSurfaces(surfacesDip, occludingWindowsDip, ownOverlayRectsDip, petSizeDip)
                : surfacesDip;

        var candidate = new List<UiSurfaceRect>(surfacesForPlan.Count);
        for (int i = 0; i < surfacesForPlan.Count; i++)
        {
            UiSurfaceRect s = surfacesForPlan[i];
            // Desktop icons are excluded here as well.
            if (s.Kind == UiSurfaceKind.DesktopIcon)
            {
                continue;
            }

            if (!double.IsFinite(s.Left) || !double.IsFinite(s.Top) || !double.IsFinite(s.Right) || !double.IsFinite(s.Bottom))
            {
                continue;
            }

            double height = s.Bottom - s.Top;
            if (height < MinSurfaceHeightDip || height > MaxSurfaceHeightDip)
            {
                continue;
            }

            // Intermediate surfaces must lie at least one minimum rise below the start and at
            // least one minimum rise above the target. The 1e-6 tolerance keeps exact boundary
            // values from flickering between in and out.
            if (s.Top <= startFootY + stepMinRise - 1e-6)
            {
                continue;
            }

            if (s.Top > targetLandY - stepMinRise + 1e-6)
            {
                continue;
            }

            double left = Math.Max(s.Left, windowLeftDip);
            double right = Math.Min(s.Right, windowRightDip);
            double minW = MinWidthForKind(s.Kind, petSizeDip);
            if (right - left < minW)
            {
                continue;
            }

            candidate.Add(new UiSurfaceRect(left, s.Top, right, s.Bottom, s.Kind));
        }

        if (candidate.Count == 0)
        {
            return null;
        }

        var deduped = DeduplicateOverlapping(candidate);
        if (deduped.Count == 0)
        {
            return null;
        }

        // 上縁の Y が小さい順に並べる。
        deduped.Sort((UiSurfaceRect a, UiSurfaceRect b) => a.Top.CompareTo(b.Top));

        double carryWinMin = windowLeftDip + 0.3 * petSizeDip;
        double carryWinMax = windowRightDip - 0.3 * petSizeDip;
        if (carryWinMax < carryWinMin)
        {
            carryWinMin = windowLeftDip;
            carryWinMax = windowRightDip;
        }

        // 最終着地の足元 X 許容範囲。呼び出し側で標準カーソル直下の足場横幅から求めた範囲を渡す。
        double landMinX = double.IsFinite(targetLandMinX) ? targetLandMinX : carryWinMin;
        double landMaxX = double.IsFinite(targetLandMaxX) && targetLandMaxX >= landMinX
            ? targetLandMaxX
            : Math.Max(landMinX, carryWinMax);
        (double, double)? targetSpan = (landMinX, landMaxX);

        var steps = new List<UiHopStep>();
        double curX = startFootX;
        double curY = startFootY;
        // At most twelve intermediate surfaces are placed before the final drop.
        const int maxPlanSteps = 12;

        for (int guard = 0; guard < maxPlanSteps; guard++)
        {
            // The remaining drop is remeasured from each new surface to decide whether the target
            // can be reached in one jump.
            double drop = targetLandY - curY;

            // 中間足場に乗ったあと、目標足場へ一段で届くなら中間足場の列を終える
            // （1 段目だけのときは、落差が上限の 85% 以内に限る）。
            if (steps.Count > 0 && drop >= stepMinRise - 1e-6 && drop <= maxLeapDropCap + 1e-6)
            {
                double movMin = Math.Max(landMinX, curX - maxDownDx);
                double movMax = Math.Min(landMaxX, curX + maxDownDx);
                // After one intermediate surface, the last drop must be within 85% of the cap.
                // With a 64 dip pet and the default 2.2 bodies, the cap is 140.8 and the limit
                // 119.68. From two surfaces on, the full cap is allowed.
                if (movMin <= movMax && (steps.Count >= 2 || drop <= maxLeapDropCap * 0.85))
                {
                    break;
                }
            }

            var reachable = new List<UiSurfaceRect>();
            for (int i = 0; i < deduped.Count; i++)
            {
                UiSurfaceRect c = deduped[i];
                double drop2 = c.Top - curY;
                // Each intermediate hop must drop at least the minimum rise and at most the cap,
                // measured downward from the current foot.
                if (drop2 < stepMinRise || drop2 > maxLeapDropCap)
                {
                    continue;
                }

                (double landMin, double landMax) = LandingRange(c, carryWinMin, carryWinMax, petSizeDip);
                double loX = Math.Max(landMin, curX - maxDownDx);
                double hiX = Math.Min(landMax, curX + maxDownDx);
                if (loX > hiX)
                {
                    continue;
                }

                reachable.Add(c);
            }

            // An empty list ends the loop; steps already placed are then checked against the final
            // drop below.
            if (reachable.Count == 0)
            {
                break;
            }

            UiSurfaceRect chosen = PickCandidate(reachable, curX, targetSpan, rng);
            double nextX = ChooseStepX(
                chosen,
                curX,
                maxDownDx,
                carryWinMin,
                carryWinMax,
                petSizeDip,
                requireHorizontal: true,
                targetSpan,
                rng);

            steps.Add(ToStep(chosen, nextX));
            curX = nextX;
            curY = chosen.Top;
        }

        // The first pass never breaks early, so if no intermediate surface is reachable, the
        // descent returns null.
        if (steps.Count == 0)
        {
            return null;
        }

        double finalRise = targetLandY - curY;
        // The loop may have ended on the guard or on an empty pool with the target still out of
        // range, so the final drop is checked again.
        if (finalRise < stepMinRise - 1e-6 || finalRise > maxLeapDropCap + 1e-6)
        {
            return null;
        }

        double landTopMovMin = Math.Max(landMinX, curX - maxDownDx);
        double landTopMovMax = Math.Min(landMaxX, curX + maxDownDx);
        if (landTopMovMin > landTopMovMax)
        {
            return null;
        }

        // The final foot X stays as close to the current one as the target range and sideways
        // reach allow.
        double landFootX = Math.Clamp(curX, landTopMovMin, landTopMovMax);
        // The landing on the target top carries no surface, zero sink and no wave.
        steps.Add(new UiHopStep(landFootX, targetLandY, null, 0, false));
        return steps;
    }

    /// <summary>
    /// Unlike ComputeDepressDip, desktop icons are not included here, so they get the larger
    /// default minimum width.
    /// </summary>
    private static bool IsCompactInteractive(UiSurfaceKind kind) =>
        kind is UiSurfaceKind.Tab or UiSurfaceKind.Button or UiSurfaceKind.TaskbarButton;

    /// <summary>重なり排除時の優先度。テキストより機能的 UI を足場に残す。</summary>
    private static int KindPriority(UiSurfaceKind kind) => kind switch
    {
        UiSurfaceKind.Tab or UiSurfaceKind.Button or UiSurfaceKind.TaskbarButton => 4,
        UiSurfaceKind.MediaFrame or UiSurfaceKind.InputBox => 3,
        UiSurfaceKind.Toolbar or UiSurfaceKind.Card => 2,
        _ => 1,
    };

    /// <summary>
    /// Keeps one rectangle per cluster of overlaps. Each incoming item is compared only up to the
    /// first kept item it overlaps; it either replaces that item or is discarded.
    /// </summary>
    private static List<UiSurfaceRect> DeduplicateOverlapping(List<UiSurfaceRect> items)
    {
        var result = new List<UiSurfaceRect>(items.Count);
        foreach (UiSurfaceRect c in items)
        {
            bool replaced = false;
            bool drop = false;
            for (int i = 0; i < result.Count; i++)
            {
                UiSurfaceRect k = result[i];
                double vOverlap = Math.Min(c.Bottom, k.Bottom) - Math.Max(c.Top, k.Top);
                double minH = Math.Min(c.Height, k.Height);
                // Vertical overlap must exceed half the smaller height, so a line just above
                // another is not treated as a duplicate.
                if (vOverlap <= 0.5 * minH)
                {
                    continue;
                }

                double hOverlap = Math.Min(c.Right, k.Right) - Math.Max(c.Left, k.Left);
                double minW = Math.Min(c.Width, k.Width);
                // Horizontal overlap must exceed a quarter of the smaller width. For example, a
                // text line spanning 0 to 300 and a button spanning 250 to 310 overlap by 50, more
                // than 15, so they count as duplicates.
                if (hOverlap <= 0.25 * minW)
                {
                    continue;
                }

                int pNew = KindPriority(c.Kind);
                int pOld = KindPriority(k.Kind);
                // A higher-priority kind wins, and on a tie the wider one wins. Otherwise the
                // incoming item is dropped, so for equal width and kind the earlier item stays.
                if (pNew > pOld || (pNew == pOld && c.Width > k.Width))
                {
                    result[i] = c;
                    replaced = true;
                    break;
                }

                drop = true;
                break;
            }

            if (!replaced && !drop)
            {
                result.Add(c);
            }
        }

        return result;
    }

    /// <summary>
    /// Filters candidates by vertical rise, where a positive rise means the surface top is above
    /// the current foot. Input order is preserved, which the half-pool selection in PickCandidate
    /// relies on.
    /// </summary>
    private static List<UiSurfaceRect> CollectReachable(
        List<UiSurfaceRect> candidates,
        double curX,
        double curY,
        double minRise,
        double maxRise,
        double maxDx,
        double winMinFootX,
        double winMaxFootX,
        double petSizeDip,
        bool requireHorizontal)
    {
        var reachable = new List<UiSurfaceRect>();
        for (int i = 0; i < candidates.Count; i++)
        {
            UiSurfaceRect c = candidates[i];
            double rise = curY - c.Top;
            // A negative rise, meaning a surface below the foot, always fails here, since callers
            // pass a positive minimum.
            if (rise < minRise || rise > maxRise)
            {
                continue;
            }

            if (requireHorizontal)
            {
                (double landMin, double landMax) = LandingRange(c, winMinFootX, winMaxFootX, petSizeDip);
                // Horizontal reach holds when the standable part of the surface meets the band
                // curX plus or minus maxDx.
                double minX = Math.Max(landMin, curX - maxDx);
                double maxX = Math.Min(landMax, curX + maxDx);
                if (minX > maxX)
                {
                    continue;
                }
            }

            reachable.Add(c);
        }

        return reachable;
    }

    /// <summary>
    /// 足場上で足元を置いてよい X 範囲（面の中央寄りに限定し、端の縁に立たせない）。
    /// </summary>
    private static (double minX, double maxX) LandingRange(
        UiSurfaceRect c,
        double winMinFootX,
        double winMaxFootX,
        double petSizeDip)
    {
        // The inset is the smaller of 0.22 bodies and a quarter of the width. With a 64 dip pet, a
        // 40 dip wide surface gets a 10 dip inset and a 200 dip one gets 14.08.
        double inset = Math.Min(0.22 * petSizeDip, c.Width * 0.25);
        double surfMin = c.Left + inset;
        double surfMax = c.Right - inset;
        double landMin = Math.Max(surfMin, winMinFootX);
        double landMax = Math.Min(surfMax, winMaxFootX);
        // If the window limits leave nothing standable, the full surface edges are used and the
        // window limits are ignored.
        if (landMax < landMin)
        {
            landMin = c.Left;
            landMax = c.Right;
        }

        return (landMin, landMax);
    }

    /// <summary>
    /// 近い足場・目標範囲に近い足場に少し偏らせつつ、複数候補からランダムに選ぶ。
    /// </summary>
    private static UiSurfaceRect PickCandidate(
        List<UiSurfaceRect> reachable,
        double curX,
        (double, double)? targetSpan,
        Random rng)
    {
        // A single candidate is returned without consuming a random number.
        if (reachable.Count == 1)
        {
            return reachable[0];
        }

        // 確率で候補を先頭の半数に絞ってから、重み付きで選ぶ。
        int poolCount = rng.NextDouble() < 0.65
            ? Math.Max(1, (reachable.Count + 1) / 2)
            : reachable.Count;
        double total = 0;
        var weights = new double[poolCount];
        for (int i = 0; i < poolCount; i++)
        {
            UiSurfaceRect c = reachable[i];
            // Non-text surfaces get 1.45 times the weight of text lines.
            double w = c.Kind == UiSurfaceKind.TextLine ? 1.0 : 1.45;
            if (targetSpan is (double tL, double tR))
            {
                // A surface lying entirely outside the target span loses 35% of its weight; any
                // horizontal overlap with the span keeps full weight.
                double gap = c.Right < tL ? tL - c.Right : (c.Left > tR ? c.Left - tR : 0);
                if (gap > 0)
                {
                    w *= 0.65;
                }
            }

            double hd = Math.Abs(c.CenterX - curX);
            // Distance lowers the weight gently: a surface centered 250 dip away has its weight
            // divided by 1.5.
            w /= 1.0 + hd * 0.002;
            weights[i] = w;
            total += w;
        }

        // Roulette selection over the weights. The last entry is the fallback if floating rounding
        // leaves r just above the final sum.
        double r = rng.NextDouble() * total;
        double acc = 0;
        for (int i = 0; i < poolCount; i++)
        {
            acc += weights[i];
            if (r <= acc)
            {
                return reachable[i];
            }
        }

        return reachable[poolCount - 1];
    }

    /// <summary>足場上面の着地許容範囲内で足元 X を決める（目標範囲があればそちらに少し寄せる）。</summary>
    private static double ChooseStepX(
        UiSurfaceRect surface,
        double curX,
        double maxDx,
        double winMinFootX,
        double winMaxFootX,
        double petSizeDip,
        bool requireHorizontal,
        (double, double)? targetSpan,
        Random rng)
    {
        (double landMin, double landMax) = LandingRange(surface, winMinFootX, winMaxFootX, petSizeDip);
        if (requireHorizontal)
        {
            // Limiting the foot to within maxDx of the current X keeps the chosen point consistent
            // with the reach test in CollectReachable.
            landMin = Math.Max(landMin, curX - maxDx);
            landMax = Math.Min(landMax, curX + maxDx);
        }

        if (landMax < landMin)
        {
            // When the limits leave no room, the current X is clamped onto the surface itself and
            // the jitter is skipped.
            return Math.Clamp(curX, surface.Left, surface.Right);
        }

        double bias = 0;
        if (targetSpan is (double tL, double tR))
        {
            if (curX < tL)
            {
                // The target bias is at most 0.45 bodies. With a 64 dip pet, curX 100 and span 300
                // to 400, the bias is 28.8. A foot already inside the span gets no bias.
                bias = Math.Min(petSizeDip * 0.45, tL - curX);
            }
            else if (curX > tR)
            {
                bias = -Math.Min(petSizeDip * 0.45, curX - tR);
            }
        }

        // Jitter is uniform within about plus or minus 0.425 bodies (27.2 dip for a 64 dip pet),
        // and the sum is clamped back into the allowed range.
        double jitter = (rng.NextDouble() - 0.5) * petSizeDip * 0.85;
        return Math.Clamp(curX + bias + jitter, landMin, landMax);
    }

    private static UiHopStep ToStep(UiSurfaceRect surface, double x)
    {
        // Sink depth and wave flag both come from the surface kind, so every landing on a real
        // surface carries them.
        double depress = ComputeDepressDip(surface.Kind, surface.Height);
        bool strip = UsesStripWave(surface.Kind);
        return new UiHopStep(x, surface.Top, surface, depress, strip);
    }
}
