/*
 * Drives what the pet window shows, through two exclusive playback paths. One path blits
 * pre-decoded frames from SegmentCache (PlaySpriteSegment, the loop and scrub helpers); in that
 * mode _spriteFrames is non-null and _mf is null. The other stages a decoder clip in _pending
 * through PlayClip, and TryCommitPending swaps it into _mf once its first frame is decoded. The
 * queries, rate and stop-frame methods check _pending, then _spriteFrames, then _mf, and
 * _commitDispatcher holds the done and first-frame callbacks until a play commits or fails. A
 * dispatcher timer schedules idle blinks that return to the sit idle clip when they finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using FenvoLia.App.Platform;
using FenvoLia.App.Player;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;
using System.Windows.Media.Animation;

namespace FenvoLia.App;

public partial class MainWindow
{
    // ---- in-memory clip playback ----
    void PlaySpriteSegment(ClipInfo clip, string segmentName, int from, int to, SegmentCache.Segment cached,
        bool reverse, Action? done, double rate, bool hidePropsOnCommit, bool scrub, int? initialFrame,
        InterruptLevel level = InterruptLevel.Ambient, bool clearInterrupt = true, bool flushDeferredCallbacks = true,
        bool preservePendingCallbacks = false)
    {
        // Physical-level plays drop every staged and queued callback before anything else, so older
        // plans can't fire after the hit.
        if (level == InterruptLevel.Physical)
            _commitDispatcher.DiscardAll();

        // An empty segment completes at once: done runs synchronously and no playback state
        // changes, though a Physical play has already dropped the dispatcher's callbacks above.
        if (cached.Frames.Length == 0)
        {
            done?.Invoke();
            return;
        }

        // Both clearInterrupt steps give this play a new interrupt generation with no interrupting
        // level, after switching the typing layer to this clip.
        if (clearInterrupt)
            ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.SwitchToStageClip(clip.Id));
        if (clearInterrupt) { _interruptGen++; _interruptingLevel = null; }

        // A staged decoder clip is dropped without running its Done; the dispatcher is told an
        // immediate commit replaced it, and preservePendingCallbacks decides what it keeps.
        _pending?.Mf.DisposeAsync();
        _pending = null;
        _commitDispatcher.OnPendingReplacedByImmediateCommit(level, preservePendingCallbacks);
        // The field is detached before disposal so nothing reads the old decoder once the sprite
        // fields below take over the screen.
        var oldMf = _mf;
        _mf = null;
        oldMf?.DisposeAsync();

        // The start index is relative to the segment: with from=10, 20 cached frames and
        // initialFrame=35, 35-10=25 clamps to 19; with no initial frame, reverse starts at 19 and
        // forward at 0.
        int start = initialFrame is int initial
            ? Math.Clamp(initial - from, 0, cached.Frames.Length - 1)
            : (reverse ? cached.Frames.Length - 1 : 0);

        _spriteFrames = cached.Frames;
        _spriteFirstFrame = from;
        _spriteReverse = reverse;
        _spriteScrub = scrub;
        _spriteContinuousLoop = false;
        _spriteLooping = false;
        _spritePos = start;
        _spriteFramePos = start;
        _spriteShownFrame = from + start;
        _spriteStopIdx = null;
        _spriteStepBudget = 0;
        // A one-frame segment is finished from the start unless scrubbing, which keeps it held
        // open.
        _spriteFinished = !scrub && cached.Frames.Length <= 1;
        _clip = clip;
        _transitionEndRecorded = false;
        _playLevel = level;
        _interruptibleUntilFrame = -1;
        _segmentName = segmentName;
        _segFrom = from;
        // The end is clamped to the clip's last frame, e.g. to=int.MaxValue with 48 frames gives
        // 47, and a zero-frame clip gives 0.
        _segTo = Math.Min(to, Math.Max(0, clip.Frames - 1));
        _stopAtFrame = null;
        _clipDone = done;
        _rate = rate;
        _lastFrame = _spriteShownFrame;

        bool shifted;
        // A Physical level discards any pending end-of-transition window shift instead of applying it.
        if (level == InterruptLevel.Physical)
        {
            // Unlike other levels, a Physical play discards the pending shift, so the window is
            // never moved for it here.
            _pendingTransitionEndShiftDip = 0;
            shifted = false;
        }
        else
            shifted = ConsumePendingTransitionEndShift();

        if (hidePropsOnCommit)
            CollapseTypingPropsNoLayout();

        PetImage.Source = _spriteFrames[start];
        // Layout is reused only when the previous sprite layout matches this clip's size, anchor
        // and foot (within 0.01), no effect is applied and the props are hidden; otherwise
        // LayoutClip rebuilds it.
        bool layoutReusable = _spriteLayoutReady && PetImage.Effect == null && !_propsShown
            && _spriteLayoutW == clip.Width && _spriteLayoutH == clip.Height
            && Math.Abs(_spriteLayoutAx - clip.AnchorX) < 0.01
            && Math.Abs(_spriteLayoutFy - clip.FootY) < 0.01;
        if (!layoutReusable)
            LayoutClip();
        else
        {
            // On reuse only the per-frame transform is refreshed, plus a window placement when a
            // transition-end shift was consumed.
            ApplyFrameTransform(Math.Max(0, _spriteShownFrame));
            if (shifted)
                PlaceWindow();
        }
        // Callers that adjust loop fields after this call pass flushDeferredCallbacks false and
        // flush themselves, so flushed callbacks see the final state.
        EnsureRendering();
        if (flushDeferredCallbacks)
            _commitDispatcher.FlushIfNotInTick();
    }

    /// <summary>M10: stage loop on a timer — cache-only, continuous across From..To wrap.</summary>
    public bool TryEnterContinuousLoopSegment(string id, string segment, double rate)
    {
        var c = Clips[id];
        var seg = c?.Segments?.GetValueOrDefault(segment);
        if (c == null || seg == null) return false;
        var cached = SegmentCache.Get(id, segment);
        // Looping needs at least two cached frames; otherwise warming starts in the background and
        // false tells the caller to use another route.
        if (cached == null || cached.Frames == null || cached.Frames.Length <= 1)
        {
            WarmSegments(id);
            return false;
        }

        // Rate is clamped to 0..2.5 here, so 0 freezes the loop.
        double r = Math.Clamp(rate, 0, 2.5);
        // Re-entering the same clip keeps the fractional phase, clamped just below the frame count
        // (12 frames gives at most 11.9999) so its floor stays a valid index.
        double phase = _loopClipId == id
            ? Math.Clamp(_loopFramePos, 0, cached.Frames.Length - 0.0001)
            : 0.0;
        _loopClipId = id;
        _loopFramePos = phase;

        // When this exact continuous loop is already on screen, only the rate changes, so the
        // phase isn't reset; rendering is woken only for a positive rate.
        if (_pending == null
            && _spriteFrames != null
            && ReferenceEquals(_spriteFrames, cached.Frames)
            && !_spriteScrub
            && _spriteContinuousLoop
            && _clip?.Id == id
            && _segmentName == segment)
        {
            _rate = r;
            if (r > 0)
                EnsureRendering();
            return true;
        }

        // The floor of the phase picks the start frame, e.g. phase 7.6 starts at seg.From+7.
        int relStart = Math.Clamp((int)Math.Floor(phase), 0, cached.Frames.Length - 1);
        PlaySpriteSegment(c, segment, seg.From, seg.To, cached, false, null, r,
            hidePropsOnCommit: false, scrub: false,
            initialFrame: seg.From + relStart,
            level: InterruptLevel.Ambient, clearInterrupt: true, flushDeferredCallbacks: false,
            preservePendingCallbacks: false);
        // PlaySpriteSegment resets loop flags, so continuous mode and the fractional phase are set
        // afterwards, before callbacks are flushed.
        _spriteContinuousLoop = true;
        _spriteFramePos = phase;
        _spriteFinished = false;
        _commitDispatcher.FlushIfNotInTick();
        return true;
    }

    /// <summary>Step a cached loop segment forward by a budget of frames, then fire <paramref name="done"/>.</summary>
    public bool TryAdvanceLoopSegment(string id, string segment, int advanceFrames, double rate, Action? done)
    {
        var c = Clips[id];
        var seg = c?.Segments?.GetValueOrDefault(segment);
        if (c == null || seg == null) return false;
        var cached = SegmentCache.Get(id, segment);
        if (cached == null || cached.Frames == null || cached.Frames.Length <= 1)
            return false;

        // Stepping works in whole frames, so a carried phase of 7.6 becomes 7 and is written back
        // as 7.
        int phase = _loopClipId == id
            ? Math.Clamp((int)Math.Floor(_loopFramePos), 0, cached.Frames.Length - 1)
            : 0;
        _loopClipId = id;
        _loopFramePos = phase;

        // The fast path applies when the same segment is shown in stepped (not continuous) mode: a
        // new budget and callback restart stepping without a new play.
        if (_pending == null
            && _spriteFrames != null
            && ReferenceEquals(_spriteFrames, cached.Frames)
            && !_spriteScrub
            && !_spriteContinuousLoop
            && _clip?.Id == id
            && _segmentName == segment)
        {
            _spriteReverse = false;
            _spriteStopIdx = null;
            // A budget of zero or less still advances one frame.
            _spriteStepBudget = Math.Max(1, advanceFrames);
            _spriteFinished = false;
            _rate = Math.Clamp(rate, 0, 2.5);
            _clipDone = done;
            _stopAtFrame = null;
            EnsureRendering();
            return true;
        }

        // Otherwise the segment restarts at the carried phase with done attached, and the budget
        // is set after the call because the play resets it to 0.
        PlaySpriteSegment(c, segment, seg.From, seg.To, cached, false, done, Math.Clamp(rate, 0, 2.5),
            hidePropsOnCommit: false, scrub: false,
            initialFrame: seg.From + phase,
            level: InterruptLevel.Ambient, clearInterrupt: true, flushDeferredCallbacks: false,
            preservePendingCallbacks: false);
        _spriteStepBudget = Math.Max(1, advanceFrames);
        _spriteFinished = false;
        _commitDispatcher.FlushIfNotInTick();
        return true;
    }

    /// <summary>True when the stage is already on this loop segment (M10 ambient).</summary>
    public bool IsOnLoopSegment(string id, string segment = "loop")
    {
        // A staged clip means the screen is about to change, so it never counts as being on the
        // loop.
        if (_pending != null || _spriteFrames == null) return false;
        if (_clip?.Id != id) return false;
        return _segmentName == segment;
    }

    /// <summary>Segment fully in cache.</summary>
    public bool IsSegmentCached(string id, string segment)
    {
        var seg = SegmentCache.Get(id, segment);
        // One cached frame is enough here, unlike the loop methods, which need two.
        return seg != null && seg.Frames != null && seg.Frames.Length > 0;
    }

    public double ClipFps(string id)
    {
        var c = Clips[id];
        // A missing clip or non-positive fps falls back to 60.
        return c == null || c.Fps <= 0 ? 60.0 : c.Fps;
    }

    /// <summary>Paint one cached frame without playing.</summary>
    public bool PresentCachedSegmentFrame(string id, string segment, int frame, bool isLoopSegment = false)
    {
        // The typing-layer change is applied before validation, so it happens even when false is
        // returned.
        ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.PresentSingleFrame());
        var c = Clips[id];
        var seg = c?.Segments?.GetValueOrDefault(segment);
        if (c == null || seg == null) return false;
        var cached = SegmentCache.Get(id, segment);
        if (cached == null || cached.Frames == null || cached.Frames.Length == 0)
        {
            WarmSegments(id);
            return false;
        }

        // The frame is clamped into the cached range: seg.From=30 with 10 frames and frame=50
        // gives rel 9, abs 39.
        int rel = Math.Clamp(frame - seg.From, 0, cached.Frames.Length - 1);
        int abs = seg.From + rel;

        // If this segment is already shown, it switches to a rate-0 scrub and repaints only when
        // the frame differs; the transform is reapplied only for clips with FrameScale.
        if (_pending == null
            && _spriteFrames != null
            && ReferenceEquals(_spriteFrames, cached.Frames)
            && _clip?.Id == id
            && _segmentName == segment)
        {
            _spriteScrub = true;
            _spriteContinuousLoop = false;
            _spriteFinished = false;
            _rate = 0;
            if (_spriteShownFrame != abs)
            {
                _spritePos = rel;
                _spriteFramePos = rel;
                _spriteShownFrame = abs;
                _lastFrame = abs;
                PetImage.Source = _spriteFrames[rel];
                if (_clip.FrameScale != null)
                    ApplyFrameTransform(Math.Max(0, _lastFrame));
            }
            // Recording the loop phase lets a later loop entry on this clip resume from the
            // painted frame.
            if (isLoopSegment)
            {
                _loopClipId = id;
                _loopFramePos = rel;
            }
            return true;
        }

        PlaySpriteSegment(c, segment, seg.From, seg.To, cached, false, null, 0,
            hidePropsOnCommit: false, scrub: true,
            initialFrame: abs,
            level: InterruptLevel.Ambient, clearInterrupt: true, flushDeferredCallbacks: false,
            preservePendingCallbacks: false);
        if (isLoopSegment)
        {
            _loopClipId = id;
            _loopFramePos = rel;
        }
        _commitDispatcher.FlushIfNotInTick();
        return true;
    }

    /// <summary>Exit frames for a clip (null if unknown).</summary>
    public IReadOnlyList<int>? ExitsOf(string id) => Clips[id]?.Exits;

    /// <summary>Duration of a named segment at the clip's frame rate, in seconds (0 if unknown).</summary>
    public double SegmentDurationSeconds(string id, string segment)
    {
        // Duration counts frame intervals: From 0 To 30 at 60 fps gives 0.5 seconds.
        if (Clips[id] is not { } c || c.Segments == null || !c.Segments.TryGetValue(segment, out var seg)) return 0;
        int fps = c.Fps > 0 ? c.Fps : 60;
        return Math.Abs(seg.To - seg.From) / (double)fps;
    }

    /// <summary>Current frame of whatever is on screen (-1 if none).</summary>
    public int CurrentFrame
    {
        get
        {
            // A staged clip reports its start edge (SegTo when reversed) even before it is on
            // screen.
            if (_pending != null)
                return _pending.Mf.IsReversed ? _pending.SegTo : _pending.SegFrom;
            if (_spriteFrames != null)
                return _spriteShownFrame;
            return _mf?.ShownFrame ?? -1;
        }
    }

    /// <summary>Playback state of the staged or current clip (null if none).</summary>
    public PlaybackSlice? CurrentPlayback()
    {
        if (_pending is { } p)
        {
            // Staged clips take priority, then sprite playback, then the decoder; each clamps the
            // end to the clip's last frame.
            int sTo = Math.Min(p.SegTo, Math.Max(0, p.Clip.Frames - 1));
            bool rev = p.Mf.IsReversed;
            int shown = rev ? sTo : p.SegFrom;
            int fps = p.Clip.Fps > 0 ? p.Clip.Fps : 60;
            return new PlaybackSlice(p.Clip.Id, p.SegmentName, shown, p.SegFrom, sTo, rev, fps, _air);
        }
        if (_clip == null) return null;
        if (_spriteFrames != null)
        {
            int sTo = Math.Min(_segTo, Math.Max(0, _clip.Frames - 1));
            bool rev = _spriteReverse;
            // A shown frame below 0 falls back to the start edge for the play direction.
            int shown = _spriteShownFrame >= 0 ? _spriteShownFrame : (rev ? sTo : _segFrom);
            int fps = _clip.Fps > 0 ? _clip.Fps : 60;
            return new PlaybackSlice(_clip.Id, _segmentName, shown, _segFrom, sTo, rev, fps, _air);
        }
        if (_mf == null) return null;
        int from = _segFrom;
        int to = Math.Min(_segTo, Math.Max(0, _clip.Frames - 1));
        bool reversed = _mf.IsReversed;
        int shownFrame = _mf.ShownFrame >= 0 ? _mf.ShownFrame : (reversed ? to : from);
        int fpsCur = _clip.Fps > 0 ? _clip.Fps : 60;
        return new PlaybackSlice(_clip.Id, _segmentName, shownFrame, from, to, reversed, fpsCur, _air);
    }

    /// <summary>Set the clamped play rate for the current and the staged clip.</summary>
    public void SetPlayRate(double rate)
    {
        // Unlike the loop methods, the floor is 0.25, so rate 0 plays at 0.25; the staged clip's
        // rate is updated too because commit copies it.
        double maxR = Math.Min(MotionParams.InterruptFastForwardMaxRate, 2.5);
        double r = Math.Clamp(rate, 0.25, maxR);
        _rate = r;
        if (_pending != null)
            _pending.Rate = r;
    }

    /// <summary>
    /// Short interrupt: play to <paramref name="targetFrame"/>, then invoke <paramref name="done"/>.
    /// </summary>
    public void ContinueUntilFrame(int targetFrame, double rate, Action done)
    {
        SetPlayRate(rate);
        if (_pending != null)
        {
            // On a staged clip the stop frame and callback ride on the pending entry and are
            // copied when it commits.
            _pending.StopAtFrame = targetFrame;
            _pending.Done = done;
            // A short interrupt wins: don't let the typing clip's idle swap it after the commit.
            _commitDispatcher.DiscardStaged();
            EnsureRendering();
            return;
        }

        if (_spriteFrames != null && _clip != null)
        {
            // Reaching is direction-aware: forward at frame 40 with target 35 counts as reached
            // and done runs synchronously.
            bool reached = _spriteFinished
                || (_spriteShownFrame >= 0
                    && (_spriteReverse ? _spriteShownFrame <= targetFrame : _spriteShownFrame >= targetFrame));
            if (reached)
            {
                _stopAtFrame = null;
                _clipDone = null;
                done();
            }
            else
            {
                _stopAtFrame = targetFrame;
                _clipDone = done;
                EnsureRendering();
            }
            return;
        }

        // With no decoder, no clip or a finished decoder, done runs at once, recording a
        // transition end first when the decoder finished.
        if (_mf == null || _clip == null || _mf.Finished)
        {
            _stopAtFrame = null;
            _clipDone = null;
            if (_clip != null && (_mf?.Finished ?? false))
                RecordTransitionEndIfEligible(_clip, _mf!.IsReversed);
            done();
            return;
        }

        int show = _mf.ShownFrame;
        if (show >= 0 && (_mf.IsReversed ? show <= targetFrame : show >= targetFrame))
        {
            _stopAtFrame = null;
            _clipDone = null;
            // The transition end is recorded when playing forward within one frame of the earlier
            // of the last frame and the catalog's end, e.g. last 59 and end 50 give threshold 49.
            int last = Math.Min(_segTo, Math.Max(0, _clip.Frames - 1));
            int te = V5MotionCatalog.TransitionEndFrame(_clip.Id,
                Math.Min(last, _clip.EffectiveActiveEnd), _clip.Exits);
            if (!_mf.IsReversed && show >= Math.Min(last, te) - 1)
                RecordTransitionEndIfEligible(_clip, false);
            done();
            return;
        }

        // Otherwise the stop frame is armed and the render loop calls done on reaching it.
        _stopAtFrame = targetFrame;
        _clipDone = done;
        EnsureRendering();
    }

    /// <summary>
    /// Play the current clip toward <paramref name="targetFrame"/> (backward when it lies behind
    /// the shown frame), then fire <paramref name="done"/>. Returns <c>false</c> while a clip is
    /// staged, when nothing is playing, or when the decoder can't rewind.
    /// </summary>
    public bool TryRewindToFrame(int targetFrame, double rate, Action done)
    {
        if (_pending != null || _clip == null) return false;

        if (_spriteFrames != null)
        {
            // The target is mapped into cached-frame indices: first frame 100 with 30 frames and
            // target 90 clamps to index 0.
            int total = _spriteFrames.Length;
            int cur = Math.Clamp(_spritePos, 0, total - 1);
            int tgt = Math.Clamp(targetFrame - _spriteFirstFrame, 0, total - 1);
            SetPlayRate(rate);
            _stopAtFrame = null;
            _spriteScrub = false;
            // When already on the target, done runs synchronously and the segment is marked
            // finished.
            if (cur == tgt)
            {
                _spriteFinished = true;
                _clipDone = null;
                done();
                return true;
            }
            // The direction comes from where the target lies; stepping stops at _spriteStopIdx and
            // the fractional position restarts at cur.
            _spriteReverse = tgt < cur;
            _spriteContinuousLoop = false;
            _spriteLooping = false;
            _spriteStopIdx = tgt;
            _spriteFramePos = cur;
            _spriteFinished = false;
            _clipDone = done;
            EnsureRendering();
            return true;
        }

        if (_mf == null) return false;
        // If the decoder can't rewind, false returns before the rate or stop frame changes.
        if (!_mf.RewindTo(targetFrame)) return false;
        SetPlayRate(rate);
        _stopAtFrame = null;
        if (_mf.Finished)
        {
            _clipDone = null;
            done();
            return true;
        }
        _clipDone = done;
        EnsureRendering();
        return true;
    }

    /// <summary>Warm the segment cache for a clip (same-skin fallback resolved).</summary>
    public void WarmSegments(string id)
    {
        var v5 = ResolveClipWithSameSkinFallback(id);
        // Only clips with segments are warmed here, while WarmWholeClip warms any resolved clip.
        if (v5 != null && v5.Segments != null)
            SegmentCache.WarmAsync(v5.Id, v5, Path.Combine(_clipsDir, v5.File));
    }

    /// <summary>Warm the whole clip into the segment cache so it can be blitted in memory.</summary>
    public void WarmWholeClip(string id)
    {
        var v5 = ResolveClipWithSameSkinFallback(id);
        if (v5 != null)
            SegmentCache.WarmWholeClipAsync(v5.Id, v5, Path.Combine(_clipsDir, v5.File));
    }

    /// <summary>Release whole-clip residency for a clip, and for its same-skin fallback
    /// when that resolves to a different clip.</summary>
    public void EvictWholeClip(string id)
    {
        // Both the requested id and its resolved fallback are released, since either may have been
        // warmed.
        SegmentCache.EvictWholeClip(id);
        var other = ResolveClipWithSameSkinFallback(id);
        if (other != null && other.Id != id)
            SegmentCache.EvictWholeClip(other.Id);
    }

    /// <summary>Play one clip, optionally reversed back to its head.</summary>
    /// <param name="done">One-shot callback when the clip ends — fires only if it wasn't replaced.</param>
    /// <param name="loop">Play-forever dwell clip.</param>
    /// <param name="reverse">Play backward (typically an exit clip back to idle).</param>
    void PlayClip(string id, Action? done, double rate, bool loop, int from = 0, int to = int.MaxValue,
        SegmentCache.Segment? cached = null, bool reverse = false, string? segmentName = null,
        bool? facingRight = null, bool hidePropsOnCommit = false, Action? onFirstFrame = null,
        InterruptLevel level = InterruptLevel.Ambient, bool clearInterrupt = true, int? loopWindowFrom = null,
        bool preservePendingCallbacks = false)
    {
        if (level == InterruptLevel.Physical)
            _commitDispatcher.DiscardAll();

        ClipInfo? clip = ResolveClipWithSameSkinFallback(id);
        // A missing clip still queues onFirstFrame and then done, so callers chained on them keep
        // moving.
        if (clip == null)
        {
            ProbeLog.Write("clip missing " + id + " skin=" + _currentSkinId);
            if (!preservePendingCallbacks && level != InterruptLevel.Physical)
                _commitDispatcher.DiscardStaged();
            _commitDispatcher.EnqueuePostTick(onFirstFrame);
            _commitDispatcher.EnqueuePostTick(done);
            _commitDispatcher.FlushIfNotInTick();
            return;
        }
        // For a looping clip already playing forward on the decoder with the same range, the play
        // is kept and only facing, rate and window shift are updated.
        int actualTo = to == int.MaxValue ? Math.Max(0, clip.Frames - 1) : Math.Min(to, Math.Max(0, clip.Frames - 1));

        if (loop && done == null && !reverse && _pending == null && _spriteFrames == null
            && _mf != null && !_mf.Finished && _clip?.Id == clip.Id
            && _segFrom == from && _segTo == actualTo)
        {
            // A facing change needs a full layout; otherwise a consumed shift only moves the
            // window.
            bool faceChanged = facingRight is { } fr && fr != FacingRight;
            if (faceChanged)
                FacingRight = facingRight!.Value;
            // At the Physical level the shift is cleared and the expression always yields false.
            bool shifted = level == InterruptLevel.Physical
                ? (_pendingTransitionEndShiftDip = 0) != 0
                : ConsumePendingTransitionEndShift();
            _rate = rate;
            if (faceChanged)
                LayoutClip();
            else if (shifted)
                PlaceWindow();
            EnsureRendering();
            // The first frame is already on screen, so onFirstFrame is only queued for the
            // post-tick flush.
            _commitDispatcher.EnqueuePostTick(onFirstFrame);
            _commitDispatcher.FlushIfNotInTick();
            return;
        }

        if (clearInterrupt)
            ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.SwitchToStageClip(clip.Id));
        if (clearInterrupt) { _interruptGen++; _interruptingLevel = null; }

        var mf = new MfStackedPlayer(Path.Combine(_clipsDir, clip.File), loop, from, to, reverse,
            clearPreviousBitmap: true, loopWindowFrom: loopWindowFrom);
        // A decoder that opened but reports an error or no size is rejected like a missing clip;
        // failures found later are handled in TryCommitPending.
        if (mf.IsOpened && (mf.Error != null || mf.Width <= 0 || mf.Height <= 0))
        {
            ProbeLog.Write("mf error " + id + " " + (mf.Error ?? "no size"));
            mf.DisposeAsync();
            if (!preservePendingCallbacks && level != InterruptLevel.Physical)
                _commitDispatcher.DiscardStaged();
            _commitDispatcher.EnqueuePostTick(onFirstFrame);
            _commitDispatcher.EnqueuePostTick(done);
            _commitDispatcher.FlushIfNotInTick();
            return;
        }

        // The decode mode is logged only once per window.
        if (mf.IsOpened && !_loggedDecode)
        {
            _loggedDecode = true;
            ProbeLog.Write($"decode gpu={mf.UsingGpu} {GpuDecode.Status}");
        }

        // The previous staged clip is dropped without its Done, and the current clip's callback
        // and stop frame are cleared so its end no longer fires anything.
        _pending?.Mf.DisposeAsync();   // superseded clip
        _clipDone = null;
        _stopAtFrame = null;
        _pending = new PendingClip
        {
            Mf = mf,
            Clip = clip,
            SegmentName = segmentName,
            SegFrom = from,
            SegTo = to == int.MaxValue ? Math.Max(0, clip.Frames - 1) : to,
            Done = done,
            Rate = rate,
            FacingRight = facingRight,
            HidePropsOnCommit = hidePropsOnCommit,
            Level = level,
        };
        // Callbacks are staged first, then a commit is tried at once; if the first frame isn't
        // decoded yet the clip stays pending.
        _commitDispatcher.StagePendingForLevel(level, onFirstFrame, preservePendingCallbacks);
        TryCommitPending();
        // These clip ids also refresh the pet shadow.
        if (clip.Id is "fallair" or "fall.air" or "fall.land"
            or "hang.loop" or "hang.drop"
            or "j06f" or "j06" or "j02"
            or "wh" or "wc"
            or "hang.climb")
            UpdatePetShadow();
        EnsureRendering();
        _commitDispatcher.FlushIfNotInTick();
    }

    /// <summary>Swap in the staged clip at the current frame boundary once its first frame is
    /// decoded (instant pick, frame kept). Re-tried each tick until it commits.</summary>
    bool TryCommitPending()
    {
        PendingClip? p = _pending;
        if (p == null) return false;
        // The current bitmap is handed over as the first frame is presented; until that succeeds
        // the clip stays staged unless its decoder finished or failed.
        if (!p.Mf.TryPresentFirstFrame(_mf?.Bitmap, null))
        {
            if (p.Mf.Finished || p.Mf.Error != null)
            {
                if (p.Mf.Error != null && !_loggedPlayError)
                {
                    _loggedPlayError = true;
                    ProbeLog.Write("mf play error " + p.Clip.Id + " " + p.Mf.Error);
                }
                // A failed stage is cleared and disposed, props are hidden if asked, and the
                // dispatcher gets its Done to handle.
                _pending = null;
                p.Mf.DisposeAsync();
                if (p.HidePropsOnCommit)
                    CollapseTypingPropsNoLayout();
                _commitDispatcher.OnPendingCommitFailed(p.Done);
            }
            return false;
        }

        // Committing leaves sprite mode and marks the sprite layout stale, so the next sprite play
        // lays out fully.
        _pending = null;
        _spriteFrames = null;
        _spriteContinuousLoop = false;
        _spriteLooping = false;
        _spriteLayoutReady = false;
        var old = _mf;
        _mf = p.Mf;
        if (!_loggedDecode && !_mf.IsMemoryMode)
        {
            _loggedDecode = true;
            ProbeLog.Write($"decode gpu={_mf.UsingGpu} {GpuDecode.Status}");
        }
        _clip = p.Clip;
        _transitionEndRecorded = false;
        _playLevel = p.Level;
        _interruptibleUntilFrame = -1;
        _segmentName = p.SegmentName;
        _segFrom = p.SegFrom;
        _segTo = p.SegTo;
        _stopAtFrame = p.StopAtFrame;
        _clipDone = p.Done;
        _rate = p.Rate;
        _lastFrame = _mf.ShownFrame;
        if (p.FacingRight is bool fr) FacingRight = fr;
        // The same shift rule as sprite plays: Physical discards the pending shift, other levels
        // apply it.
        if (p.Level == InterruptLevel.Physical)
            _pendingTransitionEndShiftDip = 0;
        else
            ConsumePendingTransitionEndShift();
        if (p.HidePropsOnCommit)
            CollapseTypingPropsNoLayout();
        ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.SwitchToStageClip(p.Clip.Id));
        // The old decoder is disposed only after the new one is installed, then layout and the
        // frame transform follow.
        old?.DisposeAsync();
        LayoutClip();
        ApplyFrameTransform(Math.Max(0, _mf.ShownFrame));
        _commitDispatcher.OnPendingCommitted();
        return true;
    }

    /// <summary>Return to the sit idle clip with periodic blinks.</summary>
    public void Idle() => EnterIdleBlink(null);

    /// <summary>Idle, calling <paramref name="onFirstFrame"/> once its first frame is shown.</summary>
    public void Idle(Action onFirstFrame) => EnterIdleBlink(onFirstFrame);

    /// <summary>Play the sit idle clip and schedule the next blink.</summary>
    void EnterIdleBlink(Action? onFirstFrame, bool? facingRight = null)
    {
        StopIdleBlinkTimer();
        // sitidle is preferred when present, and a V5 mapping can replace the id and set its rate.
        string primary = HasClip("sitidle") ? "sitidle" : "slowblink";
        var v5 = Clips.ResolveV5("idle.sit.a", primary, ProbeLog.Write);
        string id = v5?.Id ?? primary;
        double rate = v5 is { IsV5: true } ? v5.EffectiveV5Rate : 1.0;
        // The blink is scheduled after the idle play, and the old timer is already stopped so it
        // can't fire into the new idle.
        Play(id, null, rate, facingRight: facingRight, onFirstFrame: onFirstFrame);
        ScheduleNextIdleBlink();
    }

    void StopIdleBlinkTimer()
    {
        if (_idleBlinkTimer == null)
            return;
        _idleBlinkTimer.Stop();
        _idleBlinkTimer = null;
        _idleBlinkDoublePending = false;
    }

    void ScheduleNextIdleBlink(bool doubleBlink = false)
    {
        StopIdleBlinkTimer();
        double delay;
        if (doubleBlink)
        {
            delay = 0.22;
            _idleBlinkDoublePending = false;
        }
        else
        {
            double minS = Math.Min(MotionParams.IdleBlinkMinSeconds, MotionParams.IdleBlinkMaxSeconds);
            double maxS = Math.Max(MotionParams.IdleBlinkMinSeconds, MotionParams.IdleBlinkMaxSeconds);
            // The delay is random in [min, min+max(0.2, span)), with min and max swapped if
            // misordered: 3 and 7 give 3–7 s, 4 and 4 give 4–4.2 s; one in five blinks is doubled.
            delay = minS + _jumpRng.NextDouble() * Math.Max(0.2, maxS - minS);
            _idleBlinkDoublePending = _jumpRng.NextDouble() < 0.2;
        }
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delay) };
        t.Tick += (_, _) =>
        {
            // The timer is one-shot and clears the field only if it is still the current timer.
            t.Stop();
            if (ReferenceEquals(_idleBlinkTimer, t))
                _idleBlinkTimer = null;
            // While hidden no new timer is set, so blinking stops until idle is entered again.
            if (!_petVisible || HiddenByAny)
                return;
            // When busy, the blink retries after a fresh delay, which also re-rolls the
            // double-blink flag.
            if (Dragging || !IsIdleLoop || _pending != null)
            {
                ScheduleNextIdleBlink();
                return;
            }
            if (_clip != null && IsIdleLoopClipId(_clip.Id) && IsActivelyPlayingCurrentClip)
            {
                ScheduleNextIdleBlink();
                return;
            }

            bool doubleNow = _idleBlinkDoublePending;
            _idleBlinkDoublePending = false;

            // Prefer slowblink; else sitidle.
            string? blink = HasClip("slowblink") ? "slowblink"
                : HasClip("sitidle") ? "sitidle" : null;
            string id = ResolveV5ClipId("idle.sit.a", blink ?? "slowblink");
            if (!HasClip(id)) return;
            // Each blink returns to idle when done; Idle() restarts the schedule, so a 0.22 s
            // second-blink timer is replaced if the blink ends first.
            if (doubleNow)
            {
                Play(id, () => Idle(), rate: 1.0);
                ScheduleNextIdleBlink(doubleBlink: true);
            }
            else
            {
                Play(id, () => Idle(), rate: 1.0);
                ScheduleNextIdleBlink();
            }
        };
        _idleBlinkTimer = t;
        t.Start();
    }

}
