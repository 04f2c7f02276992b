using System;
using System.Collections.Generic;

namespace FenvoLia.Core.Motion;

/// <summary>
/// A <b>slice</b>: the contiguous frame range of a clip that is being played,
/// with the current frame, direction, frame rate and whether the pet is in the air.
/// </summary>
public readonly record struct PlaybackSlice(
    string ClipId,
    string Segment,
    int CurrentFrame,
    int FromFrame,
    int ToFrame,
    bool Reverse = false,
    int Fps = 60,
    bool InAir = false);

/// <summary>Decision from <see cref="InterruptPlanner.Plan"/>.</summary>
public readonly record struct InterruptDecision(
    InterruptAction Action,
    int? TargetFrame = null,
    /// <summary>Playback rate when forwarding (always ≥ 1).</summary>
    double Rate = 1.0);

public enum InterruptAction
{
    /// <summary>Jump to target (or its pose tail) and freeze; no further playback.</summary>
    Immediate,
    /// <summary>Keep playing, stop at target (next exit boundary reached naturally).</summary>
    WaitUntil,
    /// <summary>Reverse playback until target (avoids passing it during forward travel).</summary>
    Rewind,
    /// <summary>Play at <see cref="InterruptDecision.Rate"/> until target.</summary>
    FastForward,
    /// <summary>Slice is short enough to just finish to the end frame.</summary>
    FinishSmall,
}

/// <summary>
/// Pure decision logic for interrupting owned-frame playback. No UI, no I/O.
/// </summary>
public static class InterruptPlanner
{
    /// <summary>Fast-forward rate floor. Never fast-forward slower than 2×.</summary>
    public const double MinFastForwardRate = 2.0;
    /// <summary>Fast-forward rate cap.</summary>
    public const double MaxFastForwardRate = 2.5;
    /// <summary>
    /// Max wall-clock for a wrap-up retract. Retracts that would take longer
    /// get a rate above 2 (cap 2.5) until this budget fits.
    /// </summary>
    public const double TypingWrapMaxSeconds = 1.5;

    /// <summary>Strict priority skip: only a <b>higher</b> level interrupts.</summary>
    public static bool Outranks(InterruptLevel incoming, InterruptLevel active)
        => incoming > active;

    /// <summary>
    /// The interrupting level when it is higher than the current one, otherwise
    /// the current level.
    /// </summary>
    public static InterruptLevel EffectiveLevel(
        InterruptLevel currentLevel, InterruptLevel? interruptingLevel)
    {
        // An equal or lower interrupting level leaves the current level in place.
        if (interruptingLevel is { } hint && hint > currentLevel)
            return hint;
        return currentLevel;
    }

    /// <summary>
    /// After a landing, a deferred request should fire right away only while
    /// the stage is not busy and not walking.
    /// </summary>
    public static bool ShouldConsumeDeferredImmediatelyAfterLand(
        bool stageBusy, bool stageIsWalking)
    {
        return !stageBusy && !stageIsWalking;
    }

    /// <summary>
    /// User click-to-interrupt. Only <b>sitting / resting ambient clips</b>,
    /// including loops and entries, may be interrupted by a click.
    /// </summary>
    public static bool IsInterruptibleAmbientClip(string? clipId) => clipId switch
    {
        "idle.sit.a" => true,
        "idle.sit.b" => true,
        "idle.stand" => true,
        "lookaround" => true,
        "tr.turnR2L" => true,
        "loaftwitch" => true,
        "standtosit" => true,
        "idle.sitTail" => true,
        "tr.sitToLoaf" => true,
        "tr.loafToSit" => true,
        "act.airplane" => true,
        "idle.loaf" => true,
        "idle.curl" => true,
        "act.groom" => true,
        "act.knead" => true,
        "slowblink" => true,
        "standidle" => true,
        "sittoloaf" => true,
        "loaftosit" => true,
        "tr.standRToSit" => true,
        "act.lookaround" => true,
        "act.yawn" => true,
        "loafidle" => true,
        "airplane" => true,
        "backturn" => true,
        "wstartle" => true,
        "act.pat" => true,
        "sitidle" => true,
        "sittail" => true,
        "stretch" => true,
        "wpounce" => true,
        "groom" => true,
        "knead" => true,
        "wpush" => true,
        "wswat" => true,
        "wpeek" => true,
        "yawn" => true,
        "wrub" => true,
        "wp" => true,
        "po" => true,
        "t2" => true,
        "t3" => true,
        "t4" => true,
        "t5" => true,
        "tb1" => true,
        "wpush2" => true,
        "wwatch" => true,
        _ => false,
    };

