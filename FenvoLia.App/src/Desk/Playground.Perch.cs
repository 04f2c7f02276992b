using System.Windows;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// The window perch while it lasts: riding the window as it moves, hanging from its edge while it
/// is dragged, climbing back or dropping off, and the slow watch that ends the stay.
/// </summary>
internal sealed partial class Playground
{
    // True while the perched window is being moved; the desk holds its ghosting off meanwhile.
    private bool _wandDraggingPerch;

    private bool IsPerchedOnWindowForSceneManifest() => _perch is { Kind: Surfaces.Kind.Window };

    private void OnPerchLocationChanged() => ObservePerchedWindowLocation(cooperative: true);

    /// <summary>
    /// Falls off the perch (window gone, shaken, dropped for the wand) onto whatever is below.
    /// With <paramref name="tuck"/> she settles in where she lands (a window below becomes the new
    /// perch); without it she only lands. <paramref name="yank"/> marks a shake-off, which falls
    /// with the startled run.
    /// </summary>
    private void Drop(string why, bool tuck = true, bool yank = false)
    {
        ProbeLog.Write($"perch drop ({why}{(yank ? ", yanked" : "")})");
        if (yank) WindowShaken?.Invoke(_stage.FootX, _stage.FootY);
        _minimizePauseGen++;
        _minimizePauseActive = false;
        ClearPerch();
        if (_lineHopper.IsRowPerched) _lineHopper.Cancel(landOnTop: false);
        _stage.Tilt(0);
        var landed = Surfaces.Below(_stage.FootX, _stage.FootY + 2, _f, Scale, _stage);
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        _stage.FallTo(landed.At.Y, () =>
        {
            if (_desk.Epoch != epoch) return;
            _desk.InSequence = false;
            if (tuck) OnLanded(landed);
            else _stage.Idle();
        }, fromStartle: yank);
    }

    /// <summary>The slow perch watch: the window gone, a hang to end, a stay run out, a paw at the edge.</summary>
    private void WatchPerch()
    {
        if (_perch is not { } p) { _perchWatch.Stop(); return; }
        if (_stage.Dragging || _minimizePauseActive) return;
        if (WindowGeometry.BoundsOf(p.Window, Scale) is not { } b)
        {
            // A window cloaked on another desktop keeps the typing pet where it is.
            if (!(_typing.HoldsStage && WindowGeometry.IsCloakedOnOtherDesktop(p.Window)))
                HandlePerchWindowLost(p);
            return;
        }
        // Moves arrive through the hook; this catches any it missed.
        if (b != _perchBounds) ObservePerchedWindowLocation(cooperative: false);
        if (_perch is null) return;
        var now = _clock.Elapsed.TotalSeconds;
        if (_perchHang == PerchHangState.Hanging) { TickPerchHang(now); return; }
        if (_perchHang == PerchHangState.Climbing || _typing.HoldsStage || _wandOn) return;
        if (_stage.Busy || _desk.InSequence || _desk.Sleeping || _perchSlept || _lineHopper.IsBusy) return;
        if (DateTime.Now - _perchSince > _perchMax)
        {
            LeavePerch();
            return;
        }
        if (DateTime.Now >= _nextPaw)
        {
            _nextPaw = DateTime.Now + TimeSpan.FromSeconds(_rng.Next(20, 41));
            PawEdge();
        }
    }

    /// <summary>
    /// The perched window moved: follow it, start hanging when the user drags it, and drop off
    /// when it is shaken. <paramref name="cooperative"/> moves come from the location hook.
    /// </summary>
    private void ObservePerchedWindowLocation(bool cooperative)
    {
        if (_perch is not { } p || WindowGeometry.BoundsOf(p.Window, Scale) is not { } b) return;
        double dx = b.Left - _perchBounds.Left, dy = b.Top - _perchBounds.Top;
        var old = _perchBounds;
        _perchBounds = b;
        if (dx == 0 && dy == 0) return;
        var now = _clock.Elapsed.TotalSeconds;
        double dt = _perchLastPollAt > 0 ? Math.Max(0.001, now - _perchLastPollAt) : 1.0 / 60;
        _perchLastPollAt = now;
        _perchLastMoveAt = now;
        RecordPerchDragDiag(dt);
        if (_perchShake.Observe(now, dx, dy, dt) && _perchShake.IsSustainedShake)
        {
            Drop(cooperative ? "shaken" : "shaken-poll", yank: true);
            return;
        }
        _wandDraggingPerch = true;
        // A settled pet keeps the foot's current place on the window as the one to follow.
        if (_perchSpring.IsSettled && !_stage.IsWalking && !_stage.InAir)
        {
            _perchTargetOffsetX = _stage.FootX - old.Left;
            _perchSpring.SnapTo(_stage.FootX, _stage.FootY);
        }
        var body = MainWindow.PetSizeDip;
        var workTop = Screens.At(_stage.FootX, Scale).Top;
        if (_perchHang == PerchHangState.Perched && !_typing.HoldsStage && !_wandOn)
        {
            _perchDragAccum += Math.Abs(dx) + Math.Abs(dy);
            if (WandChasePlanner.ShouldStartHangOnDrag(_perchDragAccum, WandChasePlanner.HasClimbHeadroom(b.Top, workTop, body)))
                StartPerchHang(now);
        }
        else if (_perchHang == PerchHangState.Climbing
                 && WandChasePlanner.ShouldInterruptClimbOnDrag(dx, dy, _perchClimbOrigin.X, _perchClimbOrigin.Y, b.Left, b.Top))
        {
            ProbeLog.Write("perch climb interrupted by drag -> hang");
            StartPerchHang(now);
        }
        _perchFollowActive = true;
        _perchSpring.SetTarget(b.Left + _perchTargetOffsetX, b.Top);
        _stage.EnsureRendering();
    }

