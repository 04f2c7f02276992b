/*
 * Turns lift samples taken every Stride frames from StartFrame into a lift for any frame by linear
 * interpolation, and never returns a negative lift.
 */
using System;
using System.Linq;

namespace FenvoLia.Core.Clips
{
    /// <summary>
    /// Ground(設計済み)アンカー向けの衝突スパー延命ベイク値: 各ビートの movingPts を動かすトリムが
    /// 理想 loopEnd を超える「持ち上げ量(マスク px・上方正、速度帯 0)」。
    /// 元動画空間は StartFrame+N*Stride(早送り時は保持点)。
    /// </summary>
    public sealed record FloorClampInfo(int StartFrame, int Stride, double[] LiftPx)
    {
        /// <summary>保持されたフレーム n の持ち上げ量(減速帯のみ・≥0)。</summary>
        public double SampleLift(double frame)
        {
            var values = LiftPx;
            // Frames before StartFrame get 0, not the first sample, and a null or empty array also
            // gives 0.
            if (values == null || values.Length <= 0 || frame < StartFrame)
            {
                return 0.0;
            }
            var stepFrames = Math.Max(1, Stride);
            var position = (frame - StartFrame) / stepFrames;
            if (position <= 0.0)
            {
                return Math.Max(0.0, LiftPx[0]);
            }
            var last = values.Length - 1;
            if (position >= last)
            {
                return Math.Max(0.0, LiftPx[last]);
            }
            // Example: StartFrame 10, Stride 4 and frame 16 give position 1.5, so the result lies
            // halfway between LiftPx[1] and LiftPx[2].
            var a = (int)Math.Floor(position);
            var b = Math.Min(last, a + 1);
            var t = position - a;
            return Math.Max(0.0, LiftPx[a] + (LiftPx[b] - LiftPx[a]) * t);
        }
    }
}
