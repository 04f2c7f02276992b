/*
 * Describes one segment between two mask coordinates that may run in either direction, with an
 * optional active phase window. The two computed properties fit that window to the segment's
 * ascending span, so the start never exceeds the end.
 */
using System;
using System.Linq;

namespace FenvoLia.Core.Clips
{
    /// <summary>確定ビートを生成順に結んだ連続ルート上の 1 区間。</summary>
    /// <param name="From">始端(0 相)のマスク座標。</param>
    /// <param name="To">終端(1 相)のマスク座標。</param>
    /// <param name="Reverse">区間を逆走させるか。両隣のビートが共に両方向ペアに属している時に立てる
    /// (SSTセクション末尾〜先頭の接合、両側チェックされたビートだけ という逆走条件)。</param>
    /// <param name="ActiveStart">実際に動く開始位相。両脚ビートで停止/前進フェーズ境界が途中にある時に指定。</param>
    /// <param name="ActiveEnd">実際に動く終了位相。片脚ビートで停止フェーズ開始位相が途中にある時に指定。</param>
    public sealed record ClipSegment(
        int From,
        int To,
        bool Reverse = false,
        int? ActiveStart = null,
        int? ActiveEnd = null)
    {
        public int EffectiveActiveStart
        {
            get
            {
                if (!ActiveStart.HasValue)
                {
                    // When no start is set, it falls back to the lower endpoint, whichever of From
                    // and To that is.
                    return Math.Min(From, To);
                }
                var low = Math.Min(From, To);
                var high = Math.Max(From, To);
                return Math.Clamp(ActiveStart.Value, low, high);
            }
        }

        public int EffectiveActiveEnd
        {
            get
            {
                if (!ActiveEnd.HasValue)
                {
                    return Math.Max(From, To);
                }
                var high = Math.Max(From, To);
                // Clamping from EffectiveActiveStart rather than from the lower endpoint keeps end
                // ≥ start. For example, From 10, To 4, ActiveStart 8 and ActiveEnd 6 give a window
                // of 8..8.
                return Math.Clamp(ActiveEnd.Value, EffectiveActiveStart, high);
            }
        }
    }
}
