/*
 * Small value types for page geometry: a point with straight-line distance, and an element
 * rectangle with a kind and optional hints, plus derived size and center.
 */
using System;

namespace FenvoLia.Core.Motion;

public readonly record struct WebGeoPoint(double X, double Y)
{
    public double DistanceTo(WebGeoPoint other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>
/// ページ DOM を外部 API なしで近似した要素（純データ）。
/// </summary>
public readonly record struct WebElementRect(
    double Left,
    double Top,
    double Right,
    double Bottom,
    WebElementKind Kind,
    double? BrightnessHint = null,
    bool IsAnimatingHint = false)
{
    /// <summary>
    /// Width and Height clamp to zero, so an inverted rectangle has its center at Left/Top. IsValid
    /// rejects such rectangles.
    /// </summary>
    public double Width => Math.Max(0, Right - Left);
    public double Height => Math.Max(0, Bottom - Top);
    public double CenterX => Left + (Width * 0.5);
    public double CenterY => Top + (Height * 0.5);
    public bool IsValid => double.IsFinite(Left)
        && double.IsFinite(Top)
        && double.IsFinite(Right)
        && double.IsFinite(Bottom)
        && Right > Left
        && Bottom > Top;
}