    private void StartPerchHang(double now)
    {
        _perchHang = PerchHangState.Hanging;
        _perchHangStartedAt = now;
        _perchHangEpoch++;
        _desk.CancelAutonomous();
        _stage.StopMotion();
        var loop = ActiveHangLoopClipId();
        int epoch = _perchHangEpoch;
        // The hang clip replays until the hang ends or a newer transition takes over.
        void Hang()
        {
            if (_perchHang == PerchHangState.Hanging && _perchHangEpoch == epoch)
                _stage.Play(loop!, Hang, 1.0, facingRight: _stage.FacingRight, level: InterruptLevel.Physical);
        }
        if (loop is not null && _stage.HasClip(loop))
        {
            _stage.WarmWholeClip(loop);
            Hang();
        }
        ProbeLog.Write($"perch hang ({loop}) after {_perchDragAccum:F0} dip of drag");
    }

    /// <summary>Once the window has held still: climb back up over the edge, or let go.</summary>
    private void TickPerchHang(double now)
    {
        var settled = now - _perchLastMoveAt;
        var total = now - _perchHangStartedAt;
        var body = MainWindow.PetSizeDip;
        var workTop = Screens.At(_stage.FootX, Scale).Top;
        var climb = ActiveHangClimbClipId();
        if (climb is not null && _stage.HasClip(climb)
            && WandChasePlanner.ShouldClimbUp(settled, total, _perchBounds.Top, workTop, body))
        {
            _perchHang = PerchHangState.Climbing;
            _perchClimbOrigin = new Point(_perchBounds.Left, _perchBounds.Top);
            int epoch = ++_perchHangEpoch;
            ProbeLog.Write($"perch hang -> climb back ({climb})");
            _stage.Play(climb, () =>
            {
                if (_perchHangEpoch != epoch) return;
                FinishExitPerchHangToSit("climbed");
            }, facingRight: _stage.FacingRight, level: InterruptLevel.Physical);
        }
        else if (WandChasePlanner.ShouldDropFromHang(settled, total, _perchBounds.Top, workTop, body)
                 || settled >= WandChasePlanner.HangSettleSeconds && (climb is null || !_stage.HasClip(climb)))
        {
            Drop("hang let go");
        }
    }

    /// <summary>One render frame of riding the moving window: the spring eases the foot after it.</summary>
    private void StepPerchFollowRenderTick(double dt)
    {
        if (_perch is null || _stage.Dragging) return;
        bool moving = _perchSpring.Step(dt, allowTilt: _perchHang == PerchHangState.Perched);
        if ((moving || _perchFollowActive) && !_stage.IsWalking && !_stage.InAir)
        {
            _stage.MoveFoot(_perchSpring.X, _perchSpring.Y);
            if (_perchHang == PerchHangState.Perched) _stage.Tilt(_perchSpring.TiltDegrees);
        }
        if (!moving && _clock.Elapsed.TotalSeconds - _perchLastMoveAt > 0.35)
        {
            if (_wandDraggingPerch) FlushPerchDragDiag("settled");
            _perchFollowActive = false;
            _wandDraggingPerch = false;
            _perchDragAccum = 0;
        }
    }

    private void RecordPerchDragDiag(double dt)
    {
        if (double.IsNaN(_diagPerchDragWindowStart)) _diagPerchDragWindowStart = _clock.Elapsed.TotalSeconds;
        if (_diagPerchDragCount < _diagPerchDragMs.Length) _diagPerchDragMs[_diagPerchDragCount++] = dt * 1000.0;
    }

    /// <summary>Logs how often the perched window's moves arrived during the drag (dev builds), then starts over.</summary>
    private void FlushPerchDragDiag(string reason)
    {
        int n = _diagPerchDragCount;
        if (n > 0 && _devCommands)
        {
            Array.Sort(_diagPerchDragMs, 0, n);
            double span = _clock.Elapsed.TotalSeconds - _diagPerchDragWindowStart;
            ProbeLog.Write($"perch-diag ({reason}): moves={n} over {span:F1}s p95={_diagPerchDragMs[(int)((n - 1) * 0.95)]:F1}ms max={_diagPerchDragMs[n - 1]:F1}ms");
        }
        _diagPerchDragCount = 0;
        _diagPerchDragWindowStart = double.NaN;
    }
}