    /// <summary>
    /// Strict takeover rule. <see cref="InterruptLevel.Physical"/> requests and
    /// idle loops preempt anything; ambient requests never interrupt;
    /// everything else needs a strictly higher level.
    /// </summary>
    public static bool CanInterrupt(
        InterruptLevel currentLevel,
        InterruptLevel incomingLevel,
        bool isIdleLoop)
    {
        // The order matters: Physical and idle-loop checks come before the Ambient refusal, so an
        // Ambient request may still take over an idle loop.
        if (incomingLevel == InterruptLevel.Physical) return true;
        if (isIdleLoop) return true;
        // Ambient pressure must never interrupt — just queue.
        if (incomingLevel == InterruptLevel.Ambient) return false;
        return Outranks(incomingLevel, currentLevel);
    }

    /// <summary>
    /// Plan a graceful interrupt for the current owned-frame clip.
    /// </summary>
    /// <param name="slice">
    /// Active slice with <see cref="PlaybackSlice.CurrentFrame"/> at the moment
    /// the higher-priority request lands.
    /// </param>
    /// <param name="exits">
    /// All registered exit **frames** for this clip (any slice). The planner
    /// filters to the active slice's span.
    /// </param>
    /// <param name="level">
    /// Effective level of the incoming request.
    /// </param>
    /// <param name="screenHidden">Screen gone — System requests go Immediate (no need to wait).</param>
    public static InterruptDecision Plan(
        PlaybackSlice slice,
        IReadOnlyList<int>? exits,
        InterruptLevel level,
        bool screenHidden = false)
    {
        // From and To may be given in either order; the current frame is clamped into the span, so
        // out-of-range frames act as the nearest bound.
        var lo = Math.Min(slice.FromFrame, slice.ToFrame);
        var hi = Math.Max(slice.FromFrame, slice.ToFrame);
        var cur = Math.Clamp(slice.CurrentFrame, lo, hi);
        var end = slice.Reverse ? lo : hi;
        // A non-positive fps falls back to 60, which keeps every frame-to-seconds division
        // defined.
        var fps = slice.Fps > 0 ? slice.Fps : 60;

        // Physical pressure, or System pressure while the pet is screen-hidden — no visible wait.
        if (level == InterruptLevel.Physical ||
            (level == InterruptLevel.System && screenHidden))
            return new InterruptDecision(InterruptAction.Immediate);

        // In-air: wait until the end of the slice; never rewind mid-fall.
        if (slice.InAir)
            return new InterruptDecision(InterruptAction.WaitUntil, end);

        // A single-frame slice has no travel left, so it stops on that frame right away.
        if (lo == hi)
            return new InterruptDecision(InterruptAction.Immediate, cur);

        // Already at a registered exit — nothing to do.
        if (exits is not null)
        {
            // Only an exact frame match counts; exits outside the slice can still match here
            // because they are not filtered until FindNearestExits.
            for (var i = 0; i < exits.Count; i++)
                if (exits[i] == cur) return new InterruptDecision(InterruptAction.Immediate, cur);
        }

        // Slice is short enough: just let it finish.
        var sliceSeconds = (hi - lo) / (double)fps;
        // The 1e-9 slack keeps rounding in the frame-to-seconds division from pushing an exact
        // boundary over the limit.
        if (sliceSeconds <= MotionParams.InterruptWaitMaxSeconds + 1e-9)
            return new InterruptDecision(InterruptAction.FinishSmall, end);

        // Ahead and behind follow the play direction, so in reverse, "ahead" means lower frame
        // numbers.
        FindNearestExits(cur, lo, hi, slice.Reverse, exits, out var ahead, out var behind);

        // Exit just ahead — short wait.
        if (ahead is { } aheadEx)
        {
            // Example: an exit 6 frames ahead at 60 fps means a 0.1 s wait.
            var wait = Math.Abs(aheadEx - cur) / (double)fps;
            if (wait <= MotionParams.InterruptWaitMaxSeconds + 1e-9)
                return new InterruptDecision(InterruptAction.WaitUntil, aheadEx);
        }

        // Exit just behind — rewind (only if not in-air, which we handled above).
        if (behind is { } behindEx)
        {
            // Rewind has its own time limit, separate from the wait limit for exits ahead.
            var rewindTime = Math.Abs(cur - behindEx) / (double)fps;
            if (rewindTime <= MotionParams.InterruptRewindMaxSeconds + 1e-9)
                return new InterruptDecision(InterruptAction.Rewind, behindEx);
        }

        // No quick exit: fast-forward to nearest exit ahead (or tail if none).
        var target = ahead ?? end;
        // With no usable exit, this fast-forwards to the slice end in the play direction.
        return FastForwardDecision(cur, target, fps);
    }

