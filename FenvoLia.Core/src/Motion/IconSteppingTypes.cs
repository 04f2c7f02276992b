/*
 * Value records shared by the icon-stepping and icon-pushing motions: a DIP rectangle with derived
 * size and centre, a ladder step node, a push plan and a per-frame push sample.
 */
namespace FenvoLia.Core.Motion;

/// <summary>デスクトップアイコン1段分を、画面の矩形（DIP）で渡すための構造体。ウィンドウRECT（物理px）からの変換は呼び手側で行う。</summary>
public readonly record struct DesktopIconRect(double Left, double Top, double Right, double Bottom)
{
    /// <summary>
    /// Width and Height are clamped at zero, so an inverted rect reports zero size rather than a
    /// negative one.
    /// </summary>
    public double Width => Math.Max(0.0, Right - Left);
    public double Height => Math.Max(0.0, Bottom - Top);
    /// <summary>
    /// Because this uses the clamped Width, an inverted rect such as Left 50, Right 40 gives
    /// CenterX 50, not 45.
    /// </summary>
    public double CenterX => Left + Width * 0.5;
    public double CenterY => Top + Height * 0.5;
}

/// <summary>階段上の1段。着地先（着地X/足元Y）ごとに1ノード。</summary>
public readonly record struct IconStepNode(
    DesktopIconRect Icon,
    double LandingX,
    double LandingFootY,
    double DepressDip);

/// <summary>
/// アイコンを押しこむ行動の計画（押す対象・立ち位置・向き・滑らせる距離・傾き・ぶつかる隣接アイコン）。
/// </summary>
public readonly record struct IconPushPlan(
    DesktopIconRect Target,
    double StandX,
    double StandFootY,
    bool FaceRight,
    int PushDir,
    double SlideDistanceDip,
    double MaxTiltDeg,
    DesktopIconRect? BumpedNeighbor,
    double NeighborSlideDip);

/// <summary>押しこみ計画に沿った1サンプル（ペット root の追加オフセット・傾き角・隣接アイコンの追加オフセット）。</summary>
public readonly record struct IconPushSample(
    double OffsetX,
    double OffsetY,
    double AngleDeg,
    double NeighborOffsetX,
    double NeighborAngleDeg,
    bool EndOfSequence,
    bool IsReturning);
