/*
 * Holds the motion state of snow flakes and snow clump pieces. Position, plus a clump's velocity,
 * rotation, bounce flag and life, can be changed after creation. Size, depth, phase, sway, speed
 * and angular velocity are init-only. Life starts at 1.0.
 */
namespace FenvoLia.Core.Festival;

/// <summary>雪花粒子的运动状态。</summary>
public sealed class FestivalSnowFlake
{
    public double X { get; set; }

    public double Y { get; set; }
    public double Depth { get; init; }
    public double Radius { get; init; }
    public double Phase { get; init; }
    public double Sway { get; init; }
    public double Speed { get; init; }
    public bool IsForeground { get; init; }
}

/// <summary>
/// 雪团碎片的运动状态：位置、速度、旋转与剩余寿命。
/// </summary>
public sealed class FestivalSnowClump
{
    public double X { get; set; }

    public double Y { get; set; }
    public double Vx { get; set; }
    public double Vy { get; set; }
    public double Radius { get; init; }
    public double Rotation { get; set; }
    public double AngularVelocity { get; init; }
    public bool HasBounced { get; set; }
    public double Life { get; set; } = 1.0;
}
