/*
 * Runs the pet's typing-companion behaviour from a single poll. PollTyping is the entry point,
 * called either by the _typingPoll timer or with a render delta. It reads cursor, button,
 * raw-mouse and keyboard state and decides whether the pet may come over, cancelling autonomous
 * activity first if needed. It then advances, in order, any pending transition, the tail fade, the
 * keys loop with its optional tail and head layers, the mouse tap-key or scrub, and the sleep-wake
 * roll. SelectTypingPersona fixes the keys and mouse clip pair that every later step reads.
 * Deferred callbacks are invalidated by bumping _typingEpoch or _typingPreemptEpoch, and
 * SyncTypingDriver retunes the timer at the start and end of each poll.
 */
using FenvoLia.App.Platform;
using FenvoLia.Core.Clips;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Motion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground {

    /// <summary>
    /// Picks one typing persona per sit-down.
    /// </summary>
    private void SelectTypingPersona() {
        // Upgrade unlock takes _devCommands into account, but the per-persona check below is
        // passed devCommands false. A persona is eligible only when the policy allows it and both
        // its keys clip and its mouse clip are loaded on the stage.
        bool upgradeUnlocked = ActionUpgradePolicy.IsUpgradeUnlocked(
            _isPro(), _devCommands, _ownedItems());
        var eligible = TypingPersonas
            .Where(p => ActionUpgradePolicy.IsTypingPersonaAllowed(
                    p.Key, upgradeUnlocked, devCommands: false))
            .Where(p => _stage.HasClip(p.KeysClip) && _stage.HasClip(p.MouseClip))
            .ToList();
        // The fallback keeps the list non-empty, so the random index below always has a positive
        // bound.
        if (eligible.Count == 0) {
            eligible.Add(("o", "k1", "k5"));
        }

        // A forced persona is used only if it is eligible. The force is cleared in both branches,
        // so an ineligible forced key is dropped rather than kept for a later sit-down.
        string? forced = _forcedPersonaKey;
        (string Key, string KeysClip, string MouseClip) picked;
        if (forced != null && eligible.Any(p => p.Key == forced)) {
            picked = eligible.First(p => p.Key == forced);
            _forcedPersonaKey = null;
        } else {
            _forcedPersonaKey = null;
            IEnumerable<(string Key, string KeysClip, string MouseClip)> pool = eligible;
            // Excluding the previous persona avoids immediate repeats. For example, eligible {a,
            // b, c} with last b leaves a pool of {a, c}. With a single eligible persona it may
            // repeat.
            if (eligible.Count > 1 && _lastPersonaKey != null) {
                pool = eligible.Where(p => p.Key != _lastPersonaKey);
            }
            var list = pool.ToList();
            picked = list[_rng.Next(list.Count)];
        }

        // Every later step reads these three fields, so they must be set before any scrub, loop or
        // warm call.
        _activePersonaKey = picked.Key;
        _activeKeysClip = picked.KeysClip;
        _activeMouseClip = picked.MouseClip;
        _lastPersonaKey = picked.Key;
        // Dropping the tracker makes EnsureMouseScrubTracker rebuild it from the new mouse clip's
        // scrub segment.
        _mouseScrub = null;
        _typingOnLoopSegment = false;
        // The loop cursor starts at the keys clip's loop segment start, or at frame 0 when that
        // clip has no loop segment.
        _typingLoopCursorFrame = _stage.GetSegment(_activeKeysClip, "loop")?.From ?? 0;
        _stage.ResetTypingLoopCursor();
        ProbeLog.Write(
            $"typing: persona={_activePersonaKey} keys={_activeKeysClip} mouse={_activeMouseClip}");
    }

    /// <summary>
    /// Logs only when _typing reports a pending elapsed time for the given time. nowOverride lets a
    /// caller log against a timestamp it already holds.
    /// </summary>
    private void LogTypingNextActionIfNeeded(string actionName, double? nowOverride = null) {
        double now = nowOverride ?? _clock.Elapsed.TotalSeconds;
        if (_typing.ConsumePendingNextActionElapsed(now) is { } elapsed) {
            ProbeLog.Write(
                $"typing: next-action {actionName} after {elapsed:F1}s");
        }
    }


    /// <summary>
    /// Eviction keeps the active keys and mouse clips plus k4 and k3. The clips are then
    /// pre-warmed, including the typing layers of the keys clip.
    /// </summary>
    private void WarmTypingClips() {
        // While perched, the "wh" clip is kept cached as well.
        if (_perch is not null) {
            _stage.EvictOtherSegments(_activeKeysClip, _activeMouseClip, "k4", "k3", "wh");
        } else {
            _stage.EvictOtherSegments(_activeKeysClip, _activeMouseClip, "k4", "k3");
        }
        _stage.WarmSegments(_activeKeysClip);
        _stage.WarmTypingLayers(_activeKeysClip);
        _stage.WarmSegments("k2");
        _stage.WarmSegments("k4");
        if (_stage.HasClip(_activeMouseClip)) {
            _stage.WarmSegments(_activeMouseClip);
        }
        // k3 is warmed only for the k5 mouse clip when k5 has no mouseClick segment of its own and
        // k3 is loaded.
        if (_activeMouseClip == "k5" && _stage.HasClip("k3") && !_stage.HasSegment("k5", "mouseClick")) {
            _stage.WarmSegments("k3");
        }
    }

    /// <summary>
    /// Builds the tracker lazily from the active mouse clip's scrub segment and caches it until
    /// SelectTypingPersona clears it. Returns null when the clip has no scrub segment, and callers
    /// treat that as "cannot scrub".
    /// </summary>
    private MouseScrubTracker? EnsureMouseScrubTracker() {
        if (_mouseScrub != null) {
            return _mouseScrub;
        }
        ClipSegment? range = _stage.GetSegment(_activeMouseClip, "scrub");
        if (range == null) {
            return null;
        }
        _mouseScrub = new MouseScrubTracker(
            range.From,
            range.To,
            _stage.ScrubCenterOf(_activeMouseClip),
            0.02,
            480);
        return _mouseScrub;
    }

    /// <summary>
    /// NaN marks "no previous step or cursor". StepMouseScrub then uses a nominal delta and skips
    /// deadzone comparisons.
    /// </summary>
    private void ClearMouseScrubState() {
        _typingScrubbing = false;
        _typingScrubReturning = false;
        _typingScrubReturnDone = null;
        _lastScrubStepAt = double.NaN;
        _lastScrubCursorX = double.NaN;
    }

    /// <summary>
    /// Returns false and leaves the scrub flags untouched when there is no tracker or the stage
    /// refuses the segment. Flags and timestamps are set only on success.
    /// </summary>
    private bool EnterMouseScrub(bool startAtCenter) {
        MouseScrubTracker? scrub = EnsureMouseScrubTracker();
        if (scrub == null) {
            return false;
        }
        // Cursor positions from Win32Signals are in pixels and are divided by Scale to get DIPs
        // for screen lookup and the tracker.
        _stage.Face(right: true);
        (int X, int Y)? cursorBeforeScrub = Win32Signals.CursorPosPx();
        // With startAtCenter the tracker resets to its centre frame. Otherwise it is snapped from
        // the cursor's x within the current screen's bounds. If the cursor cannot be read, the
        // tracker keeps its current frame.
        if (startAtCenter) {
            scrub.Reset(scrub.CenterFrame);
        } else if (cursorBeforeScrub is { } entryCursor) {
            double entryDip = entryCursor.X / Scale;
            Rect entryScreen = Screens.At(entryDip, Scale);
            scrub.SnapToBounds(entryDip, entryScreen.Left, entryScreen.Right, 0.24);
        }
        if (!_stage.EnterScrubSegment(_activeMouseClip, "scrub", scrub.CurrentFrame)) {
            return false;
        }
        _typingScrubbing = true;
        _typingScrubReturning = false;
        _lastScrubStepAt = _clock.Elapsed.TotalSeconds;
        if (cursorBeforeScrub is { } entry) {
            _lastScrubCursorX = entry.X / Scale;
        }
        return true;
    }

    /// <summary>
    /// When a scrub is active and the tracker starts a return, next is deferred until
    /// StepMouseScrub finishes the return. The epoch is stored so next is skipped if _typingEpoch
    /// moves on meanwhile. In every other case, the flags are cleared and next runs at once.
    /// </summary>
    private void ReturnScrubToCenterThen(Action next) {
        if (_typingScrubbing && _mouseScrub != null && _mouseScrub.BeginReturnToCenter(MouseScrubTracker.MaxReturnSeconds)) {
            _typingScrubReturning = true;
            _typingScrubReturnDone = next;
            _typingScrubReturnEpoch = _typingEpoch;
            _lastScrubStepAt = _clock.Elapsed.TotalSeconds;
            return;
        }
        _typingScrubbing = false;
        _typingScrubReturning = false;
        _typingScrubReturnDone = null;
        next();
    }

    /// <summary>
    /// The time step is clamped to 0–0.1 s so a stalled poll cannot jump the scrub. For example, a
    /// 0.5 s gap steps 0.1 s. The first step after a reset uses 1/TypingActiveHz.
    /// </summary>
    private void StepMouseScrub(double now, double? cursorX) {
        double delta = double.IsNaN(_lastScrubStepAt)
            ? 1.0 / MotionParams.TypingActiveHz
            : Math.Clamp(now - _lastScrubStepAt, 0, 0.1);
        _lastScrubStepAt = now;

        // The return animation takes priority over cursor following. A missing tracker ends the
        // return immediately but still runs the continuation if the epoch matches.
        if (_typingScrubReturning) {
            if (_mouseScrub == null) {
                _typingScrubReturning = false;
                _typingScrubbing = false;
                Action? queuedReturn = _typingScrubReturnDone;
                _typingScrubReturnDone = null;
                if (_typingScrubReturnEpoch == _typingEpoch && queuedReturn != null) {
                    queuedReturn();
                }
                return;
            }
            (int returnFrame, bool changed, bool done) = _mouseScrub.StepReturn(delta);
            if (changed) {
                _stage.ScrubToFrame(returnFrame);
            }
            // Flags are cleared before the continuation runs, so the continuation sees a finished
            // scrub and may start a new one.
            if (done) {
                _typingScrubReturning = false;
                _typingScrubbing = false;
                Action? queuedReturn = _typingScrubReturnDone;
                _typingScrubReturnDone = null;
                if (_typingScrubReturnEpoch == _typingEpoch && queuedReturn != null) {
                    queuedReturn();
                }
            }
            return;
        }

        // A null cursorX comes from the wrapping path in PollTyping, which only wants the return
        // animation stepped.
        if (_typingWrapping || cursorX is not { } dip) {
            return;
        }
        // Cursor following happens only while the pet sits idle in mouse mode with its paws off
        // and no paw action running.
        bool pausedSitIdle = _typing.Mode == TypingMode.Mouse &&
                             _typing.Phase is TypingPhase.Mouse or TypingPhase.Rest &&
                             !_typingPawsOn && !_typing.PawBusy;
        if (!pausedSitIdle) {
            return;
        }
        // During a blink, the last cursor x is not updated. Movement beyond the deadzone from the
        // x recorded before the blink cancels it: the blink epoch bump invalidates pending blink
        // work, the dropped paw is flushed, and scrubbing starts from the cursor.
        if (_typingBlinking) {
            if (!double.IsNaN(_lastScrubCursorX) &&
                Math.Abs(dip - _lastScrubCursorX) > MotionParams.TypingMoveDeadzoneDip) {
                _typingBlinking = false;
                _typingBlinkEpoch++;
                FlushDroppedBlinkPaw(now);
                EnterMouseScrub(startAtCenter: false);
            }
            return;
        }
        // The scrub is entered lazily on the first idle poll that has a scrub segment. If entry
        // fails, this poll does nothing more.
        _lastScrubCursorX = dip;
        if (!_typingScrubbing) {
            if (!_stage.HasSegment(_activeMouseClip, "scrub") || !EnterMouseScrub(startAtCenter: false)) {
                return;
            }
        }
        if (_mouseScrub == null) {
            return;
        }
        Rect screen = Screens.At(dip, Scale);
        (int frame, bool frameChanged) = _mouseScrub.StepInBounds(dip, screen.Left, screen.Right, delta, 0.24);
        // If the stage cannot move to the frame within the current segment, the scrub segment is
        // re-entered at that frame.
        if (frameChanged && !_stage.ScrubToFrame(frame)) {
            _stage.EnterScrubSegment(_activeMouseClip, "scrub", frame);
        }
        // One-shot dev diagnostic measuring the time from _diagModeEnteredAt to the first scrub
        // frame, reported as 0 when that start is unset.
        if (_devCommands && _diagWaitFirstScrub) {
            _diagWaitFirstScrub = false;
            double lagMs = double.IsNaN(_diagModeEnteredAt) ? 0 : (now - _diagModeEnteredAt) * 1000.0;
            ProbeLog.Write($"typing-diag: first-scrub lag={lagMs:F0}ms frame={frame} pawBusy={_typing.PawBusy}");
        }
    }

    /// <summary>
    /// Collects frame durations in ms into a fixed buffer and ignores samples once it is full. When
    /// the window reaches 5 s and at least 10 samples, it sorts them, logs p95, max, the count
    /// above 25 ms and samples per second, then restarts the window.
    /// </summary>
    private void RecordTypingDiagFrame(double dt) {
        double now = _clock.Elapsed.TotalSeconds;
        if (double.IsNaN(_diagWindowStart)) {
            _diagWindowStart = now;
        }
        if (_diagFrameCount < _diagFrameMs.Length) {
            _diagFrameMs[_diagFrameCount++] = dt * 1000.0;
        }
        double windowDur = now - _diagWindowStart;
        if (windowDur < 5 || _diagFrameCount < 10) {
            return;
        }
        Array.Sort(_diagFrameMs, 0, _diagFrameCount);
        // p95 index example: 300 samples gives (299 × 0.95) truncated to 284.
        double p95 = _diagFrameMs[(int)((_diagFrameCount - 1) * 0.95)];
        double max = _diagFrameMs[_diagFrameCount - 1];
        int spikes = 0;
        for (int i = 0; i < _diagFrameCount; i++) {
            if (_diagFrameMs[i] > 25) {
                spikes++;
            }
        }
        double vsyncHz = _diagFrameCount / Math.Max(0.01, windowDur);
        ProbeLog.Write(
            $"typing-diag: vsync hz={vsyncHz:F1} p95={p95:F1}ms max={max:F1}ms spikes25={spikes} " +
            $"mode={_typing.Mode} pawBusy={_typing.PawBusy} scrub={_typingScrubbing}");
        _diagFrameCount = 0;
        _diagWindowStart = now;
    }

    /// <summary>
    /// While typing holds the stage or a wake is in progress, the timer is stopped. Otherwise it
    /// polls at TypingWatchHz, or at 20 Hz (50 ms) during a warming streak. Max(1, …) prevents a
    /// zero or negative rate. When typing is off, the timer is left as it is.
    /// </summary>
    private void SyncTypingDriver() {
        if (_typingOn &&
            (_typing.HoldsStage || _typingWaking)) {
            if (_typingPoll.IsEnabled) {
                _typingPoll.Stop();
            }
        } else if (_typingOn) {
            double watcherHz = _typing.IsWarmingStreak(_clock.Elapsed.TotalSeconds)
                ? 20
                : MotionParams.TypingWatchHz;
            _typingPoll.Interval = TimeSpan.FromMilliseconds(
                1000 / Math.Max(1, watcherHz));
            if (!_typingPoll.IsEnabled) {
                _typingPoll.Start();
            }
        }
    }

    /// <summary>
    /// renderDt is greater than 0 when called with a render frame delta. At 0, the tail steps below
    /// use the nominal 1/TypingActiveHz.
    /// </summary>
    private void PollTyping(double renderDt = 0) {
        SyncTypingDriver();
        // Raw mouse input is wanted only while typing is on and the pet is shown. The count is
        // taken before the early return below.
        RawMouse.SetWanted(_typingOn && _stage.PetShown);
        int rawMouseCount = RawMouse.Take();
        if (!_typingOn || !_stage.PetShown) {
            if (_typing.ForcedPending) {
                LogForcedBlocked("not-shown");
            }
            return;
        }

        double now = _clock.Elapsed.TotalSeconds;
        // The wake flag lifts only after both the desk sequence and the stage have finished.
        if (_typingWaking && !_desk.InSequence && !_stage.Busy) {
            _typingWaking = false;
        }
        // Clear a stale preempt flag once the stage has settled.
        if (_typingPreempting && !_stage.InAir && !_stage.IsInterrupting) {
            _typingPreempting = false;
            _typingPreemptEpoch++;
        }
        // Once typing holds the stage, the forced request is considered satisfied. Hiding or
        // dodging then interrupts the session.
        if (_typing.HoldsStage) {
            _typingForced = false;
            _lastForcedBlockReason = null;
            if (_stage.HiddenByAny) {
                InterruptTyping(_stage.Dodging ? "dodging" : "user-hide");
            }
        }
        // While wrapping up, nothing else is stepped except a pending scrub return.
        if (_typingWrapping) {
            if (_stage.HiddenByAny) {
                InterruptTyping(_stage.Dodging ? "dodging" : "user-hide");
                return;
            }
            if (_typingScrubReturning) {
                StepMouseScrub(now, null);
            }
            return;
        }
        // During approach or settle, _typing is refreshed with the current time while the pet is
        // still walking or busy.
        if (_typing.Phase is TypingPhase.Approach or TypingPhase.Settle &&
            (_stage.IsWalking || _stage.Busy)) {
            _typing.KeepAlive(now);
        }

        (int X, int Y)? pos = Win32Signals.CursorPosPx();
        if (pos == null) {
            return;
        }

        double cx = pos.Value.X / Scale;
        double cy = pos.Value.Y / Scale;

        // 0x01 and 0x02 are the Windows virtual-key codes for the left and right mouse buttons.
        bool leftDown = Win32Signals.IsDown(0x01);
        bool rightDown = Win32Signals.IsDown(0x02);
        bool mouseDown = leftDown || rightDown;
        // Movement is the Euclidean distance against the deadzone, so a move of (3, 4) DIP counts
        // as 5. On the first poll the stored position is NaN, so it counts as no movement.
        bool cursorMoved = !double.IsNaN(_lastTypingCursorX) &&
            Math.Sqrt((cx - _lastTypingCursorX) * (cx - _lastTypingCursorX) +
                      (cy - _lastTypingCursorY) * (cy - _lastTypingCursorY)) >
            MotionParams.TypingMoveDeadzoneDip;
        // Including the previous button state makes the poll on which a button is released still
        // count as a nudge.
        bool mouseNudged = rawMouseCount > 0 || cursorMoved ||
                          mouseDown || _lastTypingMouseDown;

        _lastTypingCursorX = cx;
        _lastTypingCursorY = cy;
        _lastTypingMouseDown = mouseDown;

        uint kbTick = Win32Signals.PollKeyboardTick(now, mouseNudged, RawMouse.IsRegistered);
        // A key press is a change in the keyboard tick. A stored tick of 0 (first poll) never
        // counts as a press.
        bool keyPressed = kbTick != _typingPrevLayerKeyTick && _typingPrevLayerKeyTick != 0;
        _typingPrevLayerKeyTick = kbTick;

        // Layer clocks are fed only while layered keys typing is shown with paws off. A key press
        // takes precedence over a mouse nudge in the same poll, and the hover-wait flag comes from
        // the previous loop step.
        if (_typingLayeredActive && _typing.Mode == TypingMode.Keys &&
            _typing.Phase is TypingPhase.Keys or TypingPhase.Rest) {
            // Key presses and mouse nudges feed the layer clocks.
            if (!_typingPawsOn) {
                if (keyPressed) {
                    IReadOnlyList<TypingLayerEvent> events =
                        _typingLayerClocks.RecordKeyPress(now,
                            _typingPrevLoopPhase == TypingLoopPhase.HoverWait);
                    EmitTypingLayerEvents(events, now);
                } else if (mouseNudged) {
                    _typingLayerClocks.RecordMouseNudge(now);
                }
            }
        }

        bool quiet = Win32Signals.IsQuietTime();
        // Quiet time suppresses coming over unless the request was forced, dev commands are on, or
        // a dev scene is active.
        bool suppressForQuietTime = !_typingForced && !_devCommands && !_desk.IsDevSceneActive && quiet;
        bool interruptBlocked = !_stage.PetShown ||
                                _stage.Dragging ||
                                _wandOn ||
                                _stage.HiddenByAny ||
                                _desk.Sleeping ||
                                _typingWrapping ||
                                _desk.InTransition ||
                                _typingWaking;
        // animBusy means something autonomous, such as cursor play, holds the pet. Unlike
        // interruptBlocked, that can be cancelled by the preempt below.
        bool animBusy = !FreeForCompanion || _cp != CursorPhase.Off;
        bool footOk = true;
        // Foot support is checked only when there is demand that could otherwise proceed. The
        // "airborne" log is written once until support returns.
        if ((_typing.WantsCompany(now) || _typing.ForcedPending) &&
            !_typing.HoldsStage && !interruptBlocked && !suppressForQuietTime) {
            footOk = HasTypingFootSupport(verifyLiveWindow: true);
            if (!footOk) {
                if (!_typingGatedAirborneLogged) {
                    _typingGatedAirborneLogged = true;
                    ProbeLog.Write("typing: gated (airborne)");
                }
            } else {
                _typingGatedAirborneLogged = false;
            }
        }
        bool canCome = !interruptBlocked && !animBusy && !suppressForQuietTime &&
                       !_typingPreempting && footOk;
        if (_typing.ForcedPending && (interruptBlocked || suppressForQuietTime)) {
            LogForcedBlocked(ForcedBlockReason(suppressForQuietTime));
        }
        // The phase is captured before Tick so the transition logs at the end of the poll can
        // compare before and after.
        TypingPhase phaseCfg = _typing.Phase;
        Handle(_typing.Tick(now, kbTick, cx, cy, leftDown, rightDown, rawMouseCount, canCome, true));
        if (quiet && !_typing.HoldsStage) {
            // Reads as WantsCompany OR (forced pending AND not yet forced). The dev log is
            // throttled to once every 2 s.
            if (_typing.WantsCompany(now) || _typing.ForcedPending && !_typingForced) {
                _quietTimeBlockedCount++;
                if (_devCommands && now - _lastQuietBlockedLogAt >= 2) {
                    _lastQuietBlockedLogAt = now;
                    ProbeLog.Write(
                        $"typing-diag: IsQuietTime blockedCount={_quietTimeBlockedCount} (devCommandsIgnored={_devCommands} phase={_typing.Phase})");
                }
            }
        }
        // When the pet is wanted but something autonomous holds it,
        // cancel that first so the pet can come over.
        if (animBusy && !interruptBlocked && !_typing.HoldsStage &&
            !_typingPreempting && !suppressForQuietTime &&
            (_typing.WantsCompany(now) || _typing.ForcedPending)) {
            bool inAir = _stage.InAir;
            PerchHangState hangState = _perchHang;
            ProbeLog.Write(
                $"typing: preempt autonomous (inAir={inAir} clip={_stage.ClipId} cp={_cp} seq={_desk.InSequence} perchHang={hangState})");
            _desk.CancelAutonomous();
            StopCursorPlay("typing");
            if (inAir) {
                // Wait for the landing before forcing the pet over.
                _typingPreempting = true;
                // Bumping _typingEpoch also invalidates other epoch-guarded continuations, such as
                // a pending scrub return or transition playback.
                int preemptEpoch = ++_typingPreemptEpoch;
                int waitEpoch = ++_typingEpoch;
                DispatcherTimer waitAir = new() { Interval = TimeSpan.FromMilliseconds(30) };
                waitAir.Tick += (_, _) => {
                    // A superseded wait stops itself, and it clears the preempt flag only if no
                    // newer preempt has started.
                    if (waitEpoch != _typingEpoch) {
                        waitAir.Stop();
                        if (preemptEpoch == _typingPreemptEpoch) {
                            _typingPreempting = false;
                        }
                        return;
                    }
                    bool residualDone = !_stage.InAir && !_stage.IsInterrupting;
                    bool eventSafe = residualDone && preemptEpoch == _typingPreemptEpoch;
                    // The timer keeps ticking every 30 ms until the pet has landed and no
                    // interrupt is running.
                    if (!eventSafe) return;
                    waitAir.Stop();
                    _typingPreempting = false;
                    if (!_stage.PetShown || _stage.Dragging || _wandOn ||
                        _stage.HiddenByAny || _desk.Sleeping || _desk.InTransition) {
                        return;
                    }
                    _typingForced = true;
                    _lastForcedBlockReason = null;
                    _typing.ForceCome();
                    _stage.EnsureRendering();
                    _typingPoll.Interval = TimeSpan.FromMilliseconds(1000 / MotionParams.TypingActiveHz);
                };
                waitAir.Start();
            }
            else if (_perchHang is not PerchHangState.Perched) {
                _typingPreempting = true;
                int preemptEpoch = ++_typingPreemptEpoch;
                SettlePerchHangForTyping("typing-preempt", () => {
                    if (preemptEpoch != _typingPreemptEpoch) return;
                    _typingPreempting = false;
                    if (!_stage.PetShown || _stage.Dragging || _wandOn ||
                        _stage.HiddenByAny || _desk.Sleeping || _desk.InTransition) {
                        return;
                    }
                    _typingForced = true;
                    _lastForcedBlockReason = null;
                    _typing.ForceCome();
                    _stage.EnsureRendering();
                    _typingPoll.Interval = TimeSpan.FromMilliseconds(1000 / MotionParams.TypingActiveHz);
                });
            }
            else {
                int preemptEpoch = ++_typingPreemptEpoch;
                // If the stage refuses the System-level interrupt, motion is stopped and the
                // continuation runs synchronously. If the pet is already idle-looping or
                // interrupting, the interrupt request is skipped.
                if (!_stage.IsIdleLoop && !_stage.IsInterrupting) {
                    _typingPreempting = true;
                    if (!_stage.InterruptToExit(InterruptLevel.System, ContinueTypingAfterPreempt)) {
                        if (preemptEpoch == _typingPreemptEpoch) {
                            _typingPreempting = false;
                        }
                        _stage.StopMotion();
                        _stage.Idle();
                        ContinueTypingAfterPreempt();
                    }
                }
                else {
                    _stage.StopMotion();
                    _stage.Idle();
                    ContinueTypingAfterPreempt();
                }

                // This local function captures preemptEpoch, so a later preempt makes a stale
                // continuation return without effect.
                void ContinueTypingAfterPreempt() {
                    if (preemptEpoch != _typingPreemptEpoch) {
                        return;
                    }
                    _typingPreempting = false;
                    if (!_stage.PetShown || _stage.Dragging || _wandOn ||
                        _stage.HiddenByAny || _desk.Sleeping || _desk.InTransition) {
                        return;
                    }
                    _typingForced = true;
                    _lastForcedBlockReason = null;
                    _typing.ForceCome();
                    _stage.EnsureRendering();
                    _typingPoll.Interval = TimeSpan.FromMilliseconds(1000 / MotionParams.TypingActiveHz);
                }
            }
        }

        // The render delta is clamped to 0–0.1 s. When polled by the timer, the nominal active
        // rate is used.
        double dtForTail = renderDt > 0 ? Math.Clamp(renderDt, 0, 0.1) : 1.0 / MotionParams.TypingActiveHz;
        // Step a pending transition toward its end while the tail layer
        // keeps moving, then run its continuation.
        if (_typingNoTailPlayback is (var noTailBody, var noTailFrame, var noTailFrom, var noTailTo,
                                      var noTailForwards, var noTailRate, var noTailEpoch, var noTailDone)) {
            if (noTailEpoch != _typingEpoch) {
                _typingNoTailPlayback = null;
            } else {
                double hoStep = dtForTail * 60 * Math.Min(2.5, noTailRate);
                double hoNext = noTailForwards
                    ? Math.Max(noTailFrom, noTailFrame - hoStep)
                    : Math.Min(noTailTo, noTailFrame + hoStep);
                // Within 0.001 of the end counts as finished. The frame is then snapped to the end
                // and the continuation runs after the final frame is presented.
                bool hoWrapped = noTailForwards ? hoNext <= noTailFrom + 0.001 : hoNext >= noTailTo - 0.001;
                int hoFrame = hoWrapped
                    ? (noTailForwards ? noTailFrom : noTailTo)
                    : Math.Clamp((int)Math.Round(hoNext), noTailFrom, noTailTo);
                TypingLayerStepResult hoLayers = _typingLayerClocks.Step(dtForTail, now,
                    false, true, 0, false);
                _stage.PresentTypingTransitionWithLiveTail(noTailBody, hoFrame,
                    _activeKeysClip, hoLayers.TailFrame);
                if (hoWrapped) {
                    _typingNoTailPlayback = null;
                    noTailDone();
                } else {
                    _typingNoTailPlayback = (noTailBody, hoNext, noTailFrom, noTailTo,
                        noTailForwards, noTailRate, noTailEpoch, noTailDone);
                }
            }
        }
        if (_typingTailFadeActive) {
            // Linear fade from 1 to 0 over the fade duration, with at least 0.05 s. For example,
            // with 0.4 s and 0.1 s elapsed, the alpha is 0.75. Near 0, the layers are hidden.
            double fadeOut = Math.Clamp(1 - (now - _typingTailFadeStart) / Math.Max(0.05, _typingTailFadeDur), 0, 1);
            TypingLayerStepResult frameOut = _typingLayerClocks.Step(dtForTail, now,
                false, true, 0, false);
            _stage.UpdateTypingTailFade(_activeKeysClip, frameOut.TailFrame, fadeOut);
            if (fadeOut <= 0.001) {
                _typingTailFadeActive = false;
                _stage.HideTypingLayers(keepTailForFade: false);
            }
        }
        // The keys loop is stepped only for a non-empty loop segment. Until that segment is
        // cached, it is only warmed while the loop rate is above 0.
        if (_typing.Mode == TypingMode.Keys &&
            _typing.Phase is TypingPhase.Keys or TypingPhase.Rest &&
            !_typingPawsOn &&
            !_typingBlinking &&
            !_typingWrapping) {
            if (_stage.GetSegment(_activeKeysClip, "loop") is { } loopSeg &&
                loopSeg.To > loopSeg.From) {
                if (_stage.IsSegmentCached(_activeKeysClip, "loop")) {
                    // The first cached step restarts the cursor at the loop start instead of the
                    // frame set by SelectTypingPersona.
                    if (!_typingOnLoopSegment) {
                        _typingOnLoopSegment = true;
                        _typingLoopCursorFrame = loopSeg.From;
                    }
                    TypingLoopStepResult loopStep = _typing.StepLoopFrame(
                        _typingLoopCursorFrame, loopSeg.From, loopSeg.To,
                        _stage.ExitsOf(_activeKeysClip),
                        _stage.ClipFps(_activeKeysClip),
                        dtForTail, now);
                    _typingLoopCursorFrame = loopStep.Frame;
                    // The hover-wait start time is kept only while in HoverWait and reset to NaN
                    // otherwise. This gives the layer step its elapsed hover time.
                    if (loopStep.LoopPhase == TypingLoopPhase.HoverWait) {
                        if (double.IsNaN(_typingHoverWaitStartedAt)) {
                            _typingHoverWaitStartedAt = now;
                        }
                    } else {
                        _typingHoverWaitStartedAt = double.NaN;
                    }
                    _typingPrevLoopPhase = loopStep.LoopPhase;
                    // Layers are activated lazily once the loop is cached and the
                    // TypingLayersEnabled setting is at least 0.5.
                    if (!_typingLayeredActive &&
                        MotionParams.TypingLayersEnabled >= 0.5) {
                        TryActivateTypingLayers(_activeKeysClip, now, !loopStep.Stopped);
                    }
                    if (_typingLayeredActive) {
                        // Layer params are rebuilt from MotionParams on every step.
                        _typingLayerClocks.Params = TypingLayerParams.FromMotionParams();
                        double hoverSinceStart = double.IsNaN(_typingHoverWaitStartedAt)
                            ? 0 : Math.Max(0, now - _typingHoverWaitStartedAt);
                        // Fast typing makes the next key tap urgent.
                        bool reactUrgent = _typing.CurrentLoopRate >= 1.6;
                        TypingLayerStepResult layers = _typingLayerClocks.Step(dtForTail, now,
                            loopStep.LoopPhase == TypingLoopPhase.Typing,
                            loopStep.LoopPhase == TypingLoopPhase.HoverWait,
                            hoverSinceStart, reactUrgent);
                        EmitTypingLayerEvents(layers.Events, now);
                        _stage.PresentTypingLayeredFrame(_activeKeysClip,
                            loopStep.DisplayFrame, layers.TailFrame, layers.HeadFrame);
                    }
                    else {
                        _stage.PresentCachedSegmentFrame(
                            _activeKeysClip,
                            "loop",
                            loopStep.DisplayFrame,
                            isLoopSegment: true);
                    }
                    // Blinks are rescheduled only while the loop is running.
                    if (!loopStep.Stopped) {
                        ScheduleNextTypingBlink(now);
                    }
                }
                else if (_typing.CurrentLoopRate > 0) {
                    _stage.WarmSegments(_activeKeysClip);
                }
            }
        }
        bool scrubHandled = false;
        if (_typing.Mode == TypingMode.Mouse &&
            _typing.Phase is TypingPhase.Mouse or TypingPhase.Rest &&
            !_typingPawsOn &&
            !_typingBlinking &&
            !_typingWrapping &&
            !_typing.PawBusy &&
            _typing.IsMouseTapKeyActive) {
            // Falls back to k3's tapKey segment when the active mouse clip has none.
            string tapClip = _stage.HasSegment(_activeMouseClip, "tapKey")
                ? _activeMouseClip
                : "k3";
            if (_stage.GetSegment(tapClip, "tapKey") is { } tapSeg) {
                if (_stage.IsSegmentCached(tapClip, "tapKey")) {
                    _typingScrubbing = false;
                    double tapFps = _stage.ClipFps(tapClip);
                    MouseTapKeyStepResult tapStep = _typing.StepMouseTapKey(
                        tapSeg.EffectiveActiveStart,
                        tapSeg.EffectiveActiveEnd,
                        tapSeg.EffectiveActiveEnd < tapSeg.To,
                        tapFps,
                        dtForTail,
                        now);
                    _stage.PresentCachedSegmentFrame(
                        tapClip,
                        "tapKey",
                        tapStep.DisplayFrame,
                        isLoopSegment: false);
                    ScheduleNextTypingBlink(now);
                    if (tapStep.Finished) {
                        HoldTypingRest(snapMouseToCursor: true);
                    }
                    // Marked handled only when a cached frame was presented. While the segment is
                    // still warming, the scrub step below runs instead.
                    scrubHandled = true;
                }
                else {
                    _stage.WarmSegments(tapClip);
                }
            }
        }
        if (!scrubHandled) {
            StepMouseScrub(now, cx);
        }
        // These logs rely on the phase captured before Tick to detect cooldown ending and a
        // watchdog mode switch.
        if (phaseCfg == TypingPhase.Cooldown &&
            _typing.Phase == TypingPhase.Off) {
            ProbeLog.Write("typing: cooldown done");
        }
        if (phaseCfg == TypingPhase.Switching &&
            _typing.Phase is TypingPhase.Keys or TypingPhase.Mouse) {
            ProbeLog.Write($"typing: mode={_typing.Mode} (watchdog-switch)");
        }
        if (_typing.Phase == TypingPhase.Cooldown &&
            !double.IsNaN(_typing.StreakStart) &&
            now - _typing.StreakStart >= MotionParams.TypingNeedSeconds) {
            // The cooldown block is logged once per typing streak, keyed by its start time.
            if (double.IsNaN(_lastCooldownLogStreak) || _typing.StreakStart != _lastCooldownLogStreak) {
                _lastCooldownLogStreak = _typing.StreakStart;
                ProbeLog.Write($"typing: blocked (cooldown={_typing.CooldownRemaining(now):0}s)");
            }
        }

        // While asleep, a wake roll happens once per sleep streak, keyed by SleepStreakStart. For
        // example, with TypingWakeChance 0.3, a roll of 0.12 hits. A hit bumps the epoch and
        // wakes. A miss plays a localized stay reaction.
        if (_desk.Sleeping && !_typingWaking && !_stage.HiddenByAny &&
            !Win32Signals.IsFullscreenOrPresenting() &&
            (_devCommands || !quiet) &&
            _typing.WantsSleepRoll(now)) {
            double rollStreak = _typing.SleepStreakStart;
            if (!double.IsNaN(rollStreak) &&
                (double.IsNaN(_lastWakeRollStreak) || rollStreak != _lastWakeRollStreak)) {
                _lastWakeRollStreak = rollStreak;
                double roll = _rng.NextDouble();
                if (roll < MotionParams.TypingWakeChance) {
                    _typingWaking = true;
                    int wakeEpoch = ++_typingEpoch;
                    // The wake continuation comes over only if no newer epoch, hiding, wand or
                    // cursor play took over during the wake.
                    string wakeClip = _desk.WakeNaturally(() => {
                        _typingWaking = false;
                        // Skip if something else took the stage during the wake.
                        if (wakeEpoch != _typingEpoch ||
                            !_stage.PetShown || _stage.HiddenByAny ||
                            _wandOn || _cp != CursorPhase.Off) {
                            return;
                        }
                        _typingForced = true;
                        _lastForcedBlockReason = null;
                        _typing.ForceCome();
                        ProbeLog.Write("typing: woke naturally -> come over");
                    });
                    ProbeLog.Write(
                        $"typing: sleep wake roll=hit ({roll:0.00}<{MotionParams.TypingWakeChance:0.00}) streak={rollStreak:0.0} clip={wakeClip}");
                }
                else {
                    ProbeLog.Write(
                        $"typing: sleep wake roll=miss ({roll:0.00}>={MotionParams.TypingWakeChance:0.00}) streak={rollStreak:0.0}");
                    _desk.PerformSleepStayReaction(
                        WinL10n.Get("typing.sleepStayLine"), 2.8);
                }
            }
        }

        // The driver is resynced after this poll's changes to stage ownership or waking so the
        // timer matches the new state.
        TickTypingBlink(now);
        SyncTypingDriver();
    }
}
