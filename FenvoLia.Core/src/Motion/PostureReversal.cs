namespace FenvoLia.Core.Motion;

/// <summary>Outcome of a posture direction reversal decision.</summary>
#if false // repeats Motion/PostureReversalKind.cs, which is built
public enum PostureReversalKind
{
    /// <summary>No posture change.</summary>
    None,

    /// <summary>Seek to active sit-peak frame (dozing, content ease, etc.).</summary>
    SeekToPeak,

    /// <summary>Switch clips; continue from same timeline position.</summary>
    SwitchSamePosition,

    /// <summary>Recover to perch pose (dozing end).</summary>
    RecoverToPerch,
}
#endif

/// <summary>
/// TargetFrame and Rate default to 0 and 1.0 for kinds that do not seek.
/// </summary>
public readonly record struct PostureReversalDecision(
    PostureReversalKind Kind,
    int TargetFrame = 0,
    double Rate = 1.0);
