/*
 * Turns a command name into one scripted desk scene: perching, hanging, dropping, hops, icon and
 * taskbar play, forced cursor play and typing visits, and sleep buildup. TryRunDevPlayCommand
 * first checks the typing module: while it holds the stage, only typing-named commands pass. Each
 * case then works on shared state that other code reads, such as _desk, _stage, _perch, _perchHang
 * and the typing flags. Most scenes first wake the desk, cancel autonomous behaviour and stop
 * stage motion, and only then change state. The bool result tells whether the scene could start,
 * and sometimes whether it took hold at once.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// Plays the desk on its own: the floor first, then windows — jump on,
/// sleep on a ledge, shake, return — plus the lying-down sequence.
/// </summary>
internal sealed partial class Playground
{
    /// <summary>Persona gate: a borrowed character is entitled to the typing
    /// module, so everything but typing is held off while it shows.</summary>
    private bool TryRunDevPlayCommand(string cmd)
    {
        // Names allowed while typing holds the stage; "typing.draghang", "v5.windowShrink" and any
        // "webplay." command are not listed, so they are refused during a typing visit.
        bool allowedDuringPersona = cmd is
            "typing" or "typing-o" or "typing-a" or "typing-b" or "typing-c"
            or "typing.smooth" or "typing.mouseswitch" or "typing.pauseResume"
            or "typing.duringJump" or "typing.mouseNudge" or "typing.stopSettle"
            or "typing.afterPerchWindowGone" or "typing.sleepWake" or "typing.sleepStay"
            or "typing.switchWindow"
            or "typing.layers.pauseTail" or "typing.layers.burstFlick"
            or "typing.layers.blink60" or "typing.layers.handoff";
        // The gate runs before the switch, so a refused command changes no state, logs and returns
        // false.
        if (!allowedDuringPersona && _typing.HoldsStage)
        {
            ProbeLog.Write($"dev {cmd}: typing holds stage");
            return false;
        }
        switch (cmd)
        {
            case "typing" or "typing-o" or "typing-a" or "typing-b" or "typing-c":
                // The suffix after "typing-" picks the persona key: "typing-b" has length 8, so
                // cmd[7..] is "b"; plain "typing" has length 6 and gives null, which the log below
                // shows as "random".
                _forcedPersonaKey = cmd.Length > 7 ? cmd[7..] : null;
                // One clean request → one visit: dev "typing" skips the nap,
                // wakes, does one typing visit, then lets the desk go back to normal.
                if (_desk.Sleeping)
                {
                    ProbeLog.Write("typing: forced wake");
                    _desk.Wake();
                }
                _typingOn = true; // both live poll paths (idle + sleep) run
                // Marks the visit as forced and clears the last block reason, so an earlier
                // refusal does not carry over to this request.
                _typingForced = true;
                _lastForcedBlockReason = null;
                // ForceCome runs before the poll timer starts, so the first tick already sees the
                // forced visit.
                _typing.ForceCome();
                _typingPoll.Start();
                ProbeLog.Write(
                    $"typing: enabled + forced come persona={_forcedPersonaKey ?? "random"} phase={_typing.Phase} cooldown={_typing.CooldownRemaining(_clock.Elapsed.TotalSeconds):0}s");
                return true;
            case "den":
                VisitDen();
                return true;
            case "perch":
                // Three tries in order: jump from where the cat stands, then again after reaching
                // the floor, then walk under the nearest jumpable window and try a last time on
                // arrival.
                if (TryJumpOnWindow()) return true;
                _desk.GoToFloorThen(() =>
                {
                    if (TryJumpOnWindow()) return;
                    // Gets double.MaxValue as its last argument, the largest value the parameter
                    // can take.
                    var target = Surfaces.JumpableWindow(
                        _stage.FootX, _stage.FootY, Scale, _rng, double.MaxValue);
                    if (target is { } spot)
                    {
                        _stage.WalkTo(spot.At.X, () =>
                        {
                            if (!TryJumpOnWindow()) ProbeLog.Write("play perch: still no window");
                        }, sitAtEnd: true, standFirst: true);
                    }
                    else
                    {
                        ProbeLog.Write("play perch: no window in reach");
                    }
                });
                // Returns true as soon as the floor trip is queued; a later failure shows only in
                // the log.
                return true;
            case "winhang":
                // A hang can only start from the Perched state on a window perch; any other perch
                // state, or no perch, logs and returns false.
                if (_perch is { } hangPerch && _perchHang == PerchHangState.Perched)
                {
                    // Sleep, autonomous play and stage motion are all stopped before the state
                    // becomes Hanging, so nothing else is moving the stage when the hang loop
                    // starts.
                    if (_desk.Sleeping) _desk.Wake();
                    _desk.CancelAutonomous();
                    _stage.StopMotion();
                    _perchHang = PerchHangState.Hanging;
                    // Start and last-move times get the same current clock value, so the hang
                    // begins with no time since its last move.
                    _perchHangStartedAt = _perchLastMoveAt = _clock.Elapsed.TotalSeconds;
                    // The epoch counter goes up by one for each hang entered here, giving this
                    // hang its own number.
                    _perchHangEpoch++;
                    var hangLoopId = ActiveHangLoopClipId();
                    // If the hang loop clip is missing, the state is still Hanging but no clip is
                    // played.
                    if (_stage.HasClip(hangLoopId))
                    {
                        _stage.WarmWholeClip(hangLoopId);
                        _stage.Play(hangLoopId, null, 1.0,
                            level: InterruptLevel.Physical, allowWhileDragging: false);
                    }
                    ProbeLog.Write(
                        $"play winhang: entered hang ({hangLoopId}, will climb back via {ActiveHangClimbClipId()})");
                    return true;
                }
                ProbeLog.Write("play winhang: not perched on a window");
                return false;

            case "windrop":
                // Drop gets yank: false here, unlike "winshake", which drops with yank: true.
                if (_perch is not null)
                {
                    Drop("debug", yank: false);
                    return true;
                }
                ProbeLog.Write("play windrop: not on a window");
                return false;

            case "perchhop":
                // Desktop play modules are cancelled before PerchHop is even tried, so a failed
                // hop still leaves them stopped.
                CancelDesktopPlayModules();
                if (!PerchHop())
                {
                    ProbeLog.Write("play perchhop: not on the tree");
                    return false;
                }
                return true;

            case "treeball":
                CancelDesktopPlayModules();
                PlayTreeBall(true);
                return true;

            case "winleave":
                CancelDesktopPlayModules();
                if (_perch is not null)
                {
                    LeavePerch();
                    return true;
                }
                ProbeLog.Write("play winleave: not on a window");
                return false;

            case "winpaw":
                CancelDesktopPlayModules();
                if (_perch is not null)
                {
                    PawEdge();
                    return true;
                }
                ProbeLog.Write("play winpaw: not on a window");
                return false;

            case "stroll":
                CancelDesktopPlayModules();
                Stroll();
                return true;

            // Text-line hopper: one climb into any visible text UI, or the
            // nearby entrance, or a descent from the current window.
            case "uihop" or "linehop":
                // The command name is passed as given, so "uihop" and "linehop" are told apart in
                // what PrepareManualDesktopPlay receives.
                PrepareManualDesktopPlay(cmd);
                _lineHopper.TryClimbAnyUi();
                return true;
            case "uihop.nearby":
                PrepareManualDesktopPlay("uihop.nearby");
                _lineHopper.TryNearbyUiHop(left: true, manual: true);
                return true;
            case "uihop.down":
            {
                // Window and bounds are read before the prepare call, so the descent uses the
                // perch as it stood when the command arrived.
                var perchWindow = _perch?.Window;
                // Bounds are passed only while a perch exists; otherwise null, whatever
                // _perchBounds still holds.
                Rect? perchBounds = _perch is not null ? _perchBounds : null;
                PrepareManualDesktopPlay("uihop.down");
                _lineHopper.TryDescendAnyWindow(perchWindow, perchBounds);
                return true;
            }

            case "iconpush":
                PrepareManualDesktopPlay("iconpush");
                _iconPusher.TryPushDesktopIcon(allowDemoFallback: true);
                return true;

            case "winshake":
                PrepareManualDesktopPlay("winshake");
                Drop("shaken-debug", yank: true);
                return true;

            // Progress watcher: a real transfer-bar ride, else demo bars.
            case "progresswatch":
                PrepareManualDesktopPlay("progresswatch");
                _progressWatcher.StartDemoOrLive(allowDemoFallback: true);
                return true;

            // Start-ripple reaction, triggered directly for a deterministic review.
            case "audioreact":
                _desk.Wake();
                CancelDesktopPlayModules();
                TriggerAudioStartle("dev-cmd", manual: true);
                return true;

            // Taskbar alert watcher patrol.
            case "taskbarpatrol":
                PrepareManualDesktopPlay("taskbarpatrol");
                _taskbarWatcher.TriggerPatrol(allowAnyButtonFallback: true);
                return true;

            // A guaranteed mouse pass for deterministic review — needs the
            // cursor moving within the watch radius.
            case "mouse":
                // Forces the cursor gate's chance at the current clock time, and _cpForced records
                // that the next cursor pass was forced.
                _cursorGate.ForceChance(_clock.Elapsed.TotalSeconds);
                _cpForced = true;
                ProbeLog.Write(
                    $"cursor play: forced chance free={Free} calm={_cursor.CalmFor(_clock.Elapsed.TotalSeconds):0.0}s speed={_cursor.Speed:0.00} at={_cursor.X:F0},{_cursor.Y:F0}");
                return true;

            // v5 window-shrink scene: perch directly on the dev-scene window.
            case "v5.windowShrink":
            {
                // Fails without changing any state when no dev-scene window handle is set or its
                // bounds can't be read at this scale.
                if (_devSceneWindowHwnd == nint.Zero ||
                    WindowGeometry.BoundsOf(_devSceneWindowHwnd, Scale) is not { } bounds)
                    return false;

                _desk.Wake();
                _desk.CancelAutonomous();
                _stage.StopMotion();
                // The monitor is the one at the window's horizontal center.
                var monitor = Screens.At(bounds.Left + bounds.Width * 0.5, Scale);
                var range = Surfaces.PerchSpan(bounds, monitor);
                // The target is the middle of the perch span: span L=100, R=500 gives 300; with no
                // span, a window at Left 80, Width 600 gives 380.
                double targetX = range is { } span
                    ? (span.L + span.R) * 0.5
                    : bounds.Left + bounds.Width * 0.5;
                var target = new Surfaces.Spot(Surfaces.Kind.Window, new Point(targetX, bounds.Top),
                    _devSceneWindowHwnd);
                // Reveal inline, then enter the perch without its own
                // random-settle wrapper.
                _stage.ShowAt(targetX, bounds.Top);
                AttachPerchWithoutSettle(target);
                // Success means the perch really ended up attached to the dev-scene window.
                return _perch?.Window == _devSceneWindowHwnd;
            }

            // Interrupt-Layers A: the cat is mid-hop when typing resumes.
            case "typing.duringJump":
            {
                _desk.Wake();
                _desk.CancelAutonomous();
                _stage.StopMotion();
                _desk.GoHome();
                double jumpStart = _clock.Elapsed.TotalSeconds;
                // A 30 ms timer watches for the hop; GoHome above has to start the movement that
                // makes the cat airborne.
                var jumpW = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                jumpW.Tick += (_, _) =>
                {
                    double age = _clock.Elapsed.TotalSeconds - jumpStart;
                    // Waits until the stage reports InAir, or until 3.5 s have passed, so a hop
                    // that never leaves the ground still forces typing at 3.5 s.
                    if (!_stage.InAir && age < 3.5) return;
                    // The timer stops itself on its first firing pass, so typing is forced only
                    // once per command.
                    jumpW.Stop();
                    ProbeLog.Write($"scene: typing.duringJump forcing typing while airborne (t={age:F2}s inAir={_stage.InAir} clip={_stage.ClipId} footY={_stage.FootY:F0})");
                    _typingForced = true;
                    _lastForcedBlockReason = null;
                    _typing.ForceCome();
                    _stage.EnsureRendering();
                    // Unlike the other typing scenes, this one never sets _typingOn and relies on
                    // the forced flag and this one poll.
                    PollTyping(0);
                };
                jumpW.Start();
                // Returns true at once, before the hop or the forced visit has happened.
                return true;
            }

            // Window-close step-down: standing as a ledge-sleeper on the
            // dev-scene window. No settle wrapper here.
            case "typing.afterPerchWindowGone":
            {
                // Same setup as "v5.windowShrink": a midpoint perch on the dev-scene window with
                // no settle.
                if (_devSceneWindowHwnd == nint.Zero ||
                    WindowGeometry.BoundsOf(_devSceneWindowHwnd, Scale) is not { } pg)
                    return false;
                _desk.Wake();
                _desk.CancelAutonomous();
                _stage.StopMotion();
                var pgm = Screens.At(pg.Left + pg.Width * 0.5, Scale);
                var pgr = Surfaces.PerchSpan(pg, pgm);
                double pgx = pgr is { } ps ? (ps.L + ps.R) * 0.5 : pg.Left + pg.Width * 0.5;
                var pgTarget = new Surfaces.Spot(Surfaces.Kind.Window, new Point(pgx, pg.Top), _devSceneWindowHwnd);
                _stage.ShowAt(pgx, pg.Top);
                AttachPerchWithoutSettle(pgTarget);
                return _perch?.Window == _devSceneWindowHwnd;
            }

            // Not forced: _typingForced stays false and the cooldown is reset, so the normal
            // typing decision path runs with 50 ms polling.
            case "typing.smooth" or "typing.mouseswitch":
            {
                _desk.Wake();
                _desk.CancelAutonomous();
                _typingOn = true;
                _typingForced = false;
                _lastForcedBlockReason = null;
                _typing.ResetCooldown();
                _typingPoll.Interval = TimeSpan.FromMilliseconds(50);
                // The poll timer is started only if idle, so a running timer keeps its schedule
                // but picks up the new interval.
                if (!_typingPoll.IsEnabled) _typingPoll.Start();
                // One probe through the render request and an immediate poll.
                _stage.EnsureRendering();
                PollTyping(0);
                return true;
            }

            // Drag-held hang setup: perch on the dev-scene window's top edge
            // and warm the hang loop so the first grab does not stall.
            case "typing.draghang":
            {
                // Fails when there is no dev-scene window or no readable bounds, as the other
                // dev-scene cases do.
                if (_devSceneWindowHwnd == nint.Zero ||
                    WindowGeometry.BoundsOf(_devSceneWindowHwnd, Scale) is not { } dg)
                    return false;
                _desk.Wake();
                _desk.CancelAutonomous();
                _stage.StopMotion();
                var dm = Screens.At(dg.Left + dg.Width * 0.5, Scale);
                var dr = Surfaces.PerchSpan(dg, dm);
                double dx = dr is { } ds ? (ds.L + ds.R) * 0.5 : dg.Left + dg.Width * 0.5;
                var dTarget = new Surfaces.Spot(Surfaces.Kind.Window, new Point(dx, dg.Top), _devSceneWindowHwnd);
                _stage.ShowAt(dx, dg.Top);
                AttachPerchWithoutSettle(dTarget);
                // ShowAt skips the show-settle that runs the production
                // hang pre-warm, so warm the whole clip here.
                var dloop = ActiveHangLoopClipId();
                if (_stage.HasClip(dloop))
                {
                    _stage.WarmWholeClip(dloop);
                }
                return _perch?.Window == _devSceneWindowHwnd;
            }

            // Interrupt-Layers A continuations: stop all play, then force a
            // typing visit and poll once.
            case "typing.mouseNudge" or "typing.stopSettle" or "typing.pauseResume"
                or "typing.layers.pauseTail" or "typing.layers.burstFlick"
                or "typing.layers.blink60" or "typing.layers.handoff":
                _desk.Wake();
                // All of these continuations share one setup; the scene that follows depends on
                // the command name, which is not used in this case.
                _desk.CancelAutonomous();
                CancelDesktopPlayModules();
                _stage.StopMotion();
                _typingOn = true;
                _typingForced = true;
                _lastForcedBlockReason = null;
                _typing.ForceCome();
                _stage.EnsureRendering();
                PollTyping(0);
                // The result tells whether typing took the stage after this single poll.
                return _typing.HoldsStage;

            // Switch-window: a forced perch on the dev-scene window, then a
            // forced typing visit.
            case "typing.switchWindow":
            {
                if (_devSceneWindowHwnd == nint.Zero ||
                    WindowGeometry.BoundsOf(_devSceneWindowHwnd, Scale) is not { } sw)
                    return false;
                _desk.Wake();
                _desk.CancelAutonomous();
                _stage.StopMotion();
                var sm = Screens.At(sw.Left + sw.Width * 0.5, Scale);
                var sr = Surfaces.PerchSpan(sw, sm);
                double sx = sr is { } ssx ? (ssx.L + ssx.R) * 0.5 : sw.Left + sw.Width * 0.5;
                var sTarget = new Surfaces.Spot(Surfaces.Kind.Window, new Point(sx, sw.Top), _devSceneWindowHwnd);
                _stage.ShowAt(sx, sw.Top);
                AttachPerchWithoutSettle(sTarget);
                _typingOn = true;
                _typingForced = true;
                _lastForcedBlockReason = null;
                _typing.ForceCome();
                _stage.EnsureRendering();
                PollTyping(0);
                // Succeeds only if both the perch was attached and typing holds the stage after
                // one poll.
                return _perch is not null && _typing.HoldsStage;
            }

            // Sleep buildup: the cat naps while typing is polled.
            case "typing.sleepWake" or "typing.sleepStay":
                _typingOn = true;
                // NaN clears the stored wake-roll streak, and _typingWaking is reset, so the wake
                // logic starts fresh for this scene.
                _lastWakeRollStreak = double.NaN;
                _typingWaking = false;
                // An awake cat is put to sleep with no yawn for a two-minute nap; an already
                // sleeping cat keeps its current nap.
                if (!_desk.Sleeping) _desk.FallAsleep(yawnFirst: false, napFor: TimeSpan.FromMinutes(2));
                _typingPoll.Interval = TimeSpan.FromMilliseconds(50);
                // Typing is polled at 50 ms while asleep, so the sleep path of the typing poll
                // runs during the nap.
                if (!_typingPoll.IsEnabled) _typingPoll.Start();
                PollTyping(0);
                // Returns whether the desk is asleep after setup; both "typing.sleepWake" and
                // "typing.sleepStay" get the same setup here.
                return _desk.Sleeping;

            default:
                // The "webplay." prefix is matched ignoring case, unlike every other case here;
                // such commands return true whatever TryRunWebPlayCommand does.
                if (cmd.StartsWith("webplay.", StringComparison.OrdinalIgnoreCase))
                {
                    TryRunWebPlayCommand(cmd);
                    return true;
                }
                return false;
        }
    }

    /// <summary>
    /// Left edge inclusive, right edge exclusive: with WorkLeft 0 and WorkRight 1920, a foot at
    /// 1920 is not on this monitor, so a foot on the shared edge belongs to only one of two
    /// side-by-side monitors.
    /// </summary>
    private bool IsFootOnMonitor(ScreenMonitor m) =>
        _stage.FootX >= m.WorkLeft && _stage.FootX < m.WorkRight;

    /// <summary>One walkable surface under the cat right now.</summary>
    private readonly record struct WandSurface(WandSurfaceKind Kind, double Y, double MinX, double MaxX, bool Walkable);
}
