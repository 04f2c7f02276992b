/*
 * Declares wand height tiers and the fallbacks on wand release.
 */
namespace FenvoLia.Core.Motion;

public enum WandHeightTier
{
    Low,
    Mid,
    High
}

public enum WandReleaseFallback
{
    KeepStanding,
    ReturnToTree,
    FallWithGravity
}
