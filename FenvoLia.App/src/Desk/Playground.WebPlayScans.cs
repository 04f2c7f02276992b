/*
 * Runs web play in two stages: a geometry scan of the frontmost web window that finishes with
 * ConfigureAwait(false), so it does not need the UI thread, and an apply step posted to the
 * stage's dispatcher that turns the scan into a plan. Requested plays report every failure with a
 * hint. Autonomous plays return silently whenever the pet is busy. Both scan paths enrich media
 * hints only when the snapshot holds enough large images or any video. A started plan keeps its
 * state in WebPlayRun and WordImpactRun, whose clip callbacks and timers each end in
 * FinishWebPlayPlan, with the same generation number carried from scan to finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenvoLia.Core.Motion;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground
{
    // ── requested web play: scan off the UI thread, apply on the stage ──────
    private sealed partial class RequestedPlayScan
    {
        /// <summary>
        /// Only the enrichment step is awaited. The raw scan is returned unchanged when it is null,
        /// when secure input has focus, or when the requested kind needs no media hints.
        /// </summary>
        internal async Task<WebElementScanner.ScanResult?> ScanForRequestedPlayAsync()
        {
            WebElementScanner.ScanResult? scan = owner._webScanner.ScanFrontmostWebWindowGeometry(
                ownHwnd, scale, petFoot, petSize, cursorDip, lastClick, sinceClick, sinceInput, sinceTyping,
                scrollRead, scrollDelta, owner._webPerchedLine, false, false, selStable);
            if (scan is null || scan.Snapshot.IsSecureInputFocused)
                return scan;

            // An image nap needs at least two pictures big enough to lie on.
            bool wantImages = kind == WebPlayKind.ImageNap
                && scan.Snapshot.Elements.Count(largeImageFilter ??= e =>
                    e.Kind == WebElementKind.Image && e.Width >= petSize * 1.5 && e.Height >= petSize * 1.0) >= 2;
            // Watch enrichment is wanted when the snapshot has a video element or the scanner
            // already listed video candidates, even if the snapshot has none.
            bool wantVideo = kind == WebPlayKind.Watch
                && (scan.Snapshot.Elements.Any(e => e.Kind == WebElementKind.Video) || scan.VideoCandidates.Count > 0);
            if (!wantImages && !wantVideo)
                return scan;

            // The fourth argument is true on this requested path and false on the autonomous path.
            return await owner._webScanner.EnrichMediaVisualHintsAsync(scan, wantImages, wantVideo, true, petSize, CancellationToken.None)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Apply does not wait for scanTask. If the task has not finished successfully when the
        /// posted Apply runs, it counts as a failed scan, so this should be called once the task
        /// completes.
        /// </summary>
        internal DispatcherOperation ApplyRequestedScan(Task<WebElementScanner.ScanResult?> scanTask)
        {
            var apply = new RequestedPlayApply { request = this, scanTask = scanTask };
            return owner._stage.Dispatcher.BeginInvoke(new Action(apply.Apply));
        }
    }

    private sealed class RequestedPlayApply
    {
        public Task<WebElementScanner.ScanResult?> scanTask = null!;
        public RequestedPlayScan request = null!;

        internal void Apply()
        {
            Playground owner = request.owner;
            // A newer or cancelled play has bumped the generation since the scan began, so this
            // stale result is dropped without a hint.
            if (owner._webPlayGen != request.gen)
                return;

            // Faulted, cancelled or unfinished tasks all become null here and take the ordinary
            // hint path.
            WebElementScanner.ScanResult? scan = scanTask.IsCompletedSuccessfully ? scanTask.Result : null;
            if (scan is null)
            {
                owner._webPlayActive = false;
                owner.ShowWebPlayHint(request.kind);
                return;
            }
            // Secure input and privacy or focus blocks get their own blocked hint, separate from
            // the "nothing to play with" hint.
            if (scan.Snapshot.IsSecureInputFocused || scan.Snapshot.IsBlockedByPrivacyOrFocus)
            {
                owner._webPlayActive = false;
                owner.ShowWebPlayBlockedHint();
                return;
            }

            WebPlayPlan? plan = WebElementTargetPicker.Plan(request.kind, scan.Snapshot, CurrentWebPlayConfig(),
                owner._webScheduler.VariantPicker, owner._rng, true);
            if (plan is null)
            {
                owner._webPlayActive = false;
                owner.ShowWebPlayHint(request.kind);
                return;
            }

            // The play is recorded with the clock time before it runs, so a plan that later ends
            // early still counts as played.
            owner._webScheduler.RecordPlayed(request.kind, owner._clock.Elapsed.TotalSeconds);
            owner.ExecuteWebPlayPlan(plan, scan, request.gen);
        }
    }

    // ── autonomous web play: the pet picks something on its own ─────────────
    private sealed class AutonomousPlayScan
    {
        /// <summary>
        /// Holds the pet and input state captured for one autonomous scan, plus the generation that
        /// Apply compares against.
        /// </summary>
        public Playground owner = null!;
        public nint ownHwnd;
        public double scale;
        public WebGeoPoint petFoot;
        public double petSize;
        public WebGeoPoint cursorDip;
        public WebGeoPoint? lastClick;
        public double sinceClick;
        public double sinceInput;
        public double sinceTyping;
        public double scrollRead;
        public double scrollDelta;
        /// <summary>
        /// Clock time at capture, used only for the typing quiet-window check in ScanAsync. Apply
        /// reads the clock again itself.
        /// </summary>
        public double now;
        public double selStable;
        /// <summary>
        /// These flags gate media enrichment, in the place where the requested path uses its play
        /// kind.
        /// </summary>
        public bool imageNapReady;
        public bool watchReady;
        public int gen;
        public WebPlayConfig cfg = null!;
        public bool devBoost;
        /// <summary>
        /// Built lazily through ??= on first use, so later scans on the same object reuse the same
        /// delegate.
        /// </summary>
        public Func<WebElementRect, bool>? largeImageFilter;

        internal async Task<WebElementScanner.ScanResult?> ScanAsync()
        {
            // The second boolean is true while typing holds the stage or the quiet window is
            // active at the captured time.
            WebElementScanner.ScanResult? scan = owner._webScanner.ScanFrontmostWebWindowGeometry(
                ownHwnd, scale, petFoot, petSize, cursorDip, lastClick, sinceClick, sinceInput, sinceTyping,
                scrollRead, scrollDelta, owner._webPerchedLine, false,
                owner._typing.HoldsStage || owner._typing.IsInTypingQuietWindow(now), selStable);
            if (scan is null || scan.Snapshot.IsSecureInputFocused)
                return scan;

            // An image counts when it is at least 1.5 pet sizes wide and 1 pet size tall. With
            // petSize 64, that means at least 96 by 64 pixels, and two such images are needed.
            bool wantImages = imageNapReady
                && scan.Snapshot.Elements.Count(largeImageFilter ??= e =>
                    e.Kind == WebElementKind.Image && e.Width >= petSize * 1.5 && e.Height >= petSize * 1.0) >= 2;
            bool wantVideo = watchReady
                && (scan.Snapshot.Elements.Any(e => e.Kind == WebElementKind.Video) || scan.VideoCandidates.Count > 0);
            if (!wantImages && !wantVideo)
                return scan;

            return await owner._webScanner.EnrichMediaVisualHintsAsync(scan, wantImages, wantVideo, false, petSize, CancellationToken.None)
                .ConfigureAwait(false);
        }

        internal DispatcherOperation ApplyScan(Task<WebElementScanner.ScanResult?> scanTask)
        {
            var apply = new AutonomousPlayApply { request = this, scanTask = scanTask };
            return owner._stage.Dispatcher.BeginInvoke(new Action(apply.Apply));
        }
    }

    private sealed class AutonomousPlayApply
    {
        public Task<WebElementScanner.ScanResult?> scanTask = null!;
        public AutonomousPlayScan request = null!;

        /// <summary>
        /// Each guard returns silently and leaves _webPlayActive untouched: a stale generation, a
        /// play already running, a pet that is not free, the wand on, or typing holding the stage.
        /// </summary>
        internal void Apply()
        {
            Playground owner = request.owner;
            if (owner._webPlayGen != request.gen || owner._webPlayActive || !owner.Free || owner._wandOn
                || owner._typing.HoldsStage)
                return;

            // The clock is read again on the dispatcher, so the quiet-window check uses apply
            // time, not scan time.
            double now = owner._clock.Elapsed.TotalSeconds;
            if (owner._typing.IsInTypingQuietWindow(now))
                return;

            WebElementScanner.ScanResult? scan = scanTask.IsCompletedSuccessfully ? scanTask.Result : null;
            if (scan is null || scan.Snapshot.IsSecureInputFocused)
                return;

            // A changed selection restarts its stability clock.
            if (scan.Snapshot.SelectionRect != owner._webLastSelection)
            {
                owner._webLastSelection = scan.Snapshot.SelectionRect;
                // Stable-since is reset to the current time when a new selection appears, and to 0
                // when the selection is cleared. If the selection stays the same rect, the older
                // timestamp is kept.
                owner._webSelectionStableSince = scan.Snapshot.SelectionRect.HasValue ? now : 0.0;
            }

            WebPlayPlan? plan = owner._webScheduler.PickNextAutonomous(scan.Snapshot, now, request.cfg, owner._rng, request.devBoost);
            if (plan is null)
                return;

            // The flag is set before the plan runs, so the guard above rejects any further
            // autonomous apply while this one plays.
            owner._webPlayActive = true;
            // The log key is the lowercased kind. For example, ImageNap becomes
            // "webplay.imagenap".
            owner.LogTypingNextActionIfNeeded("webplay." + plan.Kind.ToString().ToLowerInvariant(), now);
            owner.ExecuteWebPlayPlan(plan, scan, request.gen);
        }
    }

    // ── one running web play plan and its follow-up steps ───────────────────
    private sealed class WebPlayRun
    {
        /// <summary>
        /// Holds the state of one running plan. Every step that starts a clip or timer first checks
        /// gen against the owner's current generation.
        /// </summary>
        public WebPlayPlan plan = null!;
        public Playground owner = null!;
        public WebElementScanner.ScanResult scan = null!;
        public int gen;
        /// <summary>
        /// These are the primary and fallback clip names that the hold steps pass to
        /// PlayClipOrFallback.
        /// </summary>
        public string primary = "";
        public string fallback = "";
        public bool facingRight;
        /// <summary>
        /// Cached finish delegates are created once by WordImpactRun and reused on later impacts.
        /// </summary>
        public Action? finishAfterPush;
        public Action? finishAfterSwat;
        public Action? cachedStep1;
        public Action? cachedStep2;
        public Action? cachedStep3;
        public Action? cachedStep4;
        public Action? cachedStep5;
        public Action? cachedStep6;
        public Action? cachedStep7;
        public Action? cachedStep8;

        /// <summary>
        /// Hands the run's own generation to FinishWebPlayPlan together with the plan.
        /// </summary>
        internal void FinishAfterPush()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        internal void FinishAfterSwat()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        /// <summary>
        /// The clip's completion is a no-op, so only the timer ends the hold. The hold is 0.35 of
        /// HoldSeconds, clamped to 10–24 s. For example, 20 gives 7, which becomes 10; 40 gives 14;
        /// and 80 gives 28, which becomes 24.
        /// </summary>
        internal void HoldLong()
        {
            if (owner._webPlayGen != gen)
                return;
            owner._webPlayInWaitingOrHolding = true;
            owner.PlayClipOrFallback(primary, fallback, facingRight, 1.0, () => { });
            owner.ScheduleWebTimer(Math.Clamp(plan.HoldSeconds * 0.35, 10.0, 24.0), gen, new Action(FinishAfterLongHold));
        }

        internal void FinishAfterLongHold()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        /// <summary>
        /// For PounceHitLoaf, the loaftosit-then-groom chain runs only when both "wpounce" and
        /// "loaftosit" clips exist. Otherwise it grooms once and finishes. Every other variant
        /// waits a fixed 5 s.
        /// </summary>
        internal void AfterPounce()
        {
            if (owner._webPlayGen != gen)
                return;
            if (plan.Variant == WebPlayVariant.PounceHitLoaf)
            {
                if (owner._stage.HasClip("wpounce") && owner._stage.HasClip("loaftosit"))
                {
                    owner.PlayClipOrFallback("loaftosit", "slowblink", facingRight, 1.35, new Action(AfterLoafToSit));
                    return;
                }
                owner.PlayClipOrFallback("groom", "slowblink", facingRight, 1.1, new Action(FinishAfterGroomOnly));
                return;
            }
            owner._webPlayInWaitingOrHolding = true;
            owner.ScheduleWebTimer(5.0, gen, new Action(FinishAfterWait));
        }

        /// <summary>
        /// This is the second link of the loaf chain. It re-checks the generation because the
        /// loaftosit clip may outlive a cancelled play.
        /// </summary>
        internal void AfterLoafToSit()
        {
            if (owner._webPlayGen != gen)
                return;
            owner.PlayClipOrFallback("groom", "slowblink", facingRight, 1.1, new Action(FinishAfterGroom));
        }

        internal void FinishAfterGroom()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        internal void FinishAfterGroomOnly()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        internal void FinishAfterWait()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        /// <summary>
        /// Watching holds for a fixed 12 s, whatever HoldSeconds is.
        /// </summary>
        internal void HoldWatch()
        {
            if (owner._webPlayGen != gen)
                return;
            owner._webPlayInWaitingOrHolding = true;
            owner.PlayClipOrFallback(primary, fallback, facingRight, 1.0, () => { });
            owner.ScheduleWebTimer(12.0, gen, new Action(FinishAfterWatch));
        }

        internal void FinishAfterWatch()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        /// <summary>
        /// The short hold is 0.35 of HoldSeconds, clamped to 4–9 s. For example, 10 gives 3.5,
        /// which becomes 4, and 20 gives 7.
        /// </summary>
        internal void HoldShort()
        {
            if (owner._webPlayGen != gen)
                return;
            owner._webPlayInWaitingOrHolding = true;
            owner.PlayClipOrFallback(primary, fallback, facingRight, 1.0, () => { });
            owner.ScheduleWebTimer(Math.Clamp(plan.HoldSeconds * 0.35, 4.0, 9.0), gen, new Action(FinishAfterShortHold));
        }

        internal void FinishAfterShortHold()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }

        /// <summary>
        /// Plays no clip, only waits 0.3 of HoldSeconds, clamped to 1.2–6 s. For example, 10 gives
        /// 3, and 30 gives 9, which becomes 6.
        /// </summary>
        internal void WaitBriefly()
        {
            if (owner._webPlayGen != gen)
                return;
            owner._webPlayInWaitingOrHolding = true;
            owner.ScheduleWebTimer(Math.Clamp(plan.HoldSeconds * 0.3, 1.2, 6.0), gen, new Action(FinishAfterBriefWait));
        }

        internal void FinishAfterBriefWait()
        {
            owner.FinishWebPlayPlan(plan, gen);
        }
    }

    // ── word push / swat impacts ────────────────────────────────────────────
    private sealed class WordImpactRun
    {
        /// <summary>
        /// These are the seconds between an impact and the plan's finish.
        /// </summary>
        public double pushHoldAfterImpact;
        public double swatHoldAfterImpact;
        public WebPlayRun run = null!;

        /// <summary>
        /// The word falls to the top of the element below it, but never less than 36. For example,
        /// a gap of 150 − 130 = 20 becomes 36. Without a secondary rect the drop is 96, and its
        /// direction is −1 when the pet faces left.
        /// </summary>
        internal void OnPushImpact()
        {
            WebPlayPlan plan = run.plan;
            // The word drops onto the element below it, or a fixed distance when there is none.
            double dropDistance = plan.SecondaryRect is WebElementRect below
                ? Math.Max(36.0, below.Top - plan.TargetRect.Bottom)
                : 96.0;
            run.owner._webOverlay.StartWordDrop(run.scan.Scale, plan.TargetRect, plan.FacingLeft ? -1.0 : 1.0,
                dropDistance, plan.WordRestoreDelaySeconds);
            run.owner._webPlayInWaitingOrHolding = true;
            run.finishAfterPush ??= new Action(run.FinishAfterPush);
            run.owner.ScheduleWebTimer(pushHoldAfterImpact, run.gen, run.finishAfterPush);
        }

        /// <summary>
        /// Same flow as the push, except that the overlay swats the word SwatCount times and no
        /// drop distance is computed.
        /// </summary>
        internal void OnSwatImpact()
        {
            WebPlayPlan plan = run.plan;
            run.owner._webOverlay.StartWordSwat(run.scan.Scale, plan.TargetRect, plan.FacingLeft ? -1.0 : 1.0, plan.SwatCount);
            run.owner._webPlayInWaitingOrHolding = true;
            run.finishAfterSwat ??= new Action(run.FinishAfterSwat);
            run.owner.ScheduleWebTimer(swatHoldAfterImpact, run.gen, run.finishAfterSwat);
        }
    }

    /// <summary>
    /// Off is 0, so a default-initialized CursorPhase field starts as Off.
    /// </summary>
    private enum CursorPhase
    {
        Off = 0,
        Approach = 1,
        Stare = 2,
        Chase = 3,
        Pounce = 4,
        Leaving = 5,
    }

    /// <summary>
    /// Two sequential 32-bit ints, the same layout as the Win32 POINT structure.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Perched is 0, so it is the default state.
    /// </summary>
    private enum PerchHangState
    {
        Perched = 0,
        Hanging = 1,
        Climbing = 2,
    }

    /// <summary>
    /// Floor is 0, so an uninitialized WandSurfaceKind means the floor.
    /// </summary>
    private enum WandSurfaceKind
    {
        Floor = 0,
        Window = 1,
        TreeTop = 2,
        TreeMid = 3,
    }
}
