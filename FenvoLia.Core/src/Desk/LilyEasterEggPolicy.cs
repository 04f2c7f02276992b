/*
 * Pure, stateless rules for the lily vase easter egg, whose stages run Initial, ConfiscatedFirst,
 * ConfiscatedSecond, OfferCatGrass, then Claimed. Callers pass in the stored stage and counters
 * and must store the returned values themselves. Clamp turns a persisted integer back into a
 * stage. RegisterDodge and HandleNotForSaleTap each return a result record with the next stage and
 * counter, and do nothing outside the two dodge stages, where they return the stage unchanged with
 * a counter of 0.
 */
using System;

namespace FenvoLia.Core.Desk;

public readonly record struct LilyDodgeStepResult(
    LilyEasterEggStage NextStage,
    int NextDodges,
    bool AdvancedToOfferCatGrass,
    bool DidDodge);

public readonly record struct LilyNotForSaleTapResult(
    LilyEasterEggStage NextStage,
    int NextFallbackTaps,
    bool ShowGrabHint,
    bool AdvancedToOfferCatGrass);

public static class LilyEasterEggPolicy
{
    public const double AntiStuckFallbackSeconds = 10;
    public const int RequiredDodges = 3;
    public const int LilyDisplayFishPrice = 1;

    /// <summary>
    /// Values at or below 0 become Initial, and values at or above Claimed's number become Claimed.
    /// Values in between are cast directly, so they map to the stage with that number.
    /// </summary>
    public static LilyEasterEggStage Clamp(int raw) =>
        raw <= 0 ? LilyEasterEggStage.Initial
        : raw >= (int)LilyEasterEggStage.Claimed ? LilyEasterEggStage.Claimed
        : (LilyEasterEggStage)raw;

    /// <summary>
    /// Compares underlying enum values, so it holds for ConfiscatedFirst and for every stage
    /// numbered above it.
    /// </summary>
    public static bool IsConfiscated(LilyEasterEggStage stage) => stage >= LilyEasterEggStage.ConfiscatedFirst;

    /// <summary>The two confiscated stages in which the vase dodges the cursor.</summary>
    public static bool IsDodgeActive(LilyEasterEggStage stage) =>
        stage is LilyEasterEggStage.ConfiscatedFirst or LilyEasterEggStage.ConfiscatedSecond;

    /// <summary>Pixel cat-grass vase art is visible.</summary>
    public static bool ShowsCatGrassArt(LilyEasterEggStage stage) =>
        stage is LilyEasterEggStage.OfferCatGrass or LilyEasterEggStage.Claimed;

    /// <summary>
    /// Normal lily vase is opaque outside <see cref="ShowsCatGrassArt"/> stages and starts at 0
    /// while cat-grass art shows.
    /// </summary>
    public static double InitialVaseOpacity(LilyEasterEggStage stage) =>
        ShowsCatGrassArt(stage) ? 0.0 : 1.0;

    /// <summary>Cat-grass path has been claimed.</summary>
    public static bool IsCatGrassUnlocked(LilyEasterEggStage stage) =>
        stage == LilyEasterEggStage.Claimed;

    /// <summary>Accept a dodge only while both visual and persisted stages are dodge stages and no beat-1 / beat-3 transition runs.</summary>
    public static bool CanAcceptDodge(LilyEasterEggStage visualStage, LilyEasterEggStage persistedStage, bool isPlayingBeat1, bool isTransitioningToBeat3) =>
        IsDodgeActive(visualStage) && IsDodgeActive(persistedStage) && !isPlayingBeat1 && !isTransitioningToBeat3;

    /// <summary>Dodge count clamped to the dodge range; 0 outside dodge stages.</summary>
    public static int ClampDodgeCount(LilyEasterEggStage stage, int raw) =>
        !IsDodgeActive(stage) ? 0 : Math.Clamp(raw, 0, Math.Max(0, RequiredDodges - 1));

    /// <summary>
    /// Claimed is terminal, and any value not listed also collapses to Claimed rather than
    /// throwing.
    /// </summary>
    public static LilyEasterEggStage Advance(LilyEasterEggStage current) =>
        current switch
        {
            LilyEasterEggStage.Initial => LilyEasterEggStage.ConfiscatedFirst,
            LilyEasterEggStage.ConfiscatedFirst => LilyEasterEggStage.ConfiscatedSecond,
            LilyEasterEggStage.ConfiscatedSecond => LilyEasterEggStage.OfferCatGrass,
            LilyEasterEggStage.OfferCatGrass => LilyEasterEggStage.Claimed,
            LilyEasterEggStage.Claimed => LilyEasterEggStage.Claimed,
            _ => LilyEasterEggStage.Claimed,
        };

    /// <summary>First beat1 park: only <see cref="LilyEasterEggStage.Initial"/> advances.</summary>
    public static LilyEasterEggStage StageAfterBeat1(LilyEasterEggStage current) =>
        current == LilyEasterEggStage.Initial ? LilyEasterEggStage.ConfiscatedFirst : current;

    public static LilyDodgeStepResult RegisterDodge(LilyEasterEggStage stage, int currentDodges)
    {
        if (!IsDodgeActive(stage))
            return new LilyDodgeStepResult(stage, 0, false, false);

        // A negative stored count is treated as 0 before counting this dodge.
        var next = Math.Max(0, currentDodges) + 1;
        // With RequiredDodges at 3, a stored count of 2 gives next = 3, which jumps to
        // OfferCatGrass and resets the count to 0.
        if (next >= RequiredDodges)
            return new LilyDodgeStepResult(LilyEasterEggStage.OfferCatGrass, 0, true, true);
        return new LilyDodgeStepResult(stage, next, false, true);
    }

    public static LilyNotForSaleTapResult HandleNotForSaleTap(LilyEasterEggStage stage, double elapsedIdleSeconds, int fallbackTapCount)
    {
        if (!IsDodgeActive(stage))
            return new LilyNotForSaleTapResult(stage, 0, false, false);

        var nextTaps = Math.Max(0, fallbackTapCount) + 1;
        // Taps count even before the 10-second idle threshold. So if a tap was made earlier and
        // the count is 1, the first tap after the threshold advances directly and no grab hint is
        // shown.
        var fallbackReady = elapsedIdleSeconds >= AntiStuckFallbackSeconds;
        if (fallbackReady)
        {
            // Starting from count 0 after the threshold, the first tap returns count 1 with the
            // grab hint. The next tap reaches 2 and moves to OfferCatGrass.
            if (nextTaps >= 2)
                return new LilyNotForSaleTapResult(LilyEasterEggStage.OfferCatGrass, 0, false, true);
            return new LilyNotForSaleTapResult(stage, nextTaps, true, false);
        }

        return new LilyNotForSaleTapResult(stage, nextTaps, false, false);
    }
}
