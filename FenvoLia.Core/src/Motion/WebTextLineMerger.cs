/*
 * Builds visual lines from text fragments in two passes. First, fragments are grouped by vertical
 * centre, each compared only with the first member of each group. Then each group is walked left
 * to right, merging neighbours whose horizontal gap is small enough into union rectangles. The
 * lines are sorted again at the end into reading order.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// 纯函数：把平台无关、已归一化的文本碎片聚成视觉上的“行”。只处理
/// <see cref="WebElementKind.TextLine"/> 类别、有效且不小于 12×8 的碎片。
/// </summary>
public static class WebTextLineMerger
{
    public const double DefaultMaxHorizontalGapBodies = 0.3;

    /// <summary>
    /// 合并原始碎片，返回按阅读顺序排列的行矩形列表。
    /// </summary>
    public static List<WebElementRect> Merge(IEnumerable<WebElementRect> raw, double petSize, double maxHorizontalGapBodies = DefaultMaxHorizontalGapBodies)
    {
        var bodies = raw
            .Where(e => e.Kind == WebElementKind.TextLine && e.IsValid && e.Width >= 12 && e.Height >= 8)
            .ToList();
        if (bodies.Count == 0) return [];
        // Default gap is 0.3 body widths, with the body floored at 40 px and the gap at 12 px:
        // petSize 100 gives 30 px, petSize 20 gives 12 px.
        var maxGap = Math.Max(12, Math.Max(40, petSize) * maxHorizontalGapBodies);
        // Tops within 2 px are ordered by Left. Sorting by top first makes each group's anchor one
        // of its topmost fragments.
        bodies.Sort((a, b) => Math.Abs(a.Top - b.Top) > 2 ? a.Top.CompareTo(b.Top) : a.Left.CompareTo(b.Left));

        // 按垂直中心相近分组。
        var groups = new List<List<WebElementRect>>();
        foreach (var fragment in bodies)
        {
            List<WebElementRect>? match = null;
            foreach (var group in groups)
            {
                var anchor = group[0];
                // Tolerance is 55% of the smaller height, at least 6 px; for example, heights 20
                // and 16 allow centres up to 8.8 px apart.
                var tolerance = Math.Max(6, Math.Min(anchor.Height, fragment.Height) * 0.55);
                if (Math.Abs(anchor.CenterY - fragment.CenterY) <= tolerance) { match = group; break; }
            }
            if (match != null) match.Add(fragment);
            else groups.Add(new List<WebElementRect> { fragment });
        }

        // 按水平顺序收集；横向间隔在限制内的算同一连续行。
        var result = new List<WebElementRect>();
        foreach (var group in groups)
        {
            group.Sort((a, b) => a.Left.CompareTo(b.Left));
            var cursor = group[0];
            for (var i = 1; i < group.Count; i++)
            {
                var candidate = group[i];
                // The gap is measured from the merged cursor's right edge, so overlapping
                // fragments give a negative gap and always merge. A larger gap closes the current
                // line and starts a new one.
                if (candidate.Left - cursor.Right <= maxGap)
                {
                    cursor = new WebElementRect(
                        Math.Min(cursor.Left, candidate.Left), Math.Min(cursor.Top, candidate.Top),
                        Math.Max(cursor.Right, candidate.Right), Math.Max(cursor.Bottom, candidate.Bottom), cursor.Kind);
                }
                else
                {
                    result.Add(cursor);
                    cursor = candidate;
                }
            }
            // Emits the last run of each group, which the loop never flushes.
            result.Add(cursor);
        }
        // 行按自上而下、自左而右排序。
        result.Sort((a, b) => Math.Abs(a.Top - b.Top) > 2 ? a.Top.CompareTo(b.Top) : a.Left.CompareTo(b.Left));
        return result;
    }
}
