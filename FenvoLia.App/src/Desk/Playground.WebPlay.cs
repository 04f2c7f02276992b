/*
 * Runs the pet's autonomous web play: a tick decides when a costly background scan of on-screen
 * elements is worth starting, and the resulting plan comes back to the dispatcher to be acted out.
 * Cheap signals come first: a recent click near the pet, or scrolling while perched on a text
 * line. A background probe, at most every 2.5 s, refreshes scroll and selection state. Without a
 * signal, full scans are spaced at least 8 s apart. Every callback and timer captures the
 * generation number from `_webPlayGen`, so bumping it abandons any continuation still pending. The
 * rest are thin adapters and event handlers for the perch, typing, wand and shutdown paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground
{
    static readonly int[] WatchKeyboardProbeVks = BuildWatchKeyboardProbeVks();
    static readonly TimeSpan PerchMax = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Each entry pairs a persona key with a keyboard clip id and a mouse clip id.
    /// </summary>
    static readonly (string Key, string KeysClip, string MouseClip)[] TypingPersonas =
    {
        ("o", "k1", "k5"),
        ("a", "ka1", "ka5"),
        ("b", "kb1", "kb5"),
        ("c", "kc1", "kc5"),
    };

    /// <summary>
    /// Bails out while a play is already running, the pet is busy, the wand is on, typing owns the
    /// stage or its quiet window is open, or the pet is perched on a window.
    /// </summary>
    void TickWebPlayAutonomous()
    {
        double now = _clock.Elapsed.TotalSeconds;
        if (_webPlayActive || !Free || _wandOn || _typing.HoldsStage || _typing.IsInTypingQuietWindow(now)
            || _perch != null)
            return;
        if (IsWebPlayBlockedByFocusOrFullscreen()) return;
        var cfg = CurrentWebPlayConfig();
        // Read from the process command line on every tick and passed to each scheduler readiness
        // check.
        bool devBoost = Environment.GetCommandLineArgs().Any(a => a.Equals("--dev-commands", StringComparison.OrdinalIgnoreCase));

        // Cheap reactive signals gate the expensive subtree scan.
        bool need = false;
        // Startle needs a click no more than 1.2 s old (a negative gap fails the pattern), an open
        // Startle cooldown, and the pet's foot within StartleRadiusBodies pet sizes of the click.
        // For example, radius 2 with a 100 DIP pet allows 200 DIP.
        if (_webLastClickDip is { } click && now - _webLastClickAt is >= 0 and <= 1.2
            && _webScheduler.IsReady(WebPlayKind.Startle, now, cfg, devBoost)
            && new WebGeoPoint(_stage.FootX, _stage.FootY).DistanceTo(click) <= cfg.StartleRadiusBodies * MainWindow.PetSizeDip)
            need = true;
        else if (_webPerchedLine is not null
                 && Math.Abs(CurrentRecentScrollDeltaY(now)) >= 4d
                 && _webScheduler.IsReady(WebPlayKind.Surf, now, cfg, devBoost))
            need = true;

        // Throttled reactive probe (once per 2.5s) feeds the cheap signals.
        if (!need && !_webReactiveProbeInFlight && now - _webLastReactivePollAt >= 2.5)
        {
            // Both the timestamp and the in-flight flag are set before launching, so ticks during
            // the probe neither start a second one nor stack up; the continuation clears the flag
            // whether or not the probe succeeded.
            _webLastReactivePollAt = now;
            _webReactiveProbeInFlight = true;
            // The window handle and scale are captured here on the UI thread, because the probe
            // runs on the thread pool.
            IntPtr ownHwnd = new System.Windows.Interop.WindowInteropHelper(_stage).Handle;
            double scale = Scale;
            Task.Run(() => _webScanner.ProbeReactiveSignals(ownHwnd, scale))
                .ContinueWith(t => _stage.Dispatcher.BeginInvoke(() =>
                {
                    _webReactiveProbeInFlight = false;
                    double n = _clock.Elapsed.TotalSeconds;
                    // Conditions are checked again because play, freedom or typing may have
                    // changed while the probe ran.
                    if (!t.IsCompletedSuccessfully || _webPlayActive || !Free || _typing.IsInTypingQuietWindow(n)) return;
                    var p = t.Result;
                    // Nothing from a secure-input probe is recorded.
                    if (p.IsSecureInput) return;
                    UpdateScrollTracking(p.VerticalScrollPercent, n);
                    // A changed selection restarts the stability clock, or zeroes it when the
                    // selection vanished. An unchanged selection held for PounceHoldSeconds, with
                    // Pounce ready, starts a full scan directly, bypassing the 8 s spacing below.
                    if (p.SelectionBoundsDip != _webLastSelection)
                    {
                        _webLastSelection = p.SelectionBoundsDip;
                        _webSelectionStableSince = p.SelectionBoundsDip is null ? 0 : n;
                    }
                    else if (p.SelectionBoundsDip is not null && n - _webSelectionStableSince >= cfg.PounceHoldSeconds
                             && _webScheduler.IsReady(WebPlayKind.Pounce, n, cfg, devBoost))
                        StartAutonomousWebPlayScan(n, cfg, devBoost);
                }));
        }

        // A cheap signal skips this spacing; otherwise a full scan waits 8 s after the previous
        // one.
        if (!need && now - _webLastFullScanAt < 8.0) return;  // still inside the full-scan spacing window

        // Don't burn an expensive subtree scan when no act's cooldown is open yet.
        bool anyReady = false;
        // Stops at the first kind whose cooldown is open.
        foreach (WebPlayKind k in Enum.GetValues<WebPlayKind>())
            if (_webScheduler.IsReady(k, now, cfg, devBoost)) { anyReady = true; break; }
        if (!anyReady) return;
        StartAutonomousWebPlayScan(now, cfg, devBoost);
    }

    void StartAutonomousWebPlayScan(double now, WebPlayConfig cfg, bool devBoost)
    {
        // Recording the scan time enforces the spacing. Incrementing the generation makes any
        // callbacks from an earlier plan return without acting.
        _webLastFullScanAt = now;
        int gen = ++_webPlayGen;

        // Snapshot everything the background thread reads — never touch UI state off-thread.
        double scale = Scale;
        IntPtr ownHwnd = new System.Windows.Interop.WindowInteropHelper(_stage).Handle;
        var petFoot = new WebGeoPoint(_stage.FootX, _stage.FootY);
        double petSize = MainWindow.PetSizeDip;
        var cursorDip = new WebGeoPoint(_cursor.X, _cursor.Y);
        var lastClick = _webLastClickDip;
        double sinceClick = Math.Max(0, now - _webLastClickAt);
        double selStable = _webLastSelection is not null ? Math.Max(0, now - _webSelectionStableSince) : 0;
        // Prefers system-wide idle time; when that returns null it falls back to how long the
        // cursor has been calm.
        double sinceInput = Win32Signals.IdleSeconds() ?? Math.Max(0, _cursor.CalmFor(now));
        double sinceTyping = EstimateSecondsSinceTyping(now);
        double scrollRead = EstimateScrollOnlyReadingSeconds(now);
        double scrollDelta = CurrentRecentScrollDeltaY(now);
        bool imageNapReady = _webScheduler.IsReady(WebPlayKind.ImageNap, now, cfg, devBoost);
        bool watchReady = _webScheduler.IsReady(WebPlayKind.Watch, now, cfg, devBoost);

        // Everything the scan reads is a plain value captured above, plus `owner` for the
        // hand-back.
        var scan = new AutonomousPlayScan
        {
            owner = this, ownHwnd = ownHwnd, scale = scale, petFoot = petFoot, petSize = petSize, cursorDip = cursorDip,
            lastClick = lastClick, sinceClick = sinceClick, sinceInput = sinceInput, sinceTyping = sinceTyping,
            scrollRead = scrollRead, scrollDelta = scrollDelta, now = now, selStable = selStable,
            imageNapReady = imageNapReady, watchReady = watchReady, gen = gen, cfg = cfg, devBoost = devBoost,
        };
        // The scan runs off the UI thread; the plan is picked and run back on the dispatcher.
        Task.Run(scan.ScanAsync).ContinueWith(scan.ApplyScan);
    }

    /// <summary>
    /// A null percent leaves all tracking untouched, and the first reading only stores a baseline.
    /// Going from 12.0 to 12.5 gives a delta of 0.5, which passes the 0.4 threshold and records a
    /// recent delta of 4.0. If typing does not hold the stage, it also starts the scroll-only
    /// reading clock when that clock is unset.
    /// </summary>
    void UpdateScrollTracking(double? scrollPercent, double now)
    {
        if (scrollPercent is null) return;
        if (_webLastScrollPercent is double prev)
        {
            double delta = scrollPercent.Value - prev;
            if (Math.Abs(delta) >= 0.4)   // ≥0.4% viewport change counts as user scrolling
            {
                _webRecentScrollDeltaY = delta * 8d;
                _webLastScrollChangedAt = now;
                if (!_typing.HoldsStage) _webScrollOnlyReadingSince ??= now;
            }
        }
        _webLastScrollPercent = scrollPercent.Value;
        // Typing cancels scroll-only reading even when the scroll did not move.
        if (_typing.HoldsStage) _webScrollOnlyReadingSince = null;
    }

    /// <summary>
    /// The recent delta counts for 3 s after the last scroll change and reads as 0 afterwards.
    /// </summary>
    double CurrentRecentScrollDeltaY(double now)
        => now - _webLastScrollChangedAt <= 3.0 ? _webRecentScrollDeltaY : 0d;

    /// <summary>
    /// Typing that holds the stage means the last keystroke is effectively now, so the result is 0.
    /// </summary>
    double EstimateSecondsSinceTyping(double now)
    {
        if (!_typing.HoldsStage)
            return Math.Max(0d, Win32Signals.IdleSeconds() ?? _cursor.CalmFor(now));
        return 0d;
    }

    double EstimateScrollOnlyReadingSeconds(double now)
    {
        if (_typing.HoldsStage) { _webScrollOnlyReadingSince = null; return 0d; }
        // Reports time since scroll-only reading began, but only while the last scroll change is
        // within 20 s; otherwise it reports 0.
        if (_webScrollOnlyReadingSince is { } since && now - _webLastScrollChangedAt <= 20d)
            return Math.Max(0d, now - since);
        return 0d;
    }

    void ExecuteWebPlayPlan(WebPlayPlan plan, WebElementScanner.ScanResult scan, int gen)
    {
        // A newer scan or a cancel has superseded this plan.
        if (_webPlayGen != gen) return;
        // Stays set for the whole sequence; the final step of FinishWebPlayPlan clears it.
        _desk.InSequence = true;
        _webActivePlan = plan;
        _webActiveScan = scan;
        _webPlayInWaitingOrHolding = false;
        // Tries an exact rectangle match first. Failing that, it takes the first element on
        // roughly the same row (center Y within 12 DIP) whose right edge reaches the target's left
        // edge. This can yield null.
        _webActiveTargetElement = scan.ElementsByRect.TryGetValue(plan.TargetRect, out var el)
            ? el
            : scan.ElementsByRect.FirstOrDefault(kv => Math.Abs(kv.Key.CenterY - plan.TargetRect.CenterY) <= 12 && kv.Key.Right >= plan.TargetRect.Left).Value;
        // Startle plays where the pet stands, with no movement.
        if (plan.Kind == WebPlayKind.Startle)
        {
            PerformWebPlayClip(plan, scan, gen);
            return;
        }
        // Tab hop: one jump per waypoint along the tab row; the last stop is the plan's perch.
        if (plan.Kind == WebPlayKind.Tabs && plan.HopWaypoints is { Count: >= 2 } waypoints)
        {
            // With two or more waypoints, the pet hops along the tab row instead of walking.
            HopTabWaypoints(plan, scan, waypoints, 0, gen);
            return;
        }
        MoveToWebPlaySpot(plan.PerchFoot.X, plan.PerchFoot.Y, gen, () =>
        {
            if (_webPlayGen != gen) return;
            // Remembering the line lets the tick's Surf signal fire while the pet sits on it.
            if (plan.Kind is WebPlayKind.Push or WebPlayKind.Swat or WebPlayKind.Surf)
                _webPerchedLine = plan.TargetRect;
            // A stare of 0.35 s or more plays a look-around while waiting, then the act's clip
            // runs after the stare time.
            if (plan.StareSeconds >= 0.35)
            {
                _webPlayInWaitingOrHolding = true;
                PlayClipOrFallback("lookaround", "slowblink", !plan.FacingLeft, rate: 1.0, done: () => { });
                ScheduleWebTimer(plan.StareSeconds, gen, () => PerformWebPlayClip(plan, scan, gen));
            }
            else PerformWebPlayClip(plan, scan, gen);
        });
    }

    /// <summary>
    /// Recursive: each step jumps to the bottom center of the next tab. Intermediate hops are fast
    /// and unsettled, with a 0.22 s pause between them. Only the last hop settles and then plays
    /// the act. An index past the end plays the act immediately.
    /// </summary>
    void HopTabWaypoints(WebPlayPlan plan, WebElementScanner.ScanResult scan,
        IReadOnlyList<WebElementRect> tabs, int idx, int gen)
    {
        if (_webPlayGen != gen) return;
        if (idx >= tabs.Count) { PerformWebPlayClip(plan, scan, gen); return; }
        var bottom = tabs[idx];
        bool isLast = idx == tabs.Count - 1;
        _stage.JumpTo(bottom.CenterX, bottom.Bottom, () =>
        {
            if (_webPlayGen != gen) return;
            if (isLast) PerformWebPlayClip(plan, scan, gen);
            else ScheduleWebTimer(0.22, gen, () => HopTabWaypoints(plan, scan, tabs, idx + 1, gen));
        },
            settle: isLast, midAir: false, gaveUp: null,
            toWindow: false,
            fastHop: !isLast, preferSmallHop: true, onTouchdown: null);
    }

    /// <summary>
    /// Within 14 DIP vertically and 18 DIP horizontally counts as arrived. A vertical gap of 16 DIP
    /// or less walks horizontally, ignoring the target Y. For example, a foot at (100,500) with a
    /// target at (300,510) gives a gap of 10, so the pet walks. Larger gaps jump.
    /// </summary>
    void MoveToWebPlaySpot(double targetX, double targetY, int gen, Action onArrived)
    {
        if (_webPlayGen != gen) return;
        double vgap = Math.Abs(_stage.FootY - targetY);
        double dx = Math.Abs(_stage.FootX - targetX);
        if (vgap <= 14 && dx <= 18) { onArrived(); return; }
        if (vgap <= 16)
        {
            _stage.WalkTo(targetX, () => { if (_webPlayGen == gen) onArrived(); }, true, true, null, null);
            return;
        }
        // Hop onto a higher tier / taller button
        _stage.JumpTo(targetX, targetY, () => { if (_webPlayGen == gen) onArrived(); },
            settle: true, midAir: false, gaveUp: null, toWindow: false,
            fastHop: false, preferSmallHop: true, onTouchdown: null);
    }

    /// <summary>
    /// Clip ids come from the plan's variant. Each kind either finishes the plan itself or hands
    /// off to a follow-up sequence.
    /// </summary>
    void PerformWebPlayClip(WebPlayPlan plan, WebElementScanner.ScanResult scan, int gen)
    {
        if (_webPlayGen != gen) return;
        bool facingRight = !plan.FacingLeft;
        string primary = WebPlayVariantMeta.PrimaryClipId(plan.Variant);
        string fallback = WebPlayVariantMeta.FallbackClipId(plan.Variant);
        _webPlayInWaitingOrHolding = false;

        switch (plan.Kind)
        {
            case WebPlayKind.Push:
                PlayClipOrFallback(primary, fallback, facingRight, rate: 1.15, done: () => { });
                // Wind-up before the glyph moves, then the word drops away.
                double pushHoldAfterImpact = WebWordDropPhysics.TotalDuration(plan.WordRestoreDelaySeconds) + 0.35;
                ScheduleWebTimer(0.88, gen, () =>
                {
                    ShowWebPlayPushAnswerToast(plan);
                    StartWordShotSequence(WebWordSnippet(plan, scan), pushHoldAfterImpact,
                        ruleShift: surface => _webOverlay.TryApplyItem(TtsCueItem.WordPushFall, surface),
                        onComplete: () =>
                        {
                            _webOverlay.Cancel();
                            FinishWebPlayPlan(plan, gen);
                        });
                });
                break;
            case WebPlayKind.Swat:
                PlayClipOrFallback(primary, fallback, facingRight, rate: plan.Variant == WebPlayVariant.SwatCombo ? 1.25 : 1.05, done: () => { });
                // The hold is at least 2.8 s. A swat duration of 1.0 s gives 2.8 s, while 2.0 s
                // gives 3.2 s.
                double swatHoldAfterImpact = Math.Max(2.8, WebWordSwatPhysics.TotalDuration(plan.SwatCount) + 1.2);
                ScheduleWebTimer(0.55, gen, () =>
                {
                    ShowWebPlayPushAnswerToast(plan);
                    StartWordShotSequence(WebWordSnippet(plan, scan), swatHoldAfterImpact,
                        ruleShift: surface => _webOverlay.TryApplyItem(TtsCueItem.WordSwat, surface),
                        onComplete: () =>
                        {
                            _webOverlay.Cancel();
                            FinishWebPlayPlan(plan, gen);
                        });
                });
                break;
            case WebPlayKind.ImageNap:
                // ImageNap, Pounce and the InputWatchPeek variant continue into their own
                // follow-up sequences instead of calling FinishWebPlayPlan here.
                PlayClipOrFallback("sittoloaf", "loaftwitch", facingRight, rate: 1.1,
                    done: () => PerformWebImageCluster(plan, scan, gen));
                break;
            case WebPlayKind.Pounce:
                PlayClipOrFallback(primary, fallback, facingRight, rate: 1.15,
                    done: () => PresentStolenSelection(plan, scan, gen));
                break;
            case WebPlayKind.GapNap:
                PlayClipOrFallback("sittoloaf", "loaftwitch", facingRight, rate: 1.1, done: () => FinishWebPlayPlan(plan, gen));
                break;
            case WebPlayKind.InputWatch:
                if (plan.Variant == WebPlayVariant.InputWatchPeek)
                    PlayClipOrFallback("sittoloaf", "loaftwitch", facingRight, rate: 1.1,
                        done: () => RunWebWatchVideoSequence(plan, scan, gen));
                else PlayClipOrFallback(primary, fallback, facingRight, rate: 1.05, done: () => FinishWebPlayPlan(plan, gen));
                break;
            default:
                PlayClipOrFallback(primary, fallback, facingRight, rate: 1.05, done: () => FinishWebPlayPlan(plan, gen));
                break;
        }
    }

    /// <summary>
    /// If the variant ends in a loaf or sit posture and the matching transition clip exists, that
    /// clip plays first. Then all active-play state is cleared and the pet climbs home.
    /// </summary>
    void FinishWebPlayPlan(WebPlayPlan plan, int gen)
    {
        if (_webPlayGen != gen) return;
        _webPlayInWaitingOrHolding = false;
        var post = WebPlayVariantMeta.EndPosture(plan.Variant);
        Action finish = () =>
        {
            if (_webPlayGen != gen) return;
            _webPlayActive = false;
            _webActivePlan = null;
            _webActiveScan = null;
            _webActiveTargetElement = null;
            _webPerchedLine = null;
            // Only clear the overlay if a flight was still mid-animation.
            if (WebPlayLifecyclePolicy.ShouldClearWordOverlayOnNormalFinish(_webOverlay.IsAnimating))
                _webOverlay.Cancel();
            _desk.InSequence = false;
            _desk.ClimbHome();
        };
        if (post == PetBasePosture.Loaf && _stage.HasClip("loaftosit"))
            PlayClipOrFallback("loaftosit", "slowblink", !plan.FacingLeft, rate: 1.35, done: finish);
        else if (post == PetBasePosture.Sit && _stage.HasClip("wake"))
            PlayClipOrFallback("wake", "slowblink", !plan.FacingLeft, rate: 1.25, done: finish);
        else
            finish();
    }

    /// <summary>
    /// Picks the primary clip, then the fallback, then the slow blink. It first tries to interrupt
    /// at ambient level and plays normally if the interrupt is refused.
    /// </summary>
    void PlayClipOrFallback(string primary, string fallback, bool facingRight,
        double rate = 1.0, Action? done = null)
    {
        string clipId = _stage.HasClip(primary) ? primary
            : _stage.HasClip(fallback) ? fallback : "slowblink";
        Action finish = done ?? (() => { });
        if (!_stage.InterruptAndPlay(clipId, InterruptLevel.Ambient, finish, rate, facingRight: facingRight))
            _stage.Play(clipId, finish, rate: rate, facingRight: facingRight);
    }

    /// <summary>
    /// There is a single shared timer, so scheduling stops any pending web action. The interval is
    /// at least 0.05 s, it fires once, and the action runs only if the generation still matches.
    /// </summary>
    void ScheduleWebTimer(double seconds, int gen, Action action)
    {
        _webPlayTimer?.Stop();
        _webPlayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(0.05, seconds)) };
        _webPlayTimer.Tick += (_, _) =>
        {
            _webPlayTimer?.Stop();
            _webPlayTimer = null;
            if (_webPlayGen == gen) action();
        };
        _webPlayTimer.Start();
    }

    void ShowWebPlayBlockedHint()
    {
        string msg = WinL10n.Get("webplay.blocked.privacyOrSecure");
        ProbeLog.Write($"webplay blocked (privacy/secure): {msg}");
        _desk.Say(msg);
    }

    void ShowWebPlayHint(WebPlayKind kind)
    {
        // Maps each act kind to its "no target" localization key; unlisted kinds fall back to the
        // text message.
        string key = kind switch
        {
            WebPlayKind.Push or WebPlayKind.Swat or WebPlayKind.Surf => "webplay.noTarget.text",
            WebPlayKind.ImageNap or WebPlayKind.CornerRub or WebPlayKind.ImageSniff => "webplay.noTarget.image",
            WebPlayKind.Watch => "webplay.noTarget.video",
            WebPlayKind.Pounce => "webplay.noTarget.selection",
            WebPlayKind.Tabs => "webplay.noTarget.tabs",
            WebPlayKind.GapNap => "webplay.noTarget.gap",
            WebPlayKind.Startle or WebPlayKind.LinkTease => "webplay.noTarget.button",
            WebPlayKind.BlankWait => "webplay.noTarget.blank",
            WebPlayKind.InputWatch => "webplay.noTarget.input",
            WebPlayKind.ScrollTrack => "webplay.noTarget.scrollbar",
            _ => "webplay.noTarget.text"
        };
        string msg = WinL10n.Get(key);
        ProbeLog.Write($"webplay no target ({kind.CommandName()}): {msg}");
        _desk.Say(msg);
    }

    /// <summary>
    /// The pet cannot be moved off the perch while hanging or climbing, within 0.45 s of the last
    /// perch move, or while the cursor is on the perched window's title bar.
    /// </summary>
    bool IsPerchMoveImmune(System.Windows.Point cursorDip)
    {
        if (_perch == null) return false;
        var hang = _perchHang;
        if (hang == PerchHangState.Hanging || hang == PerchHangState.Climbing) return true;
        if (_perchLastMoveAt > 0 && _clock.Elapsed.TotalSeconds - _perchLastMoveAt <= 0.45) return true;
        // Last resort: cursor is on the perched title bar.
        return ExternalDragPassThroughTracker.IsPointInPerchedWindowTitleBar(
            cursorDip.X, cursorDip.Y,
            _perchBounds.Left, _perchBounds.Top, _perchBounds.Right);
    }

    /// <summary>
    /// The same rules as IsPerchMoveImmune without the title-bar check; with no recorded move, only
    /// the hang state counts.
    /// </summary>
    bool IsPerchHangImmune()
    {
        if (_perch == null) return false;
        var hang = _perchHang;
        if (hang == PerchHangState.Hanging || hang == PerchHangState.Climbing) return true;
        if (_perchLastMoveAt > 0) return _clock.Elapsed.TotalSeconds - _perchLastMoveAt <= 0.45;
        return false;
    }

    double GetTreeScale() => Scale;

    System.Windows.Rect? GetTreeRect() => _f.TreeRect;

    void DropOnVoiceStop(string why) => Drop(why, tuck: false);

    double GetVoiceScale() => Scale;

    void RestHomeOnVoiceFinish() => RestThenHome();

    /// <summary>
    /// Short-circuits, so a bridge is attempted only when the upgrade policy allows line hops.
    /// </summary>
    bool TryTextLineHop(Action onNoTarget) =>
        ActionUpgradePolicy.CanUseTextLineHop(_isPro(), _devCommands, _ownedItems())
        && _lineHopper.TryBridgeFromCurrentSpot(onNoTarget);

    double GetLineHopScale() => Scale;

    double GetIconPushScale() => Scale;

    /// <summary>
    /// Escape is consumed only when the manual wand is active.
    /// </summary>
    void OnStageKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _manualWand.IsActive)
        {
            e.Handled = true;
            StopManualWand("stage-esc");
        }
    }

    /// <summary>
    /// Unhooks the wand escape, then disposes each watcher and shuts down web play.
    /// </summary>
    void OnQuit(object? sender, EventArgs e)
    {
        UnregisterWandEscape();
        _perchHook.Dispose();
        _ambientPoll.Stop();
        _lineHopper.Dispose();
        _iconPusher.Dispose();
        _progressWatcher.Dispose();
        _taskbarWatcher.Dispose();
        _audioMeter.Dispose();
        DisposeWebPlay();
    }

    /// <summary>
    /// Losing the perched window ends the perch and cancels physical desktop play, tree-ball play,
    /// cursor play and typing.
    /// </summary>
    void OnPerchedWindowPickedUp()
    {
        ClearPerch();
        CancelDesktopPlayModules(physical: true);
        _treeBallPlayActive = false;
        StopCursorPlay("picked");
        InterruptTyping("picked");
    }

    void OnHzMoved(IntPtr hwnd) => ObservePerchedWindowLocation(cooperative: true);

    void OnPerchWatchTick(object? sender, EventArgs e) => WatchPerch();

    void OnWandPollTick(object? sender, EventArgs e) => PollWand();

    void OnTypingPollTick(object? sender, EventArgs e) => PollTyping(0d);

    void OnAmbientPollTick(object? sender, EventArgs e) => PollAmbientDesktopReactions();

    /// <summary>
    /// Frames are needed for tree-ball play, for typing that holds the stage, and for perch
    /// following.
    /// </summary>
    bool NeedsRenderTick()
    {
        if (_treeBallPlayActive) return true;
        if (_typingOn && _typing.HoldsStage) return true;
        return NeedsPerchRenderTick;
    }

    /// <summary>
    /// While typing holds the stage, polling runs every frame with the real dt. Otherwise, if the
    /// typing poll timer is off, the driver is resynced.
    /// </summary>
    void OnRenderTick(double dt)
    {
        if (_treeBallPlayActive) TickTreeBallPlay();
        if (NeedsPerchRenderTick) StepPerchFollowRenderTick(dt);
        if (!_typingOn) return;
        if (_typing.HoldsStage)
        {
            if (_devCommands) RecordTypingDiagFrame(dt);
            PollTyping(dt);
            return;
        }
        if (!_typingPoll.IsEnabled) SyncTypingDriver();
    }

    void InterruptTypingFrom(string why) => InterruptTyping(why);

    bool IsTypingHoldingStage() => _typing.HoldsStage;

    bool IsInTypingQuietWindowNow() => _typing.IsInTypingQuietWindow(_clock.Elapsed.TotalSeconds);

    void LogTypingNextAction(string name) => LogTypingNextActionIfNeeded(name, null);

    bool IsWandOn() => _wandOn;

    /// <summary>
    /// Makes the wand window click-through, a tool window and non-activating; this is skipped when
    /// the handle is not yet available.
    /// </summary>
    void OnWandSourceInitialized(object? sender, EventArgs e)
    {
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(_wand).Handle;
        if (hwnd != IntPtr.Zero)
            SetWindowLong(hwnd, WandGwlExStyle,
                GetWindowLong(hwnd, WandGwlExStyle) | WandWsExTransparent | WandWsExToolWindow | WandWsExNoActivate);
    }
}
