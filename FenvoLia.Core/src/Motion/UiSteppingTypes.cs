namespace FenvoLia.Core.Motion;

/// <summary>A UI surface the pet can stand on (DIP), with its kind.</summary>
public readonly record struct UiSurfaceRect(double Left, double Top, double Right, double Bottom, UiSurfaceKind Kind)
{
    public double Width => Math.Max(0.0, Right - Left);
    public double Height => Math.Max(0.0, Bottom - Top);
    public double CenterX => Left + Width * 0.5;
}

/// <summary>A window or overlay rectangle (DIP) that hides or blocks the surfaces behind it.</summary>
public readonly record struct UiExclusionRect(double Left, double Top, double Right, double Bottom);

/// <summary>One hop of a UI climb or descent: where the foot lands, on which surface, and how the surface reacts.</summary>
public readonly record struct UiHopStep(
    double LandingX,
    double LandingFootY,
    UiSurfaceRect? Surface,
    double DepressDip,
    bool UsesStripWave);
