/*
 * Plans a short climb over desktop icons. PlanIconLadder first checks its inputs and keeps only
 * icons with usable sizes inside the work area. It then picks a first icon that can be reached
 * from the desktop floor near the pet's foot. After that it keeps adding unused icons that sit a
 * bounded step higher, and falls back to a level sideways hop while fewer than three steps exist.
 * MakeNode turns each chosen icon into a landing node, and the supplied Random drives the first
 * pick and each upward pick.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// <para>デスクトップアイコンを階段状に一つずつ踏み越えながら上る行動の経路を列挙する。</para>
/// <para>段の数はランダムで、足場になるアイコンを用意できた数までの範囲で打ち切る。</para>
/// </summary>
public static class IconSteppingPlanner
{
    /// <summary>階段の最大段数。</summary>
    public const int MaxSteps = 4;

    /// <summary>段ごとの上方向の最小ギャップをペット幅（<c>petSizeDip</c>）の何倍で想定するか。</summary>
    public const double MinVerticalRiseBodies = 0.25;

    /// <summary>段ごとの上方向の最大ギャップをペット幅で。</summary>
    public const double MaxVerticalRiseBodies = 1.65;

    /// <summary>最初の段はまっすぐ上る必要がないのでデスクトップから最大何ペット分まで上がるか。</summary>
    public const double FirstStepMaxRiseBodies = 2.45;

    /// <summary>段ごとの水平移動の最小量（<c>petSizeDip</c> 倍）。横方向にも明らかに移動する構成を残す。</summary>
    public const double MinHorizontalHopBodies = 0.45;

    /// <summary>段の出発地点から上る順の階段を組む。</summary>
    /// <returns>段（<c>null</c> なら計画不能）。各段は <see cref="IconStepNode"/>（アイコンと着地X・足場Yおよびめり込み深さ）。</returns>
    public static List<IconStepNode>? PlanIconLadder(
        IReadOnlyList<DesktopIconRect> iconsDip,
        double workLeft,
        double workTop,
        double workRight,
        double workBottom,
        double petSizeDip,
        double startFootX,
        Random rng)
    {
        // Any invalid input yields null instead of a partial plan, so callers must treat null as
        // "no climb possible".
        if (iconsDip is null || iconsDip.Count == 0 || rng is null) return null;
        if (!double.IsFinite(petSizeDip) || petSizeDip <= 0) return null;
        if (!double.IsFinite(workLeft) || !double.IsFinite(workTop) || !double.IsFinite(workRight) || !double.IsFinite(workBottom)) return null;
        // This width check also keeps the clamp range in MakeNode non-empty, because its two
        // margins together take only 0.9 of a pet width, and Math.Clamp throws when min exceeds
        // max.
        if (workRight - workLeft < petSizeDip || workBottom <= workTop) return null;

        // まず使えるアイコンだけを絞り込む（寸法がおかしい / 作業領域の外すぎるものは除く）。
        var usable = new List<DesktopIconRect>(iconsDip.Count);
        for (var i = 0; i < iconsDip.Count; i++)
        {
            var r = iconsDip[i];
            if (!double.IsFinite(r.Left) || !double.IsFinite(r.Top) || !double.IsFinite(r.Right) || !double.IsFinite(r.Bottom)) continue;
            // Icons smaller than 24 DIP on either side are skipped; the horizontal bounds allow 6
            // DIP of slack and the bottom allows 8 DIP.
            if (r.Width < 24 || r.Height < 24) continue;
            if (r.Left < workLeft - 6 || r.Right > workRight + 6) continue;
            // With petSizeDip 64, an icon's top must lie at least 54.4 DIP below workTop.
            if (r.Top < workTop + petSizeDip * 0.85) continue; // ほぼ画面上端すれすれのアイコンは階段に使えない。
            if (r.Bottom > workBottom + 8) continue;
            usable.Add(r);
        }
        if (usable.Count == 0) return null;

        // ジャンプ横方向の最大量。
        var jumpMaxDx = MotionParams.MaxLeapUpDXBodies * petSizeDip;
        // With petSizeDip 64, minRise is 16, maxRise is 105.6 and firstMaxRise is 156.8 DIP.
        var minRise = MinVerticalRiseBodies * petSizeDip;
        var maxRise = MaxVerticalRiseBodies * petSizeDip;
        var firstMaxRise = FirstStepMaxRiseBodies * petSizeDip;

        // 最初の段：現在の足元から上に抜ける候補。高さに上限をかけ、足元に近いものを優先。
        var firstCandidates = new List<DesktopIconRect>();
        foreach (var ic in usable)
        {
            // The first rise is measured from workBottom rather than from the pet's current
            // height, so the plan assumes the pet starts on the desktop floor; for example,
            // workBottom 1000 and Top 900 give a rise of 96.
            var rise = workBottom - (ic.Top + 4); // 粗くアイコン上端に着地することを想定した足場の高さ。
            if (rise < 12 || rise > firstMaxRise) continue;
            firstCandidates.Add(ic);
        }
        if (firstCandidates.Count == 0) return null;
        // Sorts by the horizontal distance of each icon's centre from startFootX; List.Sort is
        // unstable, so ties have no guaranteed order.
        firstCandidates.Sort((a, b) => Math.Abs(a.CenterX - startFootX).CompareTo(Math.Abs(b.CenterX - startFootX)));
        // 近い順の上位からランダムに選んで変化を出す。
        var firstIndex = rng.Next(Math.Min(3, firstCandidates.Count));
        var firstIcon = firstCandidates[firstIndex];

        var plan = new List<IconStepNode>(MaxSteps) { MakeNode(firstIcon, workLeft, workRight, petSizeDip) };
        // used holds indexes into usable; IndexOf returns the first rect equal by value, since
        // record structs compare field by field.
        var used = new HashSet<int> { usable.IndexOf(firstIcon) };
        var cur = plan[0];

        // 上の段までは、まだ未使用のアイコンのうち今いる足場から一定の高さと横幅に収まるものだけを選ぶ。
        while (plan.Count < MaxSteps)
        {
            var candidates = new List<int>();
            for (var i = 0; i < usable.Count; i++)
            {
                if (used.Contains(i)) continue;
                var ic = usable[i];
                var rise = cur.LandingFootY - (ic.Top + 4); // 足場の上面（cur.LandingFootY ≒ p.Top+4）から見た高さ。
                var dx = Math.Abs(ic.CenterX - cur.LandingX);
                // Example with petSizeDip 64: from LandingFootY 904, an icon with Top 820 gives a
                // rise of 80, which is inside 16..105.6, so it qualifies if dx also fits.
                if (rise < minRise || rise > maxRise) continue;
                if (dx > jumpMaxDx) continue;
                candidates.Add(i);
            }
            if (candidates.Count > 0)
            {
                // 上昇量の小さい（Top の大きい）順に並べ、上位からランダムに選ぶ。
                candidates.Sort((a, b) =>
                {
                    // Descending Top puts the smallest rise first, so the pick below chooses
                    // between the two gentlest steps.
                    var ra = usable[b].Top.CompareTo(usable[a].Top);
                    return ra;
                });
                var pick = rng.Next(Math.Min(2, candidates.Count));
                var chosenIdx = candidates[pick];
                var stepNode = MakeNode(usable[chosenIdx], workLeft, workRight, petSizeDip);
                plan.Add(stepNode);
                used.Add(chosenIdx);
                cur = stepNode;
                continue;
            }

            // 上に行ける候補が無い場合は、段がまだ少ないときだけ同じ高さ帯のアイコンへ横に飛んで段を埋める。
            if (plan.Count >= 3) break;
            var horizontalCandidates = new List<int>();
            for (var i = 0; i < usable.Count; i++)
            {
                if (used.Contains(i)) continue;
                var ic = usable[i];
                var rise = Math.Abs((ic.Top + 4) - cur.LandingFootY);
                var dx = Math.Abs(ic.CenterX - cur.LandingX);
                // Level means the foot heights differ by at most 0.4 pet widths, and the hop must
                // still cover at least MinHorizontalHopBodies widths so it visibly moves.
                if (rise > petSizeDip * 0.4) continue;
                if (dx < MinHorizontalHopBodies * petSizeDip || dx > jumpMaxDx) continue;
                horizontalCandidates.Add(i);
            }
            if (horizontalCandidates.Count <= 0) break; // 横に行く面も無い段は打ち切る。
            horizontalCandidates.Sort((a, b) =>
            {
                var d1 = Math.Abs(usable[a].CenterX - cur.LandingX);
                return d1.CompareTo(Math.Abs(usable[b].CenterX - cur.LandingX));
            });
            // Unlike the upward steps, the sideways pick is deterministic: it takes the nearest
            // qualifying icon.
            var hFirst = horizontalCandidates[0];
            var hIcon = MakeNode(usable[hFirst], workLeft, workRight, petSizeDip);
            plan.Add(hIcon);
            used.Add(hFirst);
            cur = hIcon;
        }

        return plan;
    }

    /// <summary>1 アイコン分（着地X＝アイコン中央・足元にめり込ませる量をアイコン寸法から決める）。</summary>
    private static IconStepNode MakeNode(
        DesktopIconRect ic,
        double workLeft,
        double workRight,
        double petSizeDip)
    {
        // Keeps the landing at least 0.45 pet widths from each work-area edge; for example, with
        // workLeft 0 and a pet of 64, an icon centred at 10 lands at 28.8.
        var cx = Math.Clamp(ic.CenterX, workLeft + petSizeDip * MinHorizontalHopBodies, workRight - petSizeDip * MinHorizontalHopBodies);
        // The foot Y sits 4 DIP below the icon top, matching the +4 used when rises are measured.
        var footY = ic.Top + 4;
        // The sink depth comes from UiSteppingPlanner, using the DesktopIcon surface kind and the
        // icon's height.
        var depress = UiSteppingPlanner.ComputeDepressDip(UiSurfaceKind.DesktopIcon, ic.Height);
        return new IconStepNode(ic, cx, footY, depress);
    }
}