    /// <summary>
    /// Equal-priority fallback when normal <see cref="Plan"/> would wait
    /// forever: random waits can land at frame N with exits at 0..N and none ahead.
    /// Always moves forward to the nearest exit ahead (or the slice end).
    /// </summary>
    public static InterruptDecision PlanForwardFallback(
        PlaybackSlice slice,
        IReadOnlyList<int>? exits)
    {
        // The slice is normalised the same way as in Plan; keep both in step.
        var lo = Math.Min(slice.FromFrame, slice.ToFrame);
        var hi = Math.Max(slice.FromFrame, slice.ToFrame);
        var cur = Math.Clamp(slice.CurrentFrame, lo, hi);
        var end = slice.Reverse ? lo : hi;
        var fps = slice.Fps > 0 ? slice.Fps : 60;

        // Exits behind are ignored, so this plan never rewinds.
        FindNearestExits(cur, lo, hi, slice.Reverse, exits, out var ahead, out _);
        var target = ahead ?? end;
        var remaining = Math.Abs(target - cur) / (double)fps;
        // Already on the target, so there is nothing to play.
        if (remaining <= 1e-9)
            return new InterruptDecision(InterruptAction.Immediate, target);
        if (remaining <= MotionParams.InterruptWaitMaxSeconds + 1e-9)
            return new InterruptDecision(InterruptAction.WaitUntil, target);
        return FastForwardDecision(cur, target, fps);
    }

    /// <summary>Rate so a fast wrap-up finishes near the budget (still ≥ <paramref name="baseRate"/>).</summary>
    public static double WrapRetractRate(
        double retractClipSeconds,
        double fadeSeconds = 0.15,
        double maxTotalSeconds = TypingWrapMaxSeconds,
        double baseRate = MinFastForwardRate)
    {
        // Whichever of the two rate caps is lower wins.
        var cap = Math.Min(MotionParams.InterruptFastForwardMaxRate, MaxFastForwardRate);
        var baseClamped = Math.Min(baseRate, cap);
        // An empty or negative clip length needs no speed-up, so the base rate is returned.
        if (retractClipSeconds <= 0) return baseClamped;
        // The budget never drops below 0.05 s, which keeps the division bounded when the fade uses
        // up the whole budget. Example: 1.5 s max with a 0.15 s fade leaves 1.35 s, so a 3 s clip
        // needs about 2.22×.
        var budget = Math.Max(0.05, maxTotalSeconds - Math.Max(0, fadeSeconds));
        var needed = retractClipSeconds / budget;
        // The result stays between the base rate and the cap, so a clip too long for the budget
        // simply runs at the cap.
        return Math.Clamp(Math.Max(baseClamped, needed), baseClamped, cap);
    }

    private static InterruptDecision FastForwardDecision(int cur, int target, int fps)
    {
        var cap = Math.Min(MotionParams.InterruptFastForwardMaxRate, MaxFastForwardRate);
        var remainingSeconds = Math.Abs(target - cur) / (double)fps;
        var desiredMax = MotionParams.InterruptWaitMaxSeconds;
        // The rate aims to finish within the wait limit but is held between 2× and the cap. The
        // true floor is the cap if the cap falls below 2.
        double rate = Math.Clamp(remainingSeconds / desiredMax, MinFastForwardRate, cap);
        return new InterruptDecision(InterruptAction.FastForward, target, rate);
    }

    private static void FindNearestExits(
        int cur, int from, int to, bool reverse,
        IReadOnlyList<int>? exits,
        out int? ahead, out int? behind)
    {
        ahead = null;
        behind = null;
        if (exits is null || exits.Count == 0)
            return;

        var bestAheadDist = int.MaxValue;
        var bestBehindDist = int.MaxValue;
        for (var i = 0; i < exits.Count; i++)
        {
            var ex = exits[i];
            // Exits outside the slice span are skipped.
            if (ex < from || ex > to) continue;
            var d = reverse ? cur - ex : ex - cur;
            // An exit equal to the current frame (d == 0) is neither ahead nor behind. On equal
            // distances the earlier list entry wins.
            if (d > 0 && d < bestAheadDist) { bestAheadDist = d; ahead = ex; }
            else if (d < 0 && -d < bestBehindDist) { bestBehindDist = -d; behind = ex; }
        }
    }
}
