/*
 * Immutable jump decision from JumpPlanner: kind, timings, flags and apex height.
 */
namespace FenvoLia.Core.Motion;

public sealed record JumpPlan(
    JumpKind Kind,
    double PrePause,
    double Look,
    bool GiveUp,
    bool Crouch,
    double ApexAboveHigher,
    double Air,
    double LandSettle);
