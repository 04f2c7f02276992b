/*
 * Holds X and Y foot displacements sampled every Stride frames from StartFrame. SampleX and
 * SampleY both use one helper that interpolates linearly between neighbouring samples and holds
 * the end value outside the sampled range.
 */
using System;
using System.Linq;

namespace FenvoLia.Core.Clips
{
    /// <summary>
    /// 足先軌跡: スパー幅(他脚ぶんとの衝突)フィルター済みの足先 orig ピクセル変位
    /// (生成時の変位クランプ適用済み)を元動画フレームで線形補間する。
    /// 足トラッキング設定有効かつ足先ソースのラベルがあるクリップのみ生成される
    /// (無ければ従来どおりの重心追従)。
    /// </summary>
    public sealed record FootTrackInfo(int StartFrame, int Stride, double[] Dx, double[] Dy)
    {
        /// <summary>保持された足先ポイントの Y 変位(orig px)。</summary>
        public double SampleY(double frame) => Sample(Dy, frame, StartFrame, Stride);

        /// <summary>保持された足先ポイントの X 変位(orig px、再スナップ→追従ダンプ用)。</summary>
        public double SampleX(double frame) => Sample(Dx, frame, StartFrame, Stride);

        private static double Sample(double[] values, double frame, int startFrame, int stride)
        {
            // A null or empty array reads as 0.
            if (values == null || values.Length <= 0)
            {
                return 0.0;
            }
            // frame は再生フレーム(1 始まり、fl と同じ空間)。先頭点は StartFrame に対応(0 始まり換算)。
            var stepFrames = Math.Max(1, stride);
            // A Stride below 1 is treated as 1, which avoids a division by zero.
            var position = (frame - startFrame) / stepFrames;
            // Unlike the lift sampler, frames before StartFrame hold the first value instead of 0,
            // and negative displacements pass through unclamped.
            if (position <= 0.0)
            {
                return values[0];
            }
            var last = values.Length - 1;
            if (position >= last)
            {
                return values[last];
            }
            // Example: StartFrame 5, Stride 2, frame 8 and values [0, 2, 6] give position 1.5, so
            // a is 1, b is 2, t is 0.5, and the result is 4.
            var a = (int)Math.Floor(position);
            var b = Math.Min(last, a + 1);
            var t = position - a;
            return values[a] + (values[b] - values[a]) * t;
        }
    }
}
