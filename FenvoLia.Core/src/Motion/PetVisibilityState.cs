using System;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Combined predicate for "is the pet effectively visible / interactable?".
/// Pulled out as a shared boolean algebra so dodge, summon and click paths
/// never disagree about whether something's on screen.
/// </summary>
public readonly record struct PetVisibilityState(
    bool PetShown,
    bool Dodging,
    bool UserHidden)
{
    /// <summary>
    /// Not referenced by NeedsGroundRecovery below, whose default of 2.0 is written out separately;
    /// keep the two values in step.
    /// </summary>
    public const double GroundRecoveryToleranceDip = 2.0;

    /// <summary>Either reason to hide is enough; the pet is "not visible".</summary>
    public bool HiddenByAny => Dodging || UserHidden;

    /// <summary>True when the pet should be rendered AND accept interactions.</summary>
    public bool IsVisible => PetShown && !HiddenByAny;

    /// <summary>
    /// True when the pet can be clicked / dragged / etc. — visible AND neither
    /// being dragged nor in the middle of a system sequence.
    /// </summary>
    public bool CanInteractOnStage(bool dragging = false, bool inSystemSequence = false)
    {
        // Dragging and system sequences block interaction even while the pet is fully visible.
        return IsVisible && !dragging && !inSystemSequence;
    }

    // ---- elementary mutators. They do NOT fire side effects themselves; the
    //      caller decides what to do at the boundary (refresh layer, ground pet,
    //      pause animation, refresh tray).

    public PetVisibilityState WithPetShown(bool shown) => this with { PetShown = shown };
    public PetVisibilityState WithDodging(bool dodging) => this with { Dodging = dodging };
    public PetVisibilityState WithUserHidden(bool hidden) => this with { UserHidden = hidden };

    /// <summary>Pet left or is gone: no longer shown, and any user hide is cleared.</summary>
    public PetVisibilityState OnPetLeftOrGone() =>
        this with { PetShown = false, UserHidden = false };

    /// <summary>
    /// True when both heights are finite and the pet's foot is further from the
    /// supporting surface than the (non-negative) tolerance.
    /// </summary>
    public static bool NeedsGroundRecovery(double footY, double supportY, double toleranceDip = 2.0)
    {
        // NaN or infinite heights never trigger recovery, and a negative tolerance counts as zero.
        // Example: foot 103, support 100, tolerance 2 gives a gap of 3, which exceeds 2 and needs
        // recovery.
        return double.IsFinite(footY) && double.IsFinite(supportY)
               && Math.Abs(footY - supportY) > Math.Max(0, toleranceDip);
    }

    /// <summary>
    /// Re-grounding belongs to every transition from not visible to visible.
    /// <b>Hide never grounds.</b>
    /// </summary>
    public static bool ShouldRecoverGroundOnReveal(PetVisibilityState before, PetVisibilityState after)
    {
        // Going from visible to hidden returns false, and so does a change between two visible or
        // two hidden states.
        return !before.IsVisible && after.IsVisible;
    }
}
