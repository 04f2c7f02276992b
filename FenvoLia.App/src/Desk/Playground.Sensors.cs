using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// What the pet notices around it: the cursor, the wand, loud sounds and music, the window the
/// user keeps working in, and a pause in writing; plus the web-play and watcher ticks.
/// </summary>
internal sealed partial class Playground
{
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size, Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public NativeRect CaretRect;
    }
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref POINT p);
    private const int GwlStyle = -16, EsPassword = 0x20;

    /// <summary>The keys that count as writing for the watch: letters, digits, space, Enter, Tab, Backspace and punctuation.</summary>
    private static int[] BuildWatchKeyboardProbeVks()
    {
        var vks = new List<int> { 0x08, 0x09, 0x0D, 0x20 };
        for (int vk = 0x30; vk <= 0x39; vk++) vks.Add(vk);
        for (int vk = 0x41; vk <= 0x5A; vk++) vks.Add(vk);
        for (int vk = 0xBA; vk <= 0xC0; vk++) vks.Add(vk);
        for (int vk = 0xDB; vk <= 0xDE; vk++) vks.Add(vk);
        return vks.ToArray();
    }

    /// <summary>The 100 ms ambient tick.</summary>
    private void PollAmbientDesktopReactions()
    {
        if (!_stage.PetShown || _stage.HiddenByAny || _desk.IsDevSceneActive) return;
        var now = _clock.Elapsed.TotalSeconds;
        TickWebPlaySession();
        TickWebPlayAutonomous();
        _progressWatcher.TickAutonomous();
        _taskbarWatcher.TickAutonomous();
        PollAudio(now);
        PollFollowWindow(now);
        PollWatchWriting(now);
    }

    // ---- sound -------------------------------------------------------------

    private void PollAudio(double now)
    {
        double dt = _lastAudioPollAt > 0 ? now - _lastAudioPollAt : 0.1;
        _lastAudioPollAt = now;
        var reaction = _audioPlanner.Sample(_audioMeter.Peak, now, dt);
        if (reaction.Kind == AudioReactionKind.StartleSpike)
        {
            TriggerAudioStartle("loud sound");
            return;
        }
        // Music sways a pet that sits free on the floor or a perch; when it stops she eases back upright.
        bool canSway = Free && _perchHang == PerchHangState.Perched && !_audioStartleTiltActive;
        if (reaction.Kind == AudioReactionKind.RhythmSway && canSway)
        {
            _audioSwayActive = true;
            _stage.Tilt(reaction.SwayTiltDegrees);
        }
        else if (_audioSwayActive)
        {
            double tilt = canSway ? reaction.SwayTiltDegrees : 0;
            _stage.Tilt(tilt);
            _audioSwayActive = tilt != 0;
        }
    }

    /// <summary>A sudden loud sound: the pet jolts (the startle clip, or a quick backward tilt).</summary>
    private void TriggerAudioStartle(string why, bool manual = false)
    {
        if (!manual && (!Free || _typing.HoldsStage || _stage.InAir)) return;
        ProbeLog.Write($"audio startle ({why})");
        _audioSwayActive = false;
        if (_stage.HasClip("wstartle"))
        {
            _stage.Play("wstartle", () => _stage.Idle(), 1.2, _stage.FacingRight);
            return;
        }
        _audioStartleTiltActive = true;
        double away = _stage.FacingRight ? -1 : 1;
        _stage.Wait(0.45, () =>
        {
            _audioStartleTiltActive = false;
            _stage.Tilt(0);
        }, p => _stage.Tilt(away * 9 * Math.Sin(p * Math.PI)));
    }

    // ---- the window the user works in ------------------------------------

    private void PollFollowWindow(double now)
    {
        var scale = Scale;
        nint fg = GetForegroundWindow();
        nint own = new WindowInteropHelper(_stage).Handle;
        Rect? bounds = fg != 0 && fg != own ? WindowGeometry.BoundsOf(fg, scale) : null;
        uint tick = Win32Signals.PollNonModifierKeyboardTick(now);
        bool input = tick != _followLastInputTick;
        _followLastInputTick = tick;
        // A perch or a text row is no bar: following leaves it for the window she is drawn to.
        bool eligible = FreeForCompanion && !_typing.HoldsStage && !_typing.IsInTypingQuietWindow(now) && !_wandOn
            && !_lineHopper.IsBusy;
        long? onWindow = _perch is { Kind: Surfaces.Kind.Window } p ? p.Window : null;
        if (_followWindowPlanner.Observe(now, bounds is null ? 0 : fg, bounds?.Width ?? 0, MainWindow.PetSizeDip, onWindow,
                input, eligible, MotionParams.FollowWindowDwellSeconds, MotionParams.FollowWindowCooldownSeconds)
            && bounds is { } b)
        {
            LogTypingNextActionIfNeeded("followWindow", now);
            TryFollowForegroundWindow(fg, b);
        }
    }

    // ---- a pause in writing ------------------------------------------------

    /// <summary>After a burst of writing and a pause, the pet comes to sit by the caret and look at it.</summary>
    private void PollWatchWriting(double now)
    {
        for (int i = 0; i < WatchKeyboardProbeVks.Length; i++)
            _watchKeyScratch[i] = (WatchKeyboardProbeVks[i], Win32Signals.IsDown(WatchKeyboardProbeVks[i]), false);
        bool keys = _watchKeyTracker.Observe(_watchKeyScratch);
        bool eligible = Free && _perch is null && !_typing.HoldsStage && !_typing.IsInTypingQuietWindow(now) && !_wandOn;
        if (!_watchWritingPlanner.Observe(now, keys, eligible, MotionParams.WatchWritingPauseSeconds, MotionParams.WatchWritingCooldownSeconds))
            return;
        var scale = Scale;
        nint fg = GetForegroundWindow();
        if (CaretDip(fg, scale) is not { } caret || WindowGeometry.BoundsOf(fg, scale) is not { } win
            || WatchWritingPlanner.ComputeWatchSpot(caret.Left, caret.Top, caret.Right, caret.Bottom, win.Left, win.Right, MainWindow.PetSizeDip) is not { } spot
            || _stage.FootY - spot.StandFootY > Surfaces.MaxJumpUp)
        {
            _watchWritingPlanner.RecordSkipped(now);
            return;
        }
        _watchWritingPlanner.CommitTriggered(now, MotionParams.WatchWritingCooldownSeconds);
        LogTypingNextActionIfNeeded("watchWriting", now);
        ProbeLog.Write($"watch writing at {spot.StandX:F0},{spot.StandFootY:F0}");
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        _stage.JumpTo(spot.StandX, spot.StandFootY, () =>
        {
            if (_desk.Epoch != epoch) return;
            _stage.Face(spot.FaceRight);
            _stage.Play(_stage.ResolveV5ClipId("act.lookaround", "lookaround") ?? "lookaround", () =>
            {
                if (_desk.Epoch != epoch) return;
                _desk.InSequence = false;
                var below = Surfaces.Below(_stage.FootX, _stage.FootY + 2, _f, Scale, _stage);
                _stage.FallTo(below.At.Y, () => OnLanded(below));
            });
        });
    }

    /// <summary>The text caret of <paramref name="hwnd"/>'s thread in DIPs; null without one, or in a password box.</summary>
    private static Rect? CaretDip(nint hwnd, double scale)
    {
        if (hwnd == 0) return null;
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        if (!GetGUIThreadInfo(GetWindowThreadProcessId(hwnd, out _), ref info) || info.Caret == 0) return null;
        bool? password = null;
        try { password = AutomationElement.FocusedElement?.Current.IsPassword; }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException) { }
        if (WatchWritingPlanner.ShouldSkipCaretForPassword(password, (GetWindowLong(info.Caret, GwlStyle) & EsPassword) != 0))
            return null;
        var tl = new POINT { X = info.CaretRect.Left, Y = info.CaretRect.Top };
        var br = new POINT { X = info.CaretRect.Right, Y = info.CaretRect.Bottom };
        if (!ClientToScreen(info.Caret, ref tl) || !ClientToScreen(info.Caret, ref br)) return null;
        double k = scale > 0 ? scale : 1;
        return new Rect(tl.X / k, tl.Y / k, Math.Max(1, br.X - tl.X) / k, Math.Max(1, br.Y - tl.Y) / k);
    }

    // ---- the cursor --------------------------------------------------------

    /// <summary>Watches the cursor; when it rests near a free pet and the gate opens, she walks over to stare at it.</summary>
    private void TickCursorPlay()
    {
        if (Win32Signals.CursorPosPx() is not var (px, py)) return;
        var now = _clock.Elapsed.TotalSeconds;
        var cursor = new Point(px / Scale, py / Scale);
        _cursor.Sample(now, cursor.X, cursor.Y, Win32Signals.PollNonModifierKeyboardTick(now));
        if (_cp != CursorPhase.Off)
        {
            StepCursorPlay(now, cursor);
            return;
        }
        var body = MainWindow.PetSizeDip;
        var screen = Screens.At(_stage.FootX, Scale);
        // The cursor must be on the pet's screen, within a few bodies of her and above her feet.
        bool near = screen.Contains(cursor) && Math.Abs(cursor.X - _stage.FootX) < 6 * body && cursor.Y < _stage.FootY;
        bool eligible = near && Free && _perch is null && !_typing.HoldsStage && !_typing.IsInTypingQuietWindow(now);
        if (!_cursorGate.Check(now, eligible, _cursor.CalmFor(now))) return;
        ProbeLog.Write($"cursor play: start{(_cpForced ? " (forced)" : "")} at {cursor.X:F0},{cursor.Y:F0}");
        _cpForced = false;
        LogTypingNextActionIfNeeded("cursorPlay", now);
        _cp = CursorPhase.Approach;
        _cpEpoch = _desk.Epoch;
        _chaseLeft = CursorPlayTargets.ChaseSteps(_rng);
        _desk.InSequence = true;
        _stage.WalkTo(CursorPlayTargets.StandX(_stage.FootX, cursor.X, body, screen.Left, screen.Right), () => BeginStare());
    }

    // ---- the wand ----------------------------------------------------------

    /// <summary>
    /// One wand poll: follow a low or middle wand along the surface she stands on and paw at it
    /// up close, climb toward a high one, and jump down when it goes below or past her perch.
    /// </summary>
    private void Chase(Point cursor)
    {
        if (_stage.InAir || _stage.IsInterrupting || _typing.HoldsStage || _typingWrapping || _stage.Dragging) return;
        if (CurrentWandSurface(cursor) is not { } surface) return;
        var body = MainWindow.PetSizeDip;
        var now = DateTime.Now;
        bool inGrace = now < _wandStandGraceUntil;
        FaceCursorForWand(cursor, body);
        if (surface.Kind != WandSurfaceKind.Floor
            && WandChasePlanner.ShouldJumpDownFromPerch(_stage.FootX, surface.Y, surface.MinX, surface.MaxX, surface.Walkable, cursor.X, cursor.Y, body))
        {
            var area = Screens.At(cursor.X, Scale);
            var landX = Math.Clamp(cursor.X, area.Left + body, area.Right - body);
            var below = Surfaces.Below(landX, surface.Y + 2, _f, Scale, _stage);
            if (surface.Kind == WandSurfaceKind.Window) ClearPerch();
            _stage.JumpTo(below.At.X, below.At.Y, () => { OnLanded(below); ReturnToIdleAfterWandTransition(); });
            return;
        }
        if (WandChasePlanner.ClassifyHeight(surface.Y, cursor.Y, body) == WandHeightTier.High
            && FindWandClimbTarget(cursor, surface) is var (spot, takeoffX))
        {
            if (surface.Walkable && Math.Abs(_stage.FootX - takeoffX) > body * 0.3)
                _stage.WalkTo(takeoffX, null, false);
            else
                _stage.JumpTo(spot.At.X, spot.At.Y, () => FinishWandClimb(spot), toWindow: spot.Kind == Surfaces.Kind.Window);
            return;
        }
        if (surface.Walkable)
        {
            var standX = Math.Clamp(CursorPlayTargets.StandX(_stage.FootX, cursor.X, body), surface.MinX, surface.MaxX);
            if (Math.Abs(standX - _stage.FootX) > body * 0.35)
            {
                if (_stage.IsWalking) _stage.RetargetWalk(standX);
                else if (!_stage.Busy || CanSettleForWand(inGrace)) _stage.WalkTo(standX, null, false);
                return;
            }
        }
        if (_stage.IsWalking)
        {
            if (CanSettleForWand(inGrace)) SitDownAfterWandStand(now);
            return;
        }
        // Within reach: a paw swipe at a low or middle wand every few seconds.
        if (!_stage.Busy && now - _lastPounce > TimeSpan.FromSeconds(2.5)
            && Math.Abs(cursor.X - _stage.FootX) < body
            && WandChasePlanner.ClassifyHeight(surface.Y, cursor.Y, body) != WandHeightTier.High
            && _stage.ResolveV5ClipId("act.pat", "po") is { } paw && _stage.HasClip(paw))
        {
            _lastPounce = now;
            _stage.Play(paw, () => _stage.Idle());
        }
    }
}
