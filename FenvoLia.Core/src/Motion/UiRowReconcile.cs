namespace FenvoLia.Core.Motion;

/// <summary>
/// Outcome kinds for reconciling the pet with a UI surface row.
/// </summary>
#if false // repeats Motion/UiRowSemantics.cs, which is built
public enum UiRowReconcileKind
{
    Standing,
    Exit,
    WindowGone,
    Drop,
    Clamp,
    Jump,
}
#endif

/// <summary>
/// What the pet does next on a UI surface row.
/// </summary>
#if false // repeats Motion/UiRowSemantics.cs, which is built
public enum UiRowNextActionKind
{
    Hold,
    Descend,
    Jump,
}
#endif

public readonly record struct UiRowReconcileResult(
    UiRowReconcileKind Kind,
    UiSurfaceRect? Surface = null,
    double DeltaY = 0,
    double ClampedFootX = 0);

public readonly record struct UiRowNextAction(
    UiRowNextActionKind Kind,
    double DurationSeconds = 0,
    double TargetX = 0);
