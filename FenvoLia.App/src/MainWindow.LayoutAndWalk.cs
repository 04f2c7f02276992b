/*
 * Sizes the pet window and its canvas to the largest extent of the current clip, the props, a
 * fixed list of clips and some minimums based on pet size, so that the clip anchor sits at the
 * canvas's horizontal center and the foot line sits at a set height. It then places the pet image,
 * props, typing layers and ground shadow on that anchor and moves the window so the anchor lands
 * on FootX/FootY. LayoutClip stores the anchor in _canvasAnchor, and PlaceWindow reads it together
 * with _landingLiftDip. Shadow visibility is only a target that StepSmoothShadow eases toward on
 * each step. The walk and jump entry points first try posture reversal or an interrupt exit, which
 * re-enter the core method with reversal disabled. They then stop motion, keep
 * _pendingTransitionEndShiftDip across StopMotion, and start the chosen clip.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using FenvoLia.App.Desk;
using FenvoLia.App.Platform;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;
using FenvoLia.Core.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace FenvoLia.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns early unless a clip is loaded and either sprite frames or a frame bitmap is present.
    /// Each extent is a maximum over the current clip, the props clip and every listed clip, so the
    /// canvas size changes only when the current clip is larger than all of them.
    /// </summary>
    private void LayoutClip()
    {
        bool spriteMode = _spriteFrames != null;
        // Sprite mode needs no bitmap, but the frame path needs _mf.Bitmap.
        if (_clip == null || (!spriteMode && _mf?.Bitmap == null)) return;

        double d = Dip;
        // w and h are the image's unscaled DIP size, while the extents below are multiplied by
        // MaxCanvasScale to leave headroom for the scale transform.
        double w = _clip.Width * d, h = _clip.Height * d;

        // Window is sized so the anchor is at its horizontal center and the foot line at Height.
        double halfW = Math.Max(_clip.AnchorX, _clip.Width - _clip.AnchorX) * d * MaxCanvasScale;
        double footAboveFloor = _clip.FootY * d * MaxCanvasScale;
        // Max(0, …) guards against a foot line below the clip's bottom edge, and the +4 adds a
        // small margin under the body.
        double belowFootBody = Math.Max(0, _clip.Height - _clip.FootY) * d * MaxCanvasScale + 4;
        // The "k2" clip supplies the props extents, and only while props are shown.
        var propInfo = _propsShown ? Clips["k2"] : null;
        if (propInfo != null)
        {
            halfW = Math.Max(halfW, Math.Max(propInfo.AnchorX, propInfo.Width - propInfo.AnchorX) * d * MaxCanvasScale);
            footAboveFloor = Math.Max(footAboveFloor, propInfo.FootY * d * MaxCanvasScale);
            belowFootBody = Math.Max(belowFootBody, Math.Max(0, propInfo.Height - propInfo.FootY) * d * MaxCanvasScale + 4);
        }
        foreach (string layoutClip in new[]
                 {
                     "slowblink",
                     "wl",
                     "walk",
                     "sittostand",
                     "standtosit",
                     "t5",
                     "j0h",
                     "j0m",
                     "j0a",
                     "j0b",
                     "j1",
                     "j2",
                     "j3",
                     "j3s",
                     "fallair",
                     "fallland",
                     "j06f",
                     "j02l",

                     "wh",
                     "wc",
                     "idle.sit.a",
                     "loco.walkR",
                     "loco.trotR",
                     "tr.sitToStandR",
                     "tr.standRToSit",
                     "tr.standLToSit",
                     "tr.sitToCrouch",
                     "jump.up.s",
                     "jump.up.m",
                     "jump.up.l",
                     "jump.big",
                     "jump.down.s",
                     "jump.down.m",
                     "jump.down.l",
                     "fall.air",
                     "fall.land",
                     // v5 typing states
                     "k1", "k2", "k3", "k4", "k5", "ka1", "ka5", "kb1", "kb5", "kc1", "kc5"
                 })
        {
            var layoutInfo = Clips[layoutClip];
            // An unknown clip id returns null and adds nothing to the extents.
            if (layoutInfo == null) continue; // clip absent

            halfW = Math.Max(halfW, Math.Max(layoutInfo.AnchorX, layoutInfo.Width - layoutInfo.AnchorX) * d * MaxCanvasScale);
            footAboveFloor = Math.Max(footAboveFloor, layoutInfo.FootY * d * MaxCanvasScale);
            belowFootBody = Math.Max(belowFootBody, Math.Max(0, layoutInfo.Height - layoutInfo.FootY) * d * MaxCanvasScale + 4);
        }
        // These are floors based on pet size. With PetSizeDip 100, petLogical is 118, giving halfW
        // ≥ 76.7, footAboveFloor ≥ 120.36 and belowFootBody ≥ 25.96.
        double petLogical = PetSizeDip * 1.18;
        halfW = Math.Max(halfW, petLogical * 0.65);
        footAboveFloor = Math.Max(footAboveFloor, petLogical * 1.02);
        belowFootBody = Math.Max(belowFootBody, petLogical * 0.22);

        // Typing overlay: leave room below the foot line for the props.
        if (_typingOverlay)
            belowFootBody = Math.Max(belowFootBody, (TypingPropsDepthDip() * MaxCanvasScale) + 4);

        // Only PetCanvas stays visible, and the video and placeholder surfaces are collapsed.
        Placeholder.Visibility = Visibility.Collapsed;
        Video.Visibility = Visibility.Collapsed;
        VideoStage.Visibility = Visibility.Collapsed;
        PetCanvas.Visibility = Visibility.Visible;

        // Canvas and window are sized to the content bounds.
        double canvasW = halfW * 2;
        double canvasH = footAboveFloor + belowFootBody;
        // The 0.01 tolerance skips writes that would not change the size, which would otherwise
        // start needless WPF layout passes.
        if (Math.Abs(PetCanvas.Width - canvasW) > 0.01) PetCanvas.Width = canvasW;
        if (Math.Abs(PetCanvas.Height - canvasH) > 0.01) PetCanvas.Height = canvasH;

        if (spriteMode)
        {
            // _spritePos is clamped into the frame array, so an index past either end shows the
            // first or last frame.
            var sprite = _spriteFrames![Math.Clamp(_spritePos, 0, _spriteFrames.Length - 1)];
            if (!ReferenceEquals(PetImage.Source, sprite)) PetImage.Source = sprite;
            // Sprite frames are drawn without an effect, unlike the bitmap path, which needs
            // StackedAlphaEffect.
            if (PetImage.Effect != null) PetImage.Effect = null;
            PetImage.Width = w;
            PetImage.Height = h;
            // Left and top offsets put the clip's anchor pixel at (halfW, footAboveFloor), the
            // point PlaceWindow maps to the foot position.
            Canvas.SetLeft(PetImage, halfW - _clip.AnchorX * d);
            Canvas.SetTop(PetImage, footAboveFloor - _clip.FootY * d);
            // The origin is expressed as fractions of the image size, so mirroring and scaling
            // pivot on the anchor and foot line.
            PetImage.RenderTransformOrigin = new Point(_clip.AnchorX / _clip.Width, _clip.FootY / _clip.Height);
            // Records the clip geometry this sprite layout was built for, and the bitmap path
            // clears the ready flag.
            _spriteLayoutReady = true;
            _spriteLayoutW = _clip.Width;
            _spriteLayoutH = _clip.Height;
            _spriteLayoutAx = _clip.AnchorX;
            _spriteLayoutFy = _clip.FootY;
        }
        else
        {
            if (!ReferenceEquals(PetImage.Source, _mf!.Bitmap)) PetImage.Source = _mf.Bitmap;
            if (PetImage.Effect == null) PetImage.Effect = new StackedAlphaEffect();
            PetImage.Width = w;
            // The bitmap image is laid out at twice the clip height, so the origin's y fraction
            // divides FootY by the doubled height to keep the pivot on the foot line.
            PetImage.Height = h * 2;
            Canvas.SetLeft(PetImage, halfW - _clip.AnchorX * d);
            Canvas.SetTop(PetImage, footAboveFloor - _clip.FootY * d);
            PetImage.RenderTransformOrigin = new Point(_clip.AnchorX / _clip.Width, _clip.FootY / (_clip.Height * 2));
            _spriteLayoutReady = false;
        }

        // Props: a single still image placed on the same anchor.
        if (propInfo != null)
        {
            // Props use unscaled DIP size and an identity transform, so they take no mirroring or
            // scaling from the body's transform group.
            PropsImage.Width = propInfo.Width * d;
            PropsImage.Height = propInfo.Height * d;
            Canvas.SetLeft(PropsImage, halfW - propInfo.AnchorX * d);
            Canvas.SetTop(PropsImage, footAboveFloor - propInfo.FootY * d);
            PropsImage.RenderTransformOrigin = new Point(propInfo.AnchorX / propInfo.Width, propInfo.FootY / propInfo.Height);
            PropsImage.RenderTransform = Transform.Identity;
        }

        // Place the window so that, in screen coords, the anchor x is at halfW and the foot y at footAboveFloor.
        _canvasAnchor = new Point(halfW, footAboveFloor);

        // Lay out the active typing sub-layers.
        string? activeSet = _typingLayersActiveClipId;
        if (activeSet != null)
        {
            // Sub-layers are laid out only when an active typing clip id is set and the layer set
            // for it is found.
            var layerSet = TypingLayers()?.GetSet(activeSet);
            if (layerSet != null) LayoutTypingSubLayers(_clip, layerSet);
        }

        // Position the ground shadow independent of sprite dimensions/mirroring!
        Canvas.SetLeft(PetShadow, halfW - PetShadow.Width * 0.5);
        Canvas.SetTop(PetShadow, footAboveFloor - PetShadow.Height * 0.55);
        UpdatePetShadow();

        // A NaN Width or Height means no explicit size has been set yet, which also counts as a
        // change.
        bool sizeChanged = double.IsNaN(Width) || double.IsNaN(Height) || Math.Abs(Width - canvasW) > 0.01 || Math.Abs(Height - canvasH) > 0.01;
        if (sizeChanged)
        {
            // Content-based sizing is switched off so the explicit canvas size holds. Clearing
            // _hasLastWinPhys makes the next PlaceWindow write a position even when the physical
            // coordinates match the last write.
            SizeToContent = SizeToContent.Manual;
            Width = canvasW;
            Height = canvasH;
            _hasLastWinPhys = false;
        }

        // Reapply the current frame's transform.
        int curFrame = spriteMode ? _spriteShownFrame : _mf!.ShownFrame;
        // A negative shown frame is clamped to 0 before the mirror and scale are reapplied.
        ApplyFrameTransform(Math.Max(0, curFrame));

        // PlaceWindow runs after the resize so it uses the new _canvasAnchor.
        PlaceWindow();

        // A resized typing overlay is kept above the taskbar.
        if (_typingOverlay && sizeChanged)
            EnsureAboveTaskbar(false);
    }

    /// <summary>
    /// Only sets a target opacity and starts settling, and StepSmoothShadow performs the fade. A
    /// hidden pet is the exception: its shadow snaps to 0 and is collapsed at once.
    /// </summary>
    private void UpdatePetShadow()
    {
        string currentClip = ActiveClipId;
        // Whether the landing shadow is hidden depends on the clip id, the clip's touchdown frame
        // and the current frame.
        bool fallLand = FenvoLia.Core.Motion.JumpGeometry.ShouldHideFallLandShadow(
            currentClip, _clip?.TouchdownFrame, CurrentFrame);

        bool shouldBeInvisible = !_petVisible || _dragging || _simulatedPick || _air || _guided != null || fallLand;
        if (!shouldBeInvisible)
        {
            // These hanging, wall and airborne clips never show a ground shadow.
            shouldBeInvisible = currentClip
                is "wh" or "wc"
                or "hang.loop" or "hang.drop" or "hang.climb"
                or "j02" or "j06" or "j06f"
                or "fallair" or "fall.air";
        }

        double targetOpacity = shouldBeInvisible ? 0.0 : 1.0;
        if (Math.Abs(_shadowTargetOpacity - targetOpacity) > 1e-3)
        {
            _shadowTargetOpacity = targetOpacity;
            _shadowSettling = true;
            // The shadow is made visible before the fade-in starts so the fade can be seen, and
            // rendering is kicked only while the pet is visible.
            if (!shouldBeInvisible && PetShadow.Visibility != Visibility.Visible)
                PetShadow.Visibility = Visibility.Visible;
            if (_petVisible) EnsureRendering();
        }

        // A hidden pet skips the easing entirely and overrides any target just set.
        if (!_petVisible)
        {
            _shadowOpacity = 0.0;
            _shadowSettling = false;
            PetShadow.Opacity = 0.0;
            if (PetShadow.Visibility != Visibility.Collapsed) PetShadow.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Runs a frame-rate-independent exponential ease in which dt is converted to 60 fps frames,
    /// clamped to 0.1–6. At dt = 1/60, alpha is 0.22, so a fade from 0 reaches 0.22 in one step. At
    /// dt = 0.1, frames clamp to 6 and alpha is 1 − 0.78^6 ≈ 0.775. The value snaps to the target
    /// within 0.015, which ends settling.
    /// </summary>
    private void StepSmoothShadow(double dt)
    {
        if (!_shadowSettling) return;

        double frame = Math.Clamp(dt * 60.0, 0.1, 6.0);
        double alpha = 1.0 - Math.Pow(0.78, frame);

        _shadowOpacity += (_shadowTargetOpacity - _shadowOpacity) * alpha;
        if (Math.Abs(_shadowTargetOpacity - _shadowOpacity) < 0.015)
        {
            _shadowOpacity = _shadowTargetOpacity;
            _shadowSettling = false;
        }

        PetShadow.Opacity = _shadowOpacity;
        // Near-zero opacity collapses the shadow rather than leaving an invisible element visible.
        var shadowVis = _shadowOpacity <= 0.01 ? Visibility.Collapsed : Visibility.Visible;
        if (PetShadow.Visibility != shadowVis) PetShadow.Visibility = shadowVis;
    }

    // Sets the body tilt, clamped to ±4 degrees.
    public void Tilt(double degrees)
    {
        _petTilt.Angle = Math.Clamp(degrees, -4.0, 4.0);
    }


    /// Apply the per-frame horizontal mirror and scale to the pet's transform group.
    private void ApplyFrameTransform(int frame)
    {
        // A negative ScaleX mirrors the image. The transform group is built once in the order
        // scale, breath, squash, tilt, and every later call only mutates the shared instances.
        if (_clip == null) return;
        // Example: a clip that natively faces left gives nativeMirrored false, so FacingRight true
        // yields true and mirrors the image, unless EffectiveMirrorHorizontal changes it for
        // frames around MirrorSwapFrame.
        bool nativeMirrored = !_clip.NativeFacingLeft;
        int mirrorSwap = PostureTransitionRouter.EffectiveMirrorHorizontal(
            FacingRight != nativeMirrored,
            frame,
            _clip.MirrorSwapFrame) ? -1 : 1;

        double baseScale = _clip.ScaleAt(frame);

        _petScale.ScaleX = mirrorSwap * baseScale;
        _petScale.ScaleY = baseScale;

        if (_petTransform == null)
        {
            _petTransform = new TransformGroup();
            _petTransform.Children.Add(_petScale);
            _petTransform.Children.Add(_petBreath);
            _petTransform.Children.Add(_petSquash);
            _petTransform.Children.Add(_petTilt);
            PetImage.RenderTransform = _petTransform;
        }

        // Keep the tail and head layers on the body transform.
        if (TypingTailImage.Visibility == Visibility.Visible && TypingTailImage.RenderTransform != _petTransform)
            TypingTailImage.RenderTransform = _petTransform;
        if (TypingHeadImage.Visibility == Visibility.Visible && TypingHeadImage.RenderTransform != _petTransform)
            TypingHeadImage.RenderTransform = _petTransform;

        SyncLivingBreath();
    }

    /// <summary>
    /// Converts the clip's per-frame lift from pixels to DIP, ignoring values that are not
    /// positive. Changes of 0.1 DIP or less are skipped so small jitters do not move the window.
    /// </summary>
    private void UpdateLandingFloorLift(int frame)
    {
        double clampLiftDip = _clip?.LandingFloorClampLiftPx(frame) ?? 0.0;
        double liftDip = clampLiftDip > 0 ? clampLiftDip * Dip : 0.0;
        if (Math.Abs(liftDip - _landingLiftDip) <= 0.1) return;
        _landingLiftDip = liftDip;
        PlaceWindow();
    }

    /// <summary>
    /// The window's top-left is the foot position minus the canvas anchor, minus any landing lift.
    /// For example, FootX 500 with an anchor x of 80 gives a left edge of 420 DIP.
    /// </summary>
    private void PlaceWindow()
    {
        if (_clip == null) return;
        double pivotLeftDip = FootX - _canvasAnchor.X;
        double pivotTopDip = FootY - _canvasAnchor.Y - _landingLiftDip;
        var hwndPlace = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Once a window handle exists, the DIP position is scaled to physical pixels and moved
        // with SetWindowPos without resizing, reordering or activating. Before that, Left and Top
        // are set in DIP.
        if (hwndPlace != IntPtr.Zero)
        {
            double scale = Screens.Scale(this);
            int physX = (int)Math.Round(pivotLeftDip * scale);
            int physY = (int)Math.Round(pivotTopDip * scale);
            // Skip writes that don't change the physical position.
            if (!_hasLastWinPhys || physX != _lastWinPhysX || physY != _lastWinPhysY)
            {
                _hasLastWinPhys = true;
                _lastWinPhysX = physX;
                _lastWinPhysY = physY;
                SetWindowPos(hwndPlace, IntPtr.Zero, physX, physY, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
            }
        }
        else
        {
            if (double.IsNaN(Left) || Math.Abs(Left - pivotLeftDip) > 0.01) Left = pivotLeftDip;
            if (double.IsNaN(Top) || Math.Abs(Top - pivotTopDip) > 0.01) Top = pivotTopDip;
        }
        // The shadow and StageVisualChanged listeners are updated on every call, even when the
        // physical write was skipped.
        UpdatePetShadow();
        StageVisualChanged?.Invoke();
    }

    public void MoveFoot(double x, double y)
    {
        // A direct move cancels any foot ease in progress, and a drag hides the typing props.
        _footEaseActive = false;
        if (Dragging && _propsShown)
        {
            HideTypingProps();
        }
        FootX = x;
        FootY = y;
        PlaceWindow();
    }

    public void MoveFootSmooth(double targetX, double targetY, double durationSeconds = 0.22)
    {
        if (Dragging && _propsShown)
        {
            HideTypingProps();
        }
        // When both axes are within 0.5 DIP of the target, the foot moves directly instead of
        // easing.
        if (Math.Abs(targetX - FootX) < 0.5 && Math.Abs(targetY - FootY) < 0.5)
        {
            MoveFoot(targetX, targetY);
            return;
        }

        _footEaseFrom = new Point(FootX, FootY);
        _footEaseTo = new Point(targetX, targetY);
        _footEaseElapsed = 0.0;
        // Durations are floored at 0.05 s. The ease state is read on later render steps, which
        // EnsureRendering starts.
        _footEaseDur = Math.Max(0.05, durationSeconds);
        _footEaseActive = true;
        _lastStep = DateTime.UtcNow;
        EnsureRendering();
    }

    // ---- locomotion plays ----

    /// <param name="bottomAlign">End with the foot on the bottom of the work area at the target.</param>
    /// <param name="allowNonIdle">Walk even when she is sitting in an interrupt that is still winding down.</param>
    /// <param name="run">Run (trot) the whole way instead of walking short distances.</param>
    public void WalkTo(double targetX, Action? done = null, bool sitAtEnd = true, bool standFirst = true,
                       bool? endFacingRight = null, double? targetY = null, bool bottomAlign = false, bool allowNonIdle = false,
                       bool run = false)
    {
        // bottomAlign replaces any given targetY with the bottom of the screen area found at the
        // clamped target x.
        if (bottomAlign) targetY = Screens.At(ClampSafeFootX(targetX), Screens.Scale(this)).Bottom;
        WalkToCore(targetX, done, sitAtEnd, standFirst, endFacingRight, targetY, allowSitReversal: true, allowNonIdle, run);
    }

    /// <summary>
    /// allowSitReversal is true only on the first entry, and callbacks re-enter with it false, so
    /// the reversal and interrupt branches run at most once per request.
    /// </summary>
    private void WalkToCore(double targetX, Action? done, bool sitAtEnd, bool standFirst,
                            bool? endFacingRight, double? targetY, bool allowSitReversal, bool allowNonIdle = false,
                            bool run = false)
    {
        targetX = ClampSafeFootX(targetX);
        // A queued clip takes precedence over the playing one when deciding whether she is
        // sitting.
        string? id = _pending?.Clip.Id ?? _clip?.Id;
        bool sitting = id is "standtosit" or "t5" or "tr.standRToSit" or "tr.standLToSit";
        // The pending transition end shift is included so that direction is judged from where she
        // will stand. Within 0.5 DIP, the current facing is kept.
        double effectiveFootX = ClampSafeFootX(FootX + _pendingTransitionEndShiftDip);
        double dx = Math.Abs(targetX - effectiveFootX);
        bool walkedRight = dx > 0.5 ? targetX > effectiveFootX : FacingRight;

        // A sit that is mid-interrupt drops the walk request entirely, unless the walk is allowed
        // while she is not idle.
        if (allowSitReversal && sitting && IsInterrupting && !allowNonIdle)
        {
            return;
        }
        if (allowSitReversal && standFirst && sitting)
        {
            // After the sit is reversed, the walk restarts with reversal disabled. allowNonIdle is
            // omitted here, but it matters only while reversal is allowed.
            ReversePostureTransition(finalSittingClip => WalkToCore(targetX, done, sitAtEnd, standFirst,
                endFacingRight, targetY, allowSitReversal: false, run: run), false);
            return;
        }
        // An ambient clip is exited first when InterruptToExit accepts the request. If it refuses,
        // the walk continues below.
        if (allowSitReversal && !IsIdleLoop && !IsWalking && !InAir && !IsInterrupting && !sitting
            && InterruptPlanner.IsInterruptibleAmbientClip(id)
            && InterruptToExit(InterruptLevel.System, () => WalkToCore(targetX, done, sitAtEnd, standFirst,
                endFacingRight, targetY, allowSitReversal: false, run: run)))
        {
            return;
        }

        // The pending shift is saved and restored around StopMotion so it survives the stop.
        double priorEndShift = _pendingTransitionEndShiftDip;
        StopMotion();
        _pendingTransitionEndShiftDip = priorEndShift;
        _pendingStandWalkTarget = null;
        _pendingStandWalkDone = null;
        var walkOut = Clips.PreferredWalkClip;
        string defaultWalkId = walkOut?.Id ?? "walk";
        // Trotting is used only when run is requested and the run clip exists, otherwise the
        // preferred walk clip or "walk" is used.
        string runClipId = MotionLibrarySwitch.IsV5 && HasClip("loco.trotR")
            ? "loco.trotR"
            : "run";
        var runInfo = Clips[runClipId];
        if (run && runInfo != null) walkOut = runInfo;
        // Stand up first unless already walking or the sit is still being reversed.
        bool effectiveStandFirst = standFirst && !ClipIndex.IsWalkClipId(id)
                                   && (!sitting || !allowSitReversal)
                                   && (Clips["tr.sitToStandR"] != null
                                       || Clips["sittostand"] != null);

        // The target and callback are stored while standing up, and RetargetWalk overwrites these
        // fields if it is called during a stand-up clip.
        if (effectiveStandFirst)
        {
            _pendingStandWalkTarget = targetX;
            _pendingStandWalkDone = done;
            PlayStandUp(walkedRight, () =>
            {
                StartWalk(walkOut, runInfo, defaultWalkId, runClipId, targetX, done, sitAtEnd, endFacingRight, targetY);
            });
            return;
        }
        // Facing is set only for a real distance, so a walk in place keeps the current direction.
        if (dx > 0.5) Face(walkedRight);
        StartWalk(walkOut, runInfo, defaultWalkId, runClipId, targetX, done, sitAtEnd, endFacingRight, targetY);

    }

    /// <summary>
    /// During a stand-up clip this only records the new target. If no walk is active it starts one
    /// without a sit at the end. Otherwise it updates the target and may switch gait.
    /// </summary>
    public void RetargetWalk(double targetX, Action? done = null)
    {
        targetX = ClampSafeFootX(targetX);
        var activeClip = _pending?.Clip ?? _clip;
        string? activeWalkId = activeClip?.Id;
        if (activeWalkId is "sittostand" or "tr.sitToStandR")
        {
            _pendingStandWalkTarget = targetX;
            _pendingStandWalkDone = done;
            return;
        }
        if (double.IsNaN(_walkTarget) || !ClipIndex.IsWalkClipId(activeWalkId))
        {
            WalkTo(targetX, done, sitAtEnd: false);
            return;
        }
        double distance = Math.Abs(targetX - FootX);
        _walkTarget = targetX;
        _walkDone = done;
        // Within 1 DIP the target and callback are updated, but facing and rate are left as they
        // are.
        if (distance <= 1.0)
        {
            return;
        }

        bool righter = FenvoLia.Core.Motion.TypingSpot.ResolveRetargetFacing(FootX, targetX, FacingRight, deadzoneDip: 1.0);
        Face(righter);

        var updatedClip = activeClip!;
        string runClipId = MotionLibrarySwitch.IsV5 && HasClip("loco.trotR") ? "loco.trotR" : "run";
        var runInfo = Clips[runClipId];
        // Gait switching uses hysteresis. With PetSizeDip 100, a walk switches to the run at 250
        // DIP or more, a run switches back under 150, and between the two the current gait is
        // kept.
        if (runInfo != null && activeWalkId != runClipId && distance >= PetSizeDip * 2.5)
        {
            updatedClip = runInfo;
        }
        else if (runInfo != null && activeWalkId == runClipId && distance < PetSizeDip * 1.5)
        {
            updatedClip = Clips.PreferredWalkClip ?? activeClip!;
        }

        var walk = updatedClip.Walk;
        if (walk != null)
        {
            var (walkCycleMult, walkTravelGain) = FenvoLia.Core.Motion.TypingSpot.ResolveWalkGait(updatedClip.Id);
            // The rate is derived from the remaining distance and the clip's cycle. It is given to
            // a new Play when the clip changes, otherwise to the pending walk clip, otherwise to
            // the current rate.
            double rate = FenvoLia.Core.Motion.TypingSpot.WalkRateForDistance(distance, walkCycleMult, Dip,
                walk.Cycle, walk.CycleFrames(updatedClip.Frames), updatedClip.Fps, walkTravelGain);

            if (updatedClip.Id != activeWalkId)
            {
                Play(updatedClip.Id, null, rate, righter);
            }
            else if (_pending != null && ClipIndex.IsWalkClipId(_pending.Clip.Id))
            {
                _pending.Rate = rate;
            }
            else
            {
                _rate = rate;
            }
            double speedDipPerSec = FenvoLia.Core.Motion.TypingSpot.WalkSpeedDipPerSec(rate, Dip, walk.Cycle,
                walk.CycleFrames(updatedClip.Frames), updatedClip.Fps, walkTravelGain);
            // The speed is kept only when positive, so a zero result leaves the previous speed in
            // place.
            if (speedDipPerSec > 0)
            {
                _walkSpeedDipPerSec = speedDipPerSec;
            }
            _walkTravelGain = walkTravelGain;
            if (updatedClip.Id != activeWalkId)
            {
                // Resets the per-frame travel tracking when the walk clip changes.
                _walkLastDxFrame = -1;
            }
        }
    }

    public void WalkInFrom(double fromX, double y, double toX, Action? done = null, bool sitAtEnd = true, bool emerge = false)
    {
        // Places her at the start position and shows her, then walks without standing up first.
        StopMotion();
        FootX = fromX; FootY = y; PlaceWindow();
        _petVisible = true; UpdatePetVisibility();
        WalkTo(toX, done, sitAtEnd, false);
        // Emerging, she fades in over her first two body lengths, while she crosses the screen edge.
        if (emerge)
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1,
                TimeSpan.FromSeconds(Math.Min(Math.Abs(toX - fromX), 2 * PetSizeDip) / _walkSpeedDipPerSec)));
    }

    public void JumpTo(double x, double y, Action? done = null, bool settle = true,
                       bool midAir = false, Action? gaveUp = null, bool toWindow = false, bool fastHop = false,
                       bool preferSmallHop = false, Action? onTouchdown = null)
    {
        JumpToCore(x, y, done, settle, midAir, gaveUp, toWindow, fastHop, preferSmallHop,
            allowInterruptExit: true, onTouchdown: onTouchdown);
    }

    /// <summary>
    /// Tries an interrupt exit first, then stores the air target and callbacks. It then chooses a
    /// guided v5 or legacy clip, a crouch lead-in, or the procedural jump, falling back in that
    /// order.
    /// </summary>
    private void JumpToCore(double x, double y, Action? done, bool settle, bool midAir, Action? gaveUp,
        bool toWindow, bool fastHop, bool preferSmallHop, bool allowInterruptExit, Action? onTouchdown = null)
    {
        if (allowInterruptExit && !midAir && !fastHop && !IsIdleLoop && !IsWalking && !InAir && !IsInterrupting
            && InterruptPlanner.IsInterruptibleAmbientClip(ActiveClipId)
            && InterruptToExit(InterruptLevel.System, () => JumpToCore(x, y, done, settle, midAir, gaveUp,
                toWindow, fastHop, preferSmallHop, allowInterruptExit: false, onTouchdown)))
        {
            return;
        }

        double priorEndShift = _pendingTransitionEndShiftDip;
        StopMotion();
        _pendingTransitionEndShiftDip = priorEndShift;
        x = ClampSafeFootX(x);
        _airTo = new Point(x, y); _airDone = done; _airTouchdown = onTouchdown;
        double effectiveFootX = ClampSafeFootX(FootX + _pendingTransitionEndShiftDip);
        // A leap that is not meaningful calls onTouchdown and then done at once, and no clip
        // plays.
        if (!JumpGeometry.IsMeaningfulLeap(effectiveFootX, FootY, x, y))
        {
            ProbeLog.Write($"jump skipped (<12 DIP) from={effectiveFootX:F0},{FootY:F0} to={x:F0},{y:F0}");
            onTouchdown?.Invoke();
            done?.Invoke();
            return;
        }
        bool wantRight = JumpGeometry.ResolveLeapFacingRight(FacingRight, x - effectiveFootX);
        // Screen y grows downward, so rising is positive. For example, FootY 800, y 600 and
        // PetSizeDip 100 give 2 bodies. goingUp needs more than 4 DIP of rise.
        double riseBodies = (FootY - y) / PetSizeDip;
        bool goingUp = y < FootY - 4.0;
        FenvoLia.Core.Motion.MotionHub hubNow = ClipIndex.InferMotionHub(ActiveClipId, FacingRight);
        var plan = JumpPlanner.Plan(riseBodies, _jumpRng, midAir, toWindow, preferSmallHop);
        // Flat hops (ground inching) are flagged before clip selection.
        bool isFlatHop = JumpGeometry.IsFlatHop(FootY, y, PetSizeDip);
        // Mid-air jumps never use a guided clip.
        string? guidedClipId = midAir ? null : JumpGeometry.SelectGuidedClipId(
            goingUp, plan.Kind, FootY, y, PetSizeDip, Clips, preferSmallHop,
            msg => ProbeLog.Write(msg));
        bool guidedV5 = guidedClipId?.StartsWith("jump.", StringComparison.Ordinal) ?? false;
        // Up candidates are j0h, j0m, j0a or a v5 clip going up, and the down candidates are j0b
        // or a v5 clip going down.
        var up = guidedClipId is "j0h" or "j0m" or "j0a"
            || (guidedV5 && goingUp)
            ? Clips[guidedClipId!] : null;
        var down = guidedClipId is "j0b"
            || (guidedV5 && !goingUp)
            ? Clips[guidedClipId!] : null;
        // A guided clip is usable only when it defines both end offsets.
        bool guidedUpReady = up?.FullEndOffsetX != null && up.FullEndOffsetY != null;
        bool guidedDownReady = down?.FullEndOffsetX != null && down.FullEndOffsetY != null;
        IReadOnlyList<FenvoLia.Core.Clips.HubTransitionStep> hubCrouchSteps = System.Array.Empty<FenvoLia.Core.Clips.HubTransitionStep>();
        if (guidedV5 && (guidedUpReady || guidedDownReady))
        {
            var candidate = guidedUpReady ? up! : down!;
            double endDx = FenvoLia.Core.Motion.JumpGeometry.EffectiveClipEndOffsetX(candidate, wantRight, Dip);
            // Rise comes from ClipRisePx when set, else from the end offset.
            double endRisePx = candidate.ClipRisePx is { } rp and > 0
                ? rp * Dip
                : Math.Abs(candidate.FullEndOffsetY!.Value * Dip);
            // Negative for up because screen y grows downward. The residual is how far the clip's
            // own travel would miss the target.
            double signedEndDy = guidedUpReady ? -endRisePx : endRisePx;
            double residualBodies = FenvoLia.Core.Motion.JumpGeometry.ResidualBodies(
                effectiveFootX, FootY, x, y, endDx, signedEndDy, PetSizeDip);
            // A miss of more than 0.3 bodies drops both guided directions and falls back to the
            // procedural arc.
            if (residualBodies > 0.3)
            {
                ProbeLog.Write(
                    $"jump: v5 residual too large -> fallback v4 procedural arc " +
                    $"(clip={candidate.Id} residual={residualBodies:0.00} bodies)");
                guidedUpReady = false;
                guidedDownReady = false;
            }
            else if (guidedUpReady && !fastHop && candidate.StartHub == "H-crouch" && hubNow != FenvoLia.Core.Motion.MotionHub.Crouch)
            {
                hubCrouchSteps = Clips.PlanJumpCrouchSteps(hubNow, FacingRight, wantRight, alreadyCrouched: false);
                if (hubCrouchSteps.Count == 0)
                {
                    ProbeLog.Write($"jump: v5 crouch path missing from {hubNow} -> fallback v4");
                    guidedUpReady = false;
                }
            }
        }

        // The procedural j1 or j2 lead-ins are used only when no guided clip is ready in that
        // direction and the plan's kind matches.
        bool withLand = !midAir && !isFlatHop && !guidedUpReady && plan.Kind == JumpKind.Small && HasClip("j1");
        bool withApex = !midAir && !isFlatHop && !guidedDownReady && plan.Kind == JumpKind.Big && HasClip("j2");
        var guidedSourceClip = guidedUpReady ? up : guidedDownReady ? down : null;
        // j3s settling is queued only for guided clips that do not end in a sit.
        _guidedSettleClip = guidedSourceClip is { EndsInSit: false } && settle && !fastHop && HasClip("j3s")
            ? "j3s" : null;
        _airLandJ3 = !midAir && !fastHop && (withLand || withApex) && HasClip("j3");

        string jumpDetail = guidedUpReady ? " clip=" + up!.Id :
            guidedDownReady ? " clip=" + down!.Id :
            withLand ? " clip=j1" :
            withApex ? " clip=j2" : "";
        ProbeLog.Write($"jump {plan.Kind} rise={riseBodies:0.00} pause={plan.PrePause:0.0} look={plan.Look:0.0}" +
                       $"{(plan.GiveUp && gaveUp != null ? " giveup" : "")} air={plan.Air:0.00}{jumpDetail}" +
                       $"{(preferSmallHop ? " tier" : "")}{(isFlatHop ? " flat" : "")}{(fastHop ? " fast" : "")}");

        if (guidedUpReady)
        {
            // Legacy guided arc durations are used, and fastHop lengthens them to 1.8 or 2.0 s.
            const double jump0hDesiredArcSeconds = 1.25;
            const double jump0aDesiredArcSeconds = 1.55;
            if (up!.IsV5)
            {
                // v5 jumps use a clamped clip rate instead of an arc duration, and run the crouch
                // steps first when not fast-hopping.
                double v5Rate = FenvoLia.Core.Motion.V5MotionCatalog.ClampJumpRate(up.EffectiveV5Rate);
                void LaunchV5Jump() => PlayGuidedJump(up, true, v5Rate);
                if (!fastHop && hubCrouchSteps.Count > 0)
                {
                    PlayHubStepsChain(hubCrouchSteps, 0, LaunchV5Jump, InterruptLevel.None, null, true);
                }
                else
                {
                    LaunchV5Jump();
                }
            }
            else
            {
                double guidedArcSeconds = up!.Id switch
                {
                    "j0h" or "j0m" => fastHop ? 1.8 : jump0hDesiredArcSeconds,
                    _ => fastHop ? 2.0 : jump0aDesiredArcSeconds
                };
                PlayGuidedJump(up, cleanSit: true, desiredArcSeconds: guidedArcSeconds);
            }
            return;
        }
        if (guidedDownReady)
        {
            if (down!.IsV5)
            {
                double v5Rate = FenvoLia.Core.Motion.V5MotionCatalog.ClampJumpRate(down.EffectiveV5Rate);
                void LaunchV5Descent()
                {
                    // The pre-pause before a descent is capped at 0.25 s for v5 and 0.30 s for
                    // legacy clips.
                    if (!fastHop && plan.PrePause > 0)
                    {
                        Wait(Math.Min(plan.PrePause, 0.25), () => PlayGuidedJump(down, true, v5Rate));
                        return;
                    }
                    PlayGuidedJump(down, true, v5Rate);
                }
                LaunchV5Descent();
            }
            else
            {
                void LaunchDescent()
                {
                    if (!fastHop && plan.PrePause > 0)
                    {
                        Wait(Math.Min(plan.PrePause, 0.30), () => PlayGuidedJump(down, cleanSit: true));
                        return;
                    }
                    PlayGuidedJump(down, cleanSit: true);
                }

                LaunchDescent();
            }
            return;
        }

        // Procedural path. On give-up she idles, waits plan.Look seconds and calls gaveUp without
        // jumping.
        Face(wantRight);
        if (plan.GiveUp && gaveUp != null)
        {
            Idle();
            Wait(plan.Look, () => gaveUp());
            return;
        }

        if (withLand)
        {
            // fastHop keeps rate 2.5. toWindow uses 4.1667 / (Look + 0.8) clamped to 1–2.5, so
            // Look 1.2 gives about 2.08 and Look 0 clamps to 2.5. All other cases use 1.35.
            double aimRate = 2.5;
            if (!fastHop)
            {
                if (toWindow)
                {
                    aimRate = System.Math.Clamp(4.166666666666667 / (plan.Look + 0.8), 1.0, 2.5);
                }
                else
                {
                    aimRate = 1.35;
                }
            }
            Play("j1", () => LandGoodJump(), aimRate);
            return;
        }
        // Look takes precedence over PrePause, so only one wait runs before the jump, and fastHop
        // jumps immediately.
        if (!fastHop && plan.Look > 0)      { Idle(); Wait(plan.Look, () => Jump(riseBodies, plan, midAir, toWindow, preferSmallHop, isFlatHop, fastHop)); }
        else if (!fastHop && plan.PrePause > 0) Wait(plan.PrePause, () => Jump(riseBodies, plan, midAir, toWindow, preferSmallHop, isFlatHop, fastHop));
        else                                Jump(riseBodies, plan, midAir, toWindow, preferSmallHop, isFlatHop, fastHop);
    }

    /// <summary>
    /// Looks the id up in _clips when that is set, otherwise in Clips.
    /// </summary>
    public bool HasClip(string id) => _clips != null ? _clips[id] != null : Clips[id] != null;
}
