/*
 * Maps why a web-play session is being cancelled into a plan of cleanup steps, and decides whether
 * a word overlay clears when its effect finishes.
 */
namespace FenvoLia.Core.Motion;

public readonly record struct WebPlayCancelPlan(
    bool ShouldResetInSequence,
    bool ShouldClearOverlay,
    bool ShouldHardStopClip,
    bool ShouldInterruptClipToExit,
    bool ShouldJumpAway,
    InterruptLevel InterruptLevel);

public static class WebPlayLifecyclePolicy
{
    public static WebPlayCancelPlan PlanCancel(
        bool wasActive,
        WebPlayInterruptReason reason,
        bool activeClipIsBusy)
    {
        // Every reason except UserInteraction may interrupt a busy clip to its exit. The overlay
        // always clears, while the other steps apply only if play was active.
        var isInterruptReason = reason != WebPlayInterruptReason.UserInteraction;
        return new WebPlayCancelPlan(
            ShouldResetInSequence: wasActive,
            ShouldClearOverlay: true,
            ShouldHardStopClip: wasActive && reason == WebPlayInterruptReason.ScruffOrDrop,
            ShouldInterruptClipToExit: wasActive && isInterruptReason && activeClipIsBusy,
            ShouldJumpAway: wasActive && reason == WebPlayInterruptReason.SelectionCleared,
            InterruptLevel: WebPlayInterruptRouter.ToInterruptLevel(reason));
    }

    /// <summary>
    /// 字幕效果已結束即視為一般結束，應清除詞彙字幕狀態。
    /// </summary>
    public static bool ShouldClearWordOverlayOnNormalFinish(bool wordEffectStillRunning) =>
        !wordEffectStillRunning;
}
