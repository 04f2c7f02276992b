/*
 * Turns typing-controller events into pet animation and state, and runs the web-play session on
 * the desktop. Handle takes each TypingEvent in list order. It raises _typingEpoch so callbacks
 * captured under an earlier value can be told apart, and it feeds paw-done results straight back
 * into itself when no separate stroke animation is needed. The web-play methods share _webPlayGen
 * and _webPlayActive. TryRunWebPlayCommand raises the generation and starts a background scan,
 * TickWebPlaySession probes the active target off the UI thread, and CancelWebPlay raises the
 * generation again so late results are dropped.
 */
using System.Windows.Interop;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground
{
    /// <summary>
    /// Events are handled one by one in list order. Paw-done results re-enter Handle recursively,
    /// so SyncTypingDriver at the end runs once for each nested call as well as for the outer one.
    /// </summary>
    private void Handle(IReadOnlyList<TypingEvent> events)
    {
        foreach (var ev in events)
        {
            switch (ev)
            {
                case TypingEvent.ComeOver:
                {
                    // The climb branch needs all three conditions: typing not forced, the upgrade
                    // policy allowing line hops, and a random draw below 0.5 (about half the
                    // time). If TryClimbForegroundForTyping returns false, control falls through
                    // to the normal come-over path below.
                    if (!_typingForced &&
                        ActionUpgradePolicy.CanUseTextLineHop(_isPro(), _devCommands, _ownedItems()) &&
                        _rng.NextDouble() < 0.5)
                    {
                        // The epoch is captured before any increment, so AfterTypingClimb receives
                        // the value current when the climb started.
                        var climbEpoch = _typingEpoch;
                        if (_lineHopper.TryClimbForegroundForTyping(
                                () => ClearPerch(),
                                () => AfterTypingClimb(climbEpoch)))
                        {
                            ProbeLog.Write("typing: 50% branch -> climb foreground window text lines");
                            // Taking the climb path interrupts the typing controller and skips the
                            // session reset below. The break leaves only the switch, so later
                            // events in the list are still handled.
                            _typing.Interrupt(_clock.Elapsed.TotalSeconds, "interrupt");
                            break;
                        }
                    }

                    // Raising the epoch before comeEpoch is captured below gives callbacks
                    // scheduled by an earlier session a different value from this session's.
                    _typingEpoch++;
                    _typingPreemptEpoch++;
                    _typingPreempting = false;
                    _typingPawCount = 0;
                    _typingPawsOn = false;
                    _typingBlinking = false;
                    _typingBlinkEpoch++;
                    _typingAfterBlink = null;
                    _typingSwitchAfterPawsOn = null;
                    _typingLayeredActive = false;
                    _typingLayersFallbackLogged = false;
                    // NaN marks the hover wait as not yet started. The blink time below is set to
                    // positive infinity, meaning no blink is due until ScheduleNextTypingBlink
                    // sets one.
                    _typingHoverWaitStartedAt = double.NaN;
                    _typingPrevLoopPhase = TypingLoopPhase.HoverWait;
                    _typingSessionStartedAt = _clock.Elapsed.TotalSeconds;
                    _stage.HideTypingLayers(false);
                    ClearMouseScrubState();
                    _nextTypingBlinkAt = double.PositiveInfinity;
                    _lastForcedBlockReason = null;
                    _stage.HideTypingProps();
                    SelectTypingPersona();
                    WarmTypingClips();
                    _desk.CancelAmbientForTyping();
                    // The desk stays marked as in a sequence for the whole typing session; the
                    // Aborted case sets this back to false.
                    _desk.InSequence = true;
                    StopCursorPlay("typing");

                    var comeEpoch = _typingEpoch;
                    // While the pet is airborne, a 30 ms timer polls WaitForTypingLanding. The
                    // timer is passed in together with comeEpoch, so that method has both the
                    // timer and the session value it was started for.
                    if (_stage.InAir)
                    {
                        ProbeLog.Write($"typing: come over (in-place, wait landing) from={_stage.FootX:F0},{_stage.FootY:F0}");
                        var waitAir = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                        waitAir.Tick += (_, _) => WaitForTypingLanding(waitAir, comeEpoch);
                        waitAir.Start();
                    }
                    else
                    {
                        ProbeLog.Write($"typing: come over (in-place) from={_stage.FootX:F0},{_stage.FootY:F0} walking={_stage.IsWalking}");
                        ComeOverForTyping(comeEpoch);
                    }
                    break;
                }

                case TypingEvent.PawsOn:
                {
                    // 2.5 is the playback rate for the pawsOn segment of clip k2. The last
                    // argument to PlaySegment is true, and OnTypingPawsOn gets the epoch captured
                    // just before it.
                    const double pawsOnRate = 2.5;
                    ProbeLog.Write($"typing: pawsOn rate={pawsOnRate:0.0}");
                    _typingPawsOn = true;
                    _typingBlinking = false;
                    _typingAfterBlink = null;
                    _typingSwitchAfterPawsOn = null;
                    _stage.Face(true);
                    var onEpoch = _typingEpoch;
                    _stage.PlaySegment("k2", "pawsOn", () => OnTypingPawsOn(onEpoch), pawsOnRate, true);
                    break;
                }

                // When the active keys clip has a loop segment, single strokes are not animated.
                // The stroke is counted, a blink is scheduled only when neither paws-on nor a
                // blink is in progress, and the controller is told at once that the paw is done
                // using the current PawSeq.
                case TypingEvent.StrikeRight:
                    CountTypingPaw();
                    if (_stage.HasSegment(_activeKeysClip, "loop"))
                    {
                        if (!_typingPawsOn && !_typingBlinking)
                            ScheduleNextTypingBlink(_clock.Elapsed.TotalSeconds);
                        Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, _typing.PawSeq));
                    }
                    else
                    {
                        // Without a loop segment, the stroke plays as its own strikeRight segment
                        // of the active keys clip.
                        PlayTypingPaw(_activeKeysClip, "strikeRight");
                    }
                    break;

                case TypingEvent.StrikeLeft:
                    CountTypingPaw();
                    if (_stage.HasSegment(_activeKeysClip, "loop"))
                    {
                        if (!_typingPawsOn && !_typingBlinking)
                            ScheduleNextTypingBlink(_clock.Elapsed.TotalSeconds);
                        Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, _typing.PawSeq));
                    }
                    else
                    {
                        PlayTypingPaw(_activeKeysClip, "strikeLeft");
                    }
                    break;

                // When the mouse tap key is not active, the tap is acknowledged at once and not
                // counted. Otherwise it is counted, and it is acknowledged at once if either the
                // active mouse clip or k3 has a tapKey segment; failing both, it is drawn as a
                // left strike on the keys clip.
                case TypingEvent.TapKey:
                    if (!_typing.IsMouseTapKeyActive)
                    {
                        Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, _typing.PawSeq));
                    }
                    else
                    {
                        CountTypingPaw();
                        if (_stage.HasSegment(_activeMouseClip, "tapKey") || _stage.HasSegment("k3", "tapKey"))
                            Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, _typing.PawSeq));
                        else
                            PlayTypingPaw(_activeKeysClip, "strikeLeft");
                    }
                    break;

                // Fallback order for a press: the mouseClick segment of the active mouse clip,
                // then the one in k3, then PlayMouseFallbackOrK3.
                case TypingEvent.MousePress:
                    CountTypingPaw();
                    if (_stage.HasSegment(_activeMouseClip, "mouseClick"))
                        PlayTypingPaw(_activeMouseClip, "mouseClick");
                    else if (_stage.HasSegment("k3", "mouseClick"))
                        PlayTypingPaw("k3", "mouseClick");
                    else
                        PlayMouseFallbackOrK3("press");
                    break;

                // When a scrub segment exists, a push is acknowledged immediately and not counted.
                // Otherwise it is counted and passed to the fallback with its direction name.
                case TypingEvent.PushLeft:
                case TypingEvent.PushRight:
                    if (_stage.HasSegment(_activeMouseClip, "scrub"))
                    {
                        Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, _typing.PawSeq));
                    }
                    else
                    {
                        CountTypingPaw();
                        PlayMouseFallbackOrK3(ev == TypingEvent.PushLeft ? "pushLeft" : "pushRight");
                    }
                    break;

                // Rest applies only when no paw is busy, paws-on is not playing and no blink is
                // running. The rest pose is held unless the mode is Mouse and scrubbing is on, but
                // the blink is scheduled in both of those cases.
                case TypingEvent.PawsRest:
                    ProbeLog.Write($"typing: rest mode={_typing.Mode}");
                    if (!_typing.PawBusy && !_typingPawsOn && !_typingBlinking)
                    {
                        if (_typing.Mode != TypingMode.Mouse || !_typingScrubbing)
                            HoldTypingRest(false);
                        ScheduleNextTypingBlink(_clock.Elapsed.TotalSeconds);
                    }
                    break;

                // A mode switch that arrives during paws-on is stored instead of run. A second
                // switch in that window replaces the first, so only the last one is kept.
                case TypingEvent.ToKeys:
                case TypingEvent.ToMouse:
                    if (_typingPawsOn)
                        _typingSwitchAfterPawsOn = ev;
                    else
                        RunTypingSwitch(ev);
                    break;

                case TypingEvent.Retract:
                {
                    ProbeLog.Write($"typing: retract mode={_typing.Mode} paws={_typingPawCount}");
                    // A no-tail retract needs layered playback to be active, Keys mode, and k2's
                    // no-tail playback ready. Only in that case do the typing layers stay visible
                    // through the retract.
                    var useNoTailRetract = _typingLayeredActive &&
                                           _typing.Mode == TypingMode.Keys &&
                                           _stage.HasTypingNoTailReady("k2");
                    if (_typingLayeredActive)
                    {
                        var now = _clock.Elapsed.TotalSeconds;
                        // The layer clocks begin rejoining and a rejoin event stamped with the
                        // same time is emitted, so both share one timestamp.
                        _typingLayerClocks.BeginRejoin(now);
                        EmitTypingLayerEvents(new[] { new TypingLayerEvent("rejoin", "reason=retract", now) }, now);
                        if (!useNoTailRetract)
                        {
                            _typingLayeredActive = false;
                            _stage.HideTypingLayers(false);
                        }
                    }

                    _typingEpoch++;
                    _typingPawsOn = false;
                    _typingBlinking = false;
                    _typingOnLoopSegment = false;
                    _typingNoTailPlayback = null;
                    _typingTailFadeActive = false;
                    _typingBlinkEpoch++;
                    _typingAfterBlink = null;
                    _typingSwitchAfterPawsOn = null;
                    _nextTypingBlinkAt = double.PositiveInfinity;

                    // leaveEpoch is taken after the increment above, so the leave callback belongs
                    // to this retract. In Mouse mode the scrub returns to center before the leave
                    // clip plays; in other modes the scrub state is cleared and the leave plays at
                    // once.
                    var leaveEpoch = _typingEpoch;
                    if (_typing.Mode == TypingMode.Mouse)
                    {
                        ReturnScrubToCenterThen(() => PlayTypingLeave(leaveEpoch, useNoTailRetract));
                    }
                    else
                    {
                        ClearMouseScrubState();
                        PlayTypingLeave(leaveEpoch, useNoTailRetract);
                    }
                    break;
                }

                case TypingEvent.Aborted:
                {
                    // A null abort reason is logged as "unknown". The remaining cooldown is
                    // formatted with no decimals.
                    var reason = _typing.LastAbortReason ?? "unknown";
                    ProbeLog.Write($"typing: aborted ({reason}) paws={_typingPawCount} cooldown={_typing.CooldownRemaining(_clock.Elapsed.TotalSeconds):0}s");

                    _typingEpoch++;
                    _typingPawsOn = false;
                    _typingBlinking = false;
                    _typingOnLoopSegment = false;
                    _typingLayeredActive = false;
                    _typingNoTailPlayback = null;
                    _typingTailFadeActive = false;
                    _typingHoverWaitStartedAt = double.NaN;
                    _typingSessionStartedAt = double.NaN;
                    _stage.HideTypingLayers(false);
                    _typingBlinkEpoch++;
                    _typingAfterBlink = null;
                    _typingSwitchAfterPawsOn = null;
                    _typingLayeredActive = false;
                    _typingLayersFallbackLogged = false;
                    _typingHoverWaitStartedAt = double.NaN;
                    _typingPrevLoopPhase = TypingLoopPhase.HoverWait;
                    _typingSessionStartedAt = _clock.Elapsed.TotalSeconds;
                    _stage.HideTypingLayers(false);
                    ClearMouseScrubState();
                    // Only this abort path restores a raised typing floor and turns off the typing
                    // overlay.
                    RestoreTypingFloorIfRaised();
                    _nextTypingBlinkAt = double.PositiveInfinity;
                    _stage.HideTypingProps();
                    _stage.SetTypingOverlay(false, false);
                    _desk.InSequence = false;

                    // After a watchdog-leave abort, a pending after-leave nudge is cleared and
                    // then run, and any deferred nudge is kept. Every other reason discards both
                    // nudges.
                    if (reason == "watchdog-leave")
                    {
                        if (_nudgeAfterLeave is { } nudge)
                        {
                            _nudgeAfterLeave = null;
                            _desk.RunDeferredNudge(nudge);
                        }
                    }
                    else
                    {
                        _deferredNudge = null;
                        _nudgeAfterLeave = null;
                    }
                    break;
                }

                // The deferred nudge is cleared before it runs, so it runs at most once.
                case TypingEvent.ReminderNow:
                    if (_deferredNudge is { } deferred)
                    {
                        _deferredNudge = null;
                        _desk.RunDeferredNudge(deferred);
                    }
                    break;
            }
        }

        // Runs once after the whole list, not after each event.
        SyncTypingDriver();
    }

    /// <summary>
    /// Builds a new config on each call from the current MotionParams values. Each of the fifteen
    /// play kinds gets an entry in both the weight map and the cooldown map. The constructor
    /// arguments are positional, so their order must match WebPlayConfig's parameter order.
    /// </summary>
    private static FenvoLia.Core.Motion.WebPlayConfig CurrentWebPlayConfig()
    {
        var weights = new Dictionary<WebPlayKind, double>
        {
            [WebPlayKind.Push] = MotionParams.WebPlayWeightPush,
            [WebPlayKind.Swat] = MotionParams.WebPlayWeightSwat,
            [WebPlayKind.ImageNap] = MotionParams.WebPlayWeightImageNap,
            [WebPlayKind.Watch] = MotionParams.WebPlayWeightWatch,
            [WebPlayKind.Pounce] = MotionParams.WebPlayWeightPounce,
            [WebPlayKind.Tabs] = MotionParams.WebPlayWeightTabs,
            [WebPlayKind.GapNap] = MotionParams.WebPlayWeightGapNap,
            [WebPlayKind.Startle] = MotionParams.WebPlayWeightStartle,
            [WebPlayKind.BlankWait] = MotionParams.WebPlayWeightBlankWait,
            [WebPlayKind.InputWatch] = MotionParams.WebPlayWeightInputWatch,
            [WebPlayKind.Surf] = MotionParams.WebPlayWeightSurf,
            [WebPlayKind.CornerRub] = MotionParams.WebPlayWeightCornerRub,
            [WebPlayKind.LinkTease] = MotionParams.WebPlayWeightLinkTease,
            [WebPlayKind.ScrollTrack] = MotionParams.WebPlayWeightScrollTrack,
            [WebPlayKind.ImageSniff] = MotionParams.WebPlayWeightImageSniff,
        };
        var cooldowns = new Dictionary<WebPlayKind, double>
        {
            [WebPlayKind.Push] = MotionParams.WebPlayCooldownPush,
            [WebPlayKind.Swat] = MotionParams.WebPlayCooldownSwat,
            [WebPlayKind.ImageNap] = MotionParams.WebPlayCooldownImageNap,
            [WebPlayKind.Watch] = MotionParams.WebPlayCooldownWatch,
            [WebPlayKind.Pounce] = MotionParams.WebPlayCooldownPounce,
            [WebPlayKind.Tabs] = MotionParams.WebPlayCooldownTabs,
            [WebPlayKind.GapNap] = MotionParams.WebPlayCooldownGapNap,
            [WebPlayKind.Startle] = MotionParams.WebPlayCooldownStartle,
            [WebPlayKind.BlankWait] = MotionParams.WebPlayCooldownBlankWait,
            [WebPlayKind.InputWatch] = MotionParams.WebPlayCooldownInputWatch,
            [WebPlayKind.Surf] = MotionParams.WebPlayCooldownSurf,
            [WebPlayKind.CornerRub] = MotionParams.WebPlayCooldownCornerRub,
            [WebPlayKind.LinkTease] = MotionParams.WebPlayCooldownLinkTease,
            [WebPlayKind.ScrollTrack] = MotionParams.WebPlayCooldownScrollTrack,
            [WebPlayKind.ImageSniff] = MotionParams.WebPlayCooldownImageSniff,
        };

        return new FenvoLia.Core.Motion.WebPlayConfig(
            MotionParams.WebPlayStareMinSeconds,
            MotionParams.WebPlayStareMaxSeconds,
            MotionParams.WebPlayGlobalCooldownSeconds,
            MotionParams.WebPlayRepeatCooldownSeconds,
            MotionParams.WebPlayAutonomousWeight,
            MotionParams.WebPlayDevWeightBoost,
            MotionParams.WebPlayWordRestoreMinSeconds,
            MotionParams.WebPlayWordRestoreMaxSeconds,
            MotionParams.WebPlayImageNapMinSeconds,
            MotionParams.WebPlayImageNapMaxSeconds,
            MotionParams.WebPlayPounceHoldSeconds,
            MotionParams.WebPlayGapNapReadSeconds,
            MotionParams.WebPlayStartleRadiusBodies,
            weights,
            cooldowns);
    }

    /// <summary>
    /// Returns true as soon as any check blocks: the stage is hidden, the desk is locked, a
    /// fullscreen or presenting app is up, the secure desktop is active, or the notification state
    /// is not 5.
    /// </summary>
    private bool IsWebPlayBlockedByFocusOrFullscreen()
    {
        if (_stage.HiddenByAny || _desk.IsLocked || Win32Signals.IsFullscreenOrPresenting()) return true;

        // Secure desktop (UAC / lock screen), or the shell reports any state other
        // than accepting notifications (5): stay out of the way.
        if (WebElementScanner.IsSecureDesktopActive()) return true;
        // If the shell query throws, or returns a nonzero result, this check does not block play.
        try
        {
            if (SHQueryUserNotificationState(out var presenting) == 0 && presenting != 5)
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Cancels any running web play: invalidates the session, clears the overlay and,
    /// depending on the cancel plan, sends the pet home or interrupts the current clip.
    /// </summary>
    private void CancelWebPlay(WebPlayInterruptReason reason = WebPlayInterruptReason.UserInteraction)
    {
        // The active plan and the cancel plan are read from the state before the cancel, because
        // the fields are cleared just below.
        var wasActive = _webPlayActive;
        var plan = _webActivePlan;
        var cancelPlan = WebPlayLifecyclePolicy.PlanCancel(wasActive, reason, _stage.Busy);

        // Raising the generation makes in-flight probe and scan continuations that compare it see
        // a mismatch and stop.
        _webPlayGen++;
        _webPlayActive = false;
        _webPlayInWaitingOrHolding = false;
        _webActivePlan = null;
        _webActiveScan = null;
        _webActiveTargetElement = null;
        _webSessionProbeInFlight = false;
        _webPlayTimer?.Stop();
        _webPlayTimer = null;
        _webPerchedLine = null;

        if (cancelPlan.ShouldClearOverlay)
            _webOverlay.Cancel();
        if (cancelPlan.ShouldResetInSequence)
            _desk.InSequence = false;

        if (cancelPlan.ShouldJumpAway)
        {
            // Play ended in a loaf: get up through loaftosit before climbing home.
            if (plan is not null &&
                WebPlayVariantMeta.EndPosture(plan.Variant) == PetBasePosture.Loaf &&
                _stage.HasClip("loaftosit"))
            {
                // The loaftosit clip plays at rate 1.85 with facing set to the opposite of
                // plan.FacingLeft, then the pet climbs home. The return skips the busy-interrupt
                // path below.
                PlayClipOrFallback("loaftosit", "slowblink", !plan.FacingLeft, 1.85, () => _desk.ClimbHome());
                return;
            }
            // A busy stage is interrupted at the cancel plan's level, with the climb home as the
            // continuation; an idle stage climbs home directly.
            if (_stage.Busy)
                _stage.InterruptToExit(cancelPlan.InterruptLevel, () => _desk.ClimbHome());
            else
                _desk.ClimbHome();
            return;
        }

        // When the pet does not leave, the clip may still be interrupted to its exit, with a
        // continuation that does nothing.
        if (cancelPlan.ShouldInterruptClipToExit)
            _stage.InterruptToExit(cancelPlan.InterruptLevel, () => { });
    }

    /// <summary>App shutdown: clear web play timer, session state, and overlay.</summary>
    private void DisposeWebPlay()
    {
        // Shutdown cancels with the FullscreenOrMeeting reason, and the overlay is disposed after
        // the cancel has run.
        CancelWebPlay(WebPlayInterruptReason.FullscreenOrMeeting);
        _webOverlay.Dispose();
    }

    /// <summary>
    /// Tracks left-click presses, and aborts an active web play when its target
    /// disappears or moves, the foreground is blocked or fullscreen, or a secure
    /// field appears.
    /// </summary>
    private void TickWebPlaySession()
    {
        // A click is recorded only on the change from up to down, so holding the button does not
        // keep moving its time. This runs even when no play is active, so the next scan has a
        // recent click.
        var now = _clock.Elapsed.TotalSeconds;
        var mouseDown = Win32Signals.IsDown(Win32Signals.VK_LBUTTON);
        if (mouseDown && !_webLastMouseLeftDown)
        {
            _webLastClickDip = new FenvoLia.Core.Motion.WebGeoPoint(_cursor.X, _cursor.Y);
            _webLastClickAt = now;
        }
        _webLastMouseLeftDown = mouseDown;

        if (!_webPlayActive) return;

        if (IsWebPlayBlockedByFocusOrFullscreen())
        {
            CancelWebPlay(WebPlayInterruptReason.FullscreenOrMeeting);
            return;
        }

        // Only one probe runs at a time, and probes are spaced at least 0.65 s apart. For example,
        // after a probe at 10.0 a tick at 10.5 returns here, and a tick at 10.7 starts the next
        // probe.
        if (_webSessionProbeInFlight || now - _webLastSessionProbeAt < 0.65) return;
        var plan = _webActivePlan;
        var scan = _webActiveScan;
        if (plan is null || scan is null) return;

        _webLastSessionProbeAt = now;
        _webSessionProbeInFlight = true;
        // The generation, window handle and target are captured on the UI thread for the
        // background probe and for the stale check in its continuation.
        var gen = _webPlayGen;
        var hwnd = scan.WindowHandle;
        var targetEl = _webActiveTargetElement;
        // The element's own box at scan time: a text fragment is filed under its own box before
        // its merged line's.
        var scanBox = scan.ElementsByRect.FirstOrDefault(kv => ReferenceEquals(kv.Value, targetEl)).Key;
        // The live selection is queried only for Pounce.
        var checkSelection = plan.Kind == WebPlayKind.Pounce;
        var scale = scan.Scale;
        // The window bounds at scan time become a Window-kind rect. IsTargetStillValid later
        // compares it with the live window bounds.
        var initialWin = new FenvoLia.Core.Motion.WebElementRect(
            scan.WindowBoundsDip.Left,
            scan.WindowBoundsDip.Top,
            scan.WindowBoundsDip.Right,
            scan.WindowBoundsDip.Bottom,
            FenvoLia.Core.Motion.WebElementKind.Window,
            null,
            false);
        var petSz = MainWindow.PetSizeDip;
        // The probe runs on the thread pool. Its continuation goes back through the stage
        // dispatcher, so every field below is read and written on the UI thread.
        System.Threading.Tasks.Task.Run(
                () => _webScanner.ProbeActiveSession(hwnd, targetEl, checkSelection, scale, scanBox, plan.TargetRect))
            .ContinueWith(t => _stage.Dispatcher.BeginInvoke(() =>
            {
                // The in-flight flag is cleared before the stale check, so a later tick can probe
                // again even when this result is thrown away.
                _webSessionProbeInFlight = false;
                if (_webPlayGen != gen || !_webPlayActive) return;
                // A faulted or canceled probe is ignored here, and the next throttled tick tries
                // again.
                if (!t.IsCompletedSuccessfully) return;
                var probe = t.Result;
                // Secure input or a newly blocked foreground ends the play with the same reason
                // used for fullscreen.
                if (probe.IsSecureInput || IsWebPlayBlockedByFocusOrFullscreen())
                {
                    CancelWebPlay(WebPlayInterruptReason.FullscreenOrMeeting);
                    return;
                }
                if (WebPlaySessionGuard.ShouldJumpAwayOnSelectionCleared(
                        plan.Kind,
                        plan.Variant,
                        _webPlayInWaitingOrHolding,
                        probe.SelectionBoundsDip))
                {
                    CancelWebPlay(WebPlayInterruptReason.SelectionCleared);
                    return;
                }
                // Pounce is judged by the live selection bounds; kinds with a tracked element use
                // the planned rect moved as far as that element moved; kinds with no element keep
                // the planned rect, so only window movement can invalidate them.
                var targetOk = plan.Kind == WebPlayKind.Pounce
                    ? probe.SelectionBoundsDip
                    : (targetEl is not null
                        ? probe.TargetBoundsDip
                        : (WebElementRect?)plan.TargetRect);
                // A target that fails the check cancels the play as gone or scrolled.
                if (!WebPlaySessionGuard.IsTargetStillValid(plan.Kind, plan.TargetRect, targetOk, initialWin, probe.WindowBoundsDip, petSz))
                    CancelWebPlay(WebPlayInterruptReason.TargetGoneOrScrolled);
            }));
    }

    /// <summary>
    /// Dev command: parses a web-play kind, cancels any running play and scans the
    /// foreground window for a target to start it on.
    /// </summary>
    private bool TryRunWebPlayCommand(string cmd)
    {
        // Returns false for text that is not a web-play command.
        if (!WebPlayKindExtensions.TryParseCommand(cmd, out var kind))
            return false;

        PrepareManualDesktopPlay(cmd);
        // Any earlier play is cancelled before the block check, so a blocked request still stops
        // the current play.
        CancelWebPlay(WebPlayInterruptReason.UserInteraction);
        if (IsWebPlayBlockedByFocusOrFullscreen())
        {
            ShowWebPlayBlockedHint();
            return false;
        }

        // The new generation is passed to the scan request, so its result can be told apart once a
        // later cancel or command raises the counter.
        var gen = ++_webPlayGen;
        _webPlayActive = true;
        var scale = Scale;
        var ownHwnd = new WindowInteropHelper(_stage).Handle;
        var petFoot = new FenvoLia.Core.Motion.WebGeoPoint(_stage.FootX, _stage.FootY);
        var petSize = MainWindow.PetSizeDip;
        var now = _clock.Elapsed.TotalSeconds;
        var cursorDip = new WebGeoPoint(_cursor.X, _cursor.Y);
        var lastClick = _webLastClickDip;
        var sinceClick = Math.Max(0, now - _webLastClickAt);
        // System idle time is used when the Win32 query returns a value; otherwise the cursor's
        // calm time is used, clamped to zero.
        var sinceInput = Win32Signals.IdleSeconds() ?? Math.Max(0, _cursor.CalmFor(now));
        var sinceTyping = EstimateSecondsSinceTyping(now);
        var scrollRead = EstimateScrollOnlyReadingSeconds(now);
        var scrollDelta = CurrentRecentScrollDeltaY(now);
        // Selection stability is zero when no selection is known, and otherwise the time since the
        // selection last changed.
        var selStable = _webLastSelection is not null
            ? Math.Max(0, now - _webSelectionStableSince)
            : 0.0;

        var request = new RequestedPlayScan
        {
            owner = this, ownHwnd = ownHwnd, scale = scale, petFoot = petFoot, petSize = petSize, cursorDip = cursorDip,
            lastClick = lastClick, sinceClick = sinceClick, sinceInput = sinceInput, sinceTyping = sinceTyping,
            scrollRead = scrollRead, scrollDelta = scrollDelta, selStable = selStable, kind = kind, gen = gen,
        };
        // The scan runs on the thread pool and its result goes to ApplyRequestedScan. This method
        // returns true before the scan finishes.
        System.Threading.Tasks.Task.Run(request.ScanForRequestedPlayAsync).ContinueWith(request.ApplyRequestedScan);
        return true;
    }
}
