/*
 * Runs the pet window's idle watchdog, its show, hide and stop paths, and the typing presentation:
 * body, tail and head sprite layers, transition frames with a live tail, and a fading props image.
 * TickIdleHealthCheck sends a side-facing pose that has been held too long into PlaySitDown, and
 * logs when a still pose shows no frame activity. Typing layer visibility lives in one state value
 * that changes only through TypingLayerVisibilityReducer and is then copied onto the Image
 * controls by SyncTypingLayerControlsToVisibility. WarmTypingLayers must have filled SegmentCache
 * before the Present methods can show anything; until then they return false. Z-order helpers walk
 * the window list with GetWindow to keep the window above the taskbar while the typing overlay is
 * on.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;
using FenvoLia.App.Platform;

namespace FenvoLia.App;

/// <summary>
/// アニメーション（停止・表示・タイピング用レイヤ・小物フェード）を扱う <see cref="MainWindow"/> の一部。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Keeps two start stamps as timers. _sideFacingHoldStartSec measures how long a settled
    /// side-facing clip has been held. _debugFrozenStartSec measures how long a still pose has gone
    /// with no breathing, movement or active clip playback. Each timer is cleared whenever its
    /// condition breaks, so it restarts from the next qualifying call.
    /// </summary>
    public void TickIdleHealthCheck()
    {
        // A hidden pet resets both timers, so time spent hidden never counts toward sitting down
        // or toward a frozen report.
        if (!_petVisible || HiddenByAny)
        {
            _sideFacingHoldStartSec = null;
            _debugFrozenStartSec = null;
            return;
        }

        // Breathing is synced before any early return below, so it follows the current state on
        // every visible call.
        SyncLivingBreath();

        double now = MonotonicSeconds();

        // Any motion, pending commit, outstanding callback or missing clip means the pose is not a
        // settled hold.
        if (Dragging || InAir || IsWalking || IsInterrupting ||
            _pending != null || _waitDone != null || _clipDone != null || _clip == null)
        {
            _sideFacingHoldStartSec = null;
        }
        else
        {
            if (IsSideFacingHoldClipId(_clip!.Id))
            {
                // The stamp is set only on the first settled call and kept afterwards. Example: if
                // IdleSitReturnSeconds were 5 and the stamp 10.0, a call at 15.2 gives 5.2 ≥ 5 and
                // triggers the sit.
                _sideFacingHoldStartSec ??= now;
                bool holdig = now - _sideFacingHoldStartSec.Value >= MotionParams.IdleSitReturnSeconds;
                if (holdig)
                {
                    // The stamp is cleared before PlaySitDown, so any later hold is measured from
                    // scratch.
                    _sideFacingHoldStartSec = null;
                    FenvoLia.App.Platform.ProbeLog.Write($"idle: side-facing hold > {FenvoLia.Core.Motion.MotionParams.IdleSitReturnSeconds:0.0}s ({_clip.Id}) -> PlaySitDown");
                    // The pet sits toward its current facing at rate 1.85. The return skips the
                    // frozen check on the tick that starts this motion.
                    PlaySitDown(
                        done: null,
                        walkedRight: FacingRight,
                        endFacingRight: null,
                        rate: 1.85,
                        level: FenvoLia.Core.Motion.InterruptLevel.None,
                        true,
                        true);
                    return;
                }
            }
            else
            {
                _sideFacingHoldStartSec = null;
            }
        }

        // When the system ClientAreaAnimation setting is off, the frozen diagnostic does not run
        // and its timer stays reset.
        if (!SystemParameters.ClientAreaAnimation)
        {
            _debugFrozenStartSec = null;
            return;
        }
        // Breathing, walking, flight, dragging or active clip playback all mean frames are
        // arriving, so the pose does not count as frozen.
        if (_breathMode != 0 || IsWalking || InAir || Dragging || IsActivelyPlayingCurrentClip)
        { _debugFrozenStartSec = null; return; }

        _debugFrozenStartSec ??= now;
        double frozenFor = now - _debugFrozenStartSec.Value;
        // Reports only after 0.30 s. Reports are limited to one every 2 s of UTC wall time.
        // Example: frozenFor 0.4567 is logged as 457ms.
        if (frozenFor > 0.30)
        {
            // デバッグ：壁時計でこれだけ止まったのにフレームが来ない → ログ
            var logNow = DateTime.UtcNow;
            if ((logNow - _debugLastFrozenLogUtc).TotalSeconds >= 2.0)
            {
                _debugLastFrozenLogUtc = logNow;
                FenvoLia.App.Platform.ProbeLog.Write($"idle: frozen {(int)Math.Round(frozenFor * 1000)}ms pose={_clip?.Id ?? "none"}");
            }
        }
    }

    /// <summary>指定位置（足先・DIP・画面）に置いて Idle で表示する。</summary>
    public void ShowAt(double footX, double footY, bool facingRight = false)
    {
        // Motion is stopped first, so no in-flight walk or air callback can move the pet after it
        // has been placed.
        StopMotion();
        // X goes through ClampSafeFootX; Y is used exactly as passed.
        FootX = ClampSafeFootX(footX);
        FootY = footY;
        FacingRight = facingRight;
        Idle();
        // The visibility flag is set after Idle has chosen a pose, and UpdatePetVisibility then
        // applies it.
        _petVisible = true;
        UpdatePetVisibility();
    }

    /// <summary>
    /// Does everything StopMotion does, and also releases typing layers, props, drag, blink timer,
    /// the current clip and sprite state, so a later ShowAt starts from a blank slate.
    /// </summary>
    public void HidePet()
    {
        IsInEdgeTransit = false;
        _typingOverlay = false;
        _typingStageActive = false;
        ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.HidePet());
        HideTypingProps();
        AbortDrag();
        StopIdleBlinkTimer();
        StopMotion();
        _clipDone = null;
        _stopAtFrame = null;
        _playLevel = InterruptLevel.None;
        _rate = 1.0;
        Tilt(0);
        // The pending clip's frame source is released before its reference is dropped.
        _pending?.Mf.DisposeAsync();
        _pending = null;
        _commitDispatcher.Reset();
        _pendingTransitionEndShiftDip = 0.0;
        _transitionEndRecorded = false; // 非表示
        _clip = null;
        _spriteFrames = null;
        _spriteContinuousLoop = false;
        _spriteLooping = false;
        _spriteLayoutReady = false;
        _petVisible = false;
        _hasLastWinPhys = false; // 境界は再表示時に作り直す
        Visibility = Visibility.Hidden;
        // The current frame source is released after the clip and sprite references are cleared.
        _mf?.DisposeAsync();
        _mf = null;
        SyncLivingBreath();   // 非表示 → 停止
        // Runs last, after every flag above is cleared, so it sees no remaining work.
        StopRenderingIfIdle();
    }

    /// <summary>現在の再生だけ止める（状態なし等）。</summary>
    public void StopMotion()
    {
        // Cancels in-flight walk, air, wait, guided and interrupt motion, but leaves the current
        // clip and visibility alone. Pending and queued commits are discarded.
        StopIdleBlinkTimer();
        _pendingTransitionEndShiftDip = 0.0;
        _commitDispatcher.DiscardAll();
        if (_pending != null) { _pending.Mf.DisposeAsync(); _pending = null; }
        // 走行など高レベル割込みが境界コミットで変わることがある → 次の着地静止フレーム
        // (Idle 時の dip 起点)で改めて座りモーション保持を判定させる
        _sideFacingHoldStartSec = null;
        // The interrupt generation is advanced alongside clearing _interruptingLevel.
        _interruptGen++;
        _interruptingLevel = null;
        _deferredAfterLand = null;
        _waitDone = null; _waitProgress = null;   // #wait 進行中のコールバックも捨てる
        _footEaseActive = false;
        Squash(0);
        // NaN marks that there is no walk target.
        _walkTarget = double.NaN;
        _walkRampDist = 0;
        _walkLastDxFrame = -1;
        _walkDone = null;
        _air = false; _airDone = null; _airTouchdown = null;
        _rate = 1.0;
        // _clipDone is cleared only when a guided motion was active. Otherwise a normal clip's
        // completion callback survives StopMotion.
        if (_guided != null)
        {
            _guided = null;
            _clipDone = null;    // 完了通知を黙らせる
        }
        _guidedTouchdownFired = false;
        _guidedGen++;            // 在空が動く既存コールバックを黙らせる
        _landingLiftDip = 0;     // 着地静止の浮かせ戻しを捨てる
        SyncLivingBreath();      // 割り込み等で止まり得る → 再同期
        StopRenderingIfIdle();
    }

    /// <summary>向き（左右）を即時に切り替える。</summary>
    public void Face(bool right)
    {
        // Returning early when facing is unchanged avoids a needless relayout.
        if (FacingRight == right) return;
        FacingRight = right;
        LayoutClip();
    }

    // --- 入力中レイヤ表示モード ---
    private string? _typingLayersActiveClipId => _typingLayerVisibility.ActiveKeysClipId;
    private bool _typingTailFadeOnly => _typingLayerVisibility.IsTailFadeOnly;

    /// <summary>WM_WINDOWPOSCHANGED を監視するフックを一度だけ取り付ける。</summary>
    private void EnsureZOrderHook()
    {
        // The hook is installed only once an HwndSource exists. If there is none yet, _zHooked
        // stays false and a later call tries again.
        if (_zHooked) return;
        if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source)
        {
            source.AddHook(OnTypingWndProc);
            _zHooked = true;
        }
    }

    /// <summary>オーバーレイ中に Z 順が変わってタスクバーの下へ潜ったら、Dispatcher 経由で最前面へ戻す。</summary>
    private IntPtr OnTypingWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Acts only when all of these hold: the overlay is on, the pet is visible, this is not a
        // re-entry, the Z order changed (0x0004, SWP_NOZORDER, not set), at least 250 ms have
        // passed since the last raise, and a taskbar sits above the window. BeginInvoke moves the
        // raise out of the window procedure. The message is never marked handled.
        if (msg == WmWindowPosChanged && _typingOverlay && _petVisible && !_inEnsureTopmost
            && lParam != IntPtr.Zero
            && (System.Runtime.InteropServices.Marshal.PtrToStructure<WINDOWPOS>(lParam).flags & 0x0004u) == 0u // SWP_NOZORDER なし
            && Environment.TickCount64 - _lastTopmostMs >= 250
            && IsBelowAnyTaskbar(hwnd))
        {
            Dispatcher.BeginInvoke(new Action(() => EnsureAboveTaskbar(false)));
        }
        return IntPtr.Zero;
    }

    /// <summary>最前面化したうえで、タスクバーがこの窓より Z 順で下にいる（＝覆える）か。</summary>
    public bool CanCoverBottomTaskbar()
    {
        // Makes the window topmost first, even when the result is false. It then walks toward
        // lower Z with GW_HWNDNEXT for at most 256 steps, and returns true if the tray window is
        // found below.
        IntPtr tray = FindWindow("Shell_TrayWnd", null!);
        if (tray == IntPtr.Zero) return false;
        IntPtr me = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (me == IntPtr.Zero) return false;
        // SWP_NOMOVE|NOSIZE|NOACTIVATE = 0x13
        SetWindowPos(me, HwndTopmost, 0, 0, 0, 0, 0x0013);
        int guard = 0;
        for (IntPtr p = GetWindow(me, 2 /* GW_HWNDNEXT */); p != IntPtr.Zero && guard++ < 256; p = GetWindow(p, 2 /* GW_HWNDNEXT */))
            if (p == tray) return true;
        return false;
    }

    /// <summary>タイピング用クリップ（k1〜k5）の「足から下」の最大値（DIP）。</summary>
    public double TypingPropsDepthDip()
    {
        // Skips clips k1–k5 that are missing. Takes the largest Height − FootY in clip pixels and
        // scales it by Dip. Example: Height 200 and FootY 170 give 30; with Dip 1.5 that is 45
        // DIP. Returns 0 when none exist.
        double fy = 0;
        foreach (string k in new[] { "k1", "k2", "k3", "k4", "k5" })
        {
            var c = Clips[k];
            if (c != null) fy = Math.Max(fy, (c.Height - c.FootY));
        }
        return fy * Dip;
    }

    /// <summary>
    /// The stage counts as active when either flag is true. Example: overlay false with stage true
    /// leaves the stage active without installing the hook or forcing topmost. crossingOverlay is
    /// true only on an overlay change from off to on.
    /// </summary>
    public void SetTypingOverlay(bool overlayTaskbar, bool stageActive = false)
    {
        bool enable = overlayTaskbar || stageActive;
        bool crossingOverlay = overlayTaskbar && !_typingOverlay;
        bool changed = _typingOverlay != overlayTaskbar || _typingStageActive != enable;
        _typingOverlay = overlayTaskbar;
        _typingStageActive = enable;
        if (overlayTaskbar) EnsureZOrderHook();
        // Relayout happens only when the overlay or stage state actually changed.
        if (changed) LayoutClip();
        // 最前面の強制はオーバーレイへ入った時のみ
        if (crossingOverlay) EnsureAboveTaskbar(force: true);
    }


    /// <summary>窓の Z を「タスクバーの上」まで引き上げる。
    /// SetWindowPos の副作用で WM_WINDOWPOSCHANGED が再入するので再入ガードを張る。</summary>
    /// <param name="force">true = Z を無条件に再 assert；false = 現にタスクバーの下にいるときだけ引き上げる。</param>
    public void EnsureAboveTaskbar(bool force = false)
    {
        if (!_petVisible || _inEnsureTopmost) return;
        IntPtr me = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (me == IntPtr.Zero) return;
        if (!force && !IsBelowAnyTaskbar(me)) return;
        _inEnsureTopmost = true;
        try
        {
            // The timestamp is written before SetWindowPos, so the window procedure's 250 ms
            // throttle sees it. The re-entrant WM_WINDOWPOSCHANGED is also blocked by
            // _inEnsureTopmost.
            _lastTopmostMs = Environment.TickCount64;
            // 最前面を引き上げて SWP_NOMOVE|NOSIZE|NOACTIVATE = 0x13
            SetWindowPos(me, HwndTopmost, 0, 0, 0, 0, 0x0013);
        }
        finally { _inEnsureTopmost = false; }
    }

    /// <summary>この窓より Z 順で上にタスクバー（メインまたは副）が居るか。
    /// Topmost を立てたペットがタスクバーの下に潜り込んでいるのを見抜く判定。</summary>
    private static bool IsBelowAnyTaskbar(IntPtr petHwnd)
    {
        // Finds the main taskbar and the first secondary taskbar that FindWindowEx returns. Then
        // walks toward higher Z with GW_HWNDPREV for at most 128 steps.
        IntPtr main = FindWindow("Shell_TrayWnd", null!);
        IntPtr sub = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_SecondaryTrayWnd", null!);
        if (main == IntPtr.Zero && sub == IntPtr.Zero) return false;
        IntPtr p = GetWindow(petHwnd, 3 /* GW_HWNDPREV */); // 上位（z が高い）へ
        for (int g = 0; p != IntPtr.Zero && g++ < 128; p = GetWindow(p, 3 /* GW_HWNDPREV */))
            if (p == main || (sub != IntPtr.Zero && p == sub)) return true;
        return false;
    }

    /// <summary>
    /// _typingPropsLoaded is set before the attempt, so a missing or failed file is not retried and
    /// null is kept. OnLoad reads the file fully during EndInit, and Freeze makes the bitmap
    /// read-only.
    /// </summary>
    private BitmapImage? TypingPropsBitmap()
    {
        if (_typingPropsLoaded) return _typingPropsBitmap;
        _typingPropsLoaded = true;
        string path = Path.Combine(AppContext.BaseDirectory, "Props", "typing_props.png");
        if (!File.Exists(path)) return null;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            _typingPropsBitmap = bi;
        }
        catch (Exception ex) { ProbeLog.Write("typing props load failed: " + ex.Message); }
        return _typingPropsBitmap;
    }


    /// <summary>マニフェスト <c>typing_layers.json</c> を遅延ロード（失敗時は null）。</summary>
    public TypingLayersManifest? TypingLayers()
    {
        // Loads the manifest once. A null result is cached as well, so a failed load is not
        // repeated.
        if (!_typingLayersManifestLoaded)
        {
            _typingLayersManifestLoaded = true;
            _typingLayersManifest = TypingLayersManifest.Load(_clipsDir, "typing_layers.json", true);
        }
        return _typingLayersManifest;
    }

    /// <summary>
    /// Returns null when the manifest is missing or has no set for that id.
    /// </summary>
    public TypingLayersManifest.SetInfo? GetTypingLayerSet(string keysClipId) => TypingLayers()?.GetSet(keysClipId);

    /// <summary>指定セットの tail/head/body と遷移の notail を先読みしてキャッシュする。</summary>
    public void WarmTypingLayers(string keysClipId)
    {
        // TypingLayersEnabled acts as a flag here: any value below 0.5 turns warming off.
        if (FenvoLia.Core.Motion.MotionParams.TypingLayersEnabled < 0.5 || TypingLayers() is not { } m || m.GetSet(keysClipId) is not { } s) return;
        string tailKey = "tail:" + keysClipId;
        string headKey = "head:" + keysClipId;
        string bodyKey = "body:" + keysClipId;
        // Evicts every other typing layer and keeps only this set plus notail k2 and k4.
        SegmentCache.EvictTypingLayersExcept(tailKey, headKey, bodyKey, "notail:k2", "notail:k4");
        SegmentCache.WarmTypingLayerAsync(tailKey, Path.Combine(_clipsDir, s.Tail.File), s.Tail.Frames);
        SegmentCache.WarmTypingLayerAsync(headKey, Path.Combine(_clipsDir, s.Head.File), s.Head.Frames);
        // The body layer is built by masking the keys clip's own file with the set's BodyMaskFile.
        if (Clips[keysClipId] is { } clip)
            SegmentCache.WarmMaskedTypingLoopAsync(keysClipId, clip, Path.Combine(_clipsDir, clip.File), Path.Combine(_clipsDir, s.BodyMaskFile));
        // A k2 or k4 transition missing from the manifest is skipped.
        foreach (string trKey in new[] { "k2", "k4" })
        {
            if (m.GetTransition(trKey) is not { } tr) continue;
            SegmentCache.WarmTypingLayerAsync("notail:" + trKey, Path.Combine(_clipsDir, tr.File), tr.Frames);
        }
    }

    /// <summary>
    /// Warming is asynchronous, so this stays false until all three loads have finished.
    /// </summary>
    public bool HasTypingLayersReady(string keysClipId) =>
        SegmentCache.GetTypingLayer("body:" + keysClipId) != null &&
        SegmentCache.GetTypingLayer("tail:" + keysClipId) != null &&
        SegmentCache.GetTypingLayer("head:" + keysClipId) != null;

    public bool HasTypingNoTailReady(string baseClipId) =>
        SegmentCache.GetTypingLayer("notail:" + baseClipId) != null;

    /// <summary>当該拍: body を本体に表示し、tail/head を本体足元に揃えて重ねる。</summary>
    public bool PresentTypingLayeredFrame(string keysClipId, int bodyFrame, int tailFrame, int headFrame)
    {
        // Returns false without touching the display unless the clip has a loop segment, the set
        // exists and all three layers are cached. bodyFrame is a clip frame number. Example:
        // loop.From 40 with 12 body frames and bodyFrame 55 gives index 15, clamped to 11, which
        // is clip frame 51.
        if (Clips[keysClipId] is not { Segments: { } seg } clip || !seg.TryGetValue("loop", out var loop) || loop == null) return false;
        if (TypingLayers()?.GetSet(keysClipId) is not { } setSpec) return false;
        var bodyFrames = SegmentCache.GetTypingLayer("body:" + keysClipId);
        if (bodyFrames == null || bodyFrames.Length <= 0) return false;
        var tailFrames = SegmentCache.GetTypingLayer("tail:" + keysClipId);
        if (tailFrames == null || tailFrames.Length <= 0) return false;
        var headFrames = SegmentCache.GetTypingLayer("head:" + keysClipId);
        if (headFrames == null || headFrames.Length <= 0) return false;
        int bodyIx = Math.Clamp(bodyFrame - loop.From, 0, bodyFrames.Length - 1);
        int bodyClipFrame = loop.From + bodyIx;
        BitmapSource tailBmp = tailFrames[Math.Clamp(tailFrame, 0, tailFrames.Length - 1)];
        BitmapSource headBmp = headFrames[Math.Clamp(headFrame, 0, headFrames.Length - 1)];
        // A pending commit, a different frame array or a different clip restarts playback through
        // PlaySpriteSegment. Otherwise the current sprite is scrubbed in place.
        if (_pending != null || _spriteFrames != bodyFrames || _clip?.Id != keysClipId)
        {
            var seg2 = new FenvoLia.App.Platform.SegmentCache.Segment(bodyFrames, clip.Width, clip.Height, false);
            PlaySpriteSegment(clip, "loop", loop.From, loop.To, seg2, false, null, 0.0,
                false, true, bodyClipFrame, InterruptLevel.None,
                true, false, false);
        }
        else
        {
            // The scrub flag and rate 0 stop the sprite from advancing on its own; the caller
            // drives every frame.
            _spriteScrub = true;
            _spriteContinuousLoop = false;
            _spriteFinished = false;
            _rate = 0.0;
            // The image source and frame transform change only when the frame differs from the one
            // shown.
            if (_spriteShownFrame != bodyClipFrame)
            {
                _spritePos = bodyIx;
                _spriteFramePos = bodyIx;
                _spriteShownFrame = bodyClipFrame;
                _lastFrame = _spriteShownFrame;
                PetImage.Source = bodyFrames[bodyIx];
                if (clip.FrameScale != null)
                    ApplyFrameTransform(Math.Max(0, _lastFrame));
            }
        }
        _loopClipId = keysClipId;
        _loopFramePos = bodyIx;
        // vis is computed before the reducer update. It is true when the layers were hidden or
        // belonged to another set, and only then are they laid out again.
        bool vis = _typingLayersActiveClipId != keysClipId || TypingTailImage.Visibility != Visibility.Visible || TypingHeadImage.Visibility != Visibility.Visible;
        _typingLayerVisibility = TypingLayerVisibilityReducer.Reduce(
            _typingLayerVisibility,
            TypingLayerVisibilityEvent.PresentLayered(keysClipId));
        TypingTailImage.Source = tailBmp;
        TypingHeadImage.Source = headBmp;
        SyncTypingLayerControlsToVisibility();
        if (vis) LayoutTypingSubLayers(clip, setSpec);
        _commitDispatcher.FlushIfNotInTick();
        return true;
    }

    /// <summary>遷移中: 遷移の notail 本体に keys の tail を重ねる。</summary>
    public bool PresentTypingTransitionWithLiveTail(string transitionKey, int sourceFrame, string keysClipId, int tailFrame)
    {
        // Needs the transition spec, the keys set, the base clip and cached notail and tail
        // layers. sourceFrame is offset by SourceFrom. Example: SourceFrom 10 with sourceFrame 13
        // gives index 3.
        if (TypingLayers() is not { } m
            || m.GetTransition(transitionKey) is not { } trSpec
            || m.GetSet(keysClipId) is not { } setSpec)
            return false;
        if (Clips[trSpec.BaseClipId] is not { } baseClip)
            return false;
        var base5 = SegmentCache.GetTypingLayer("notail:" + transitionKey);
        if (base5 == null || base5.Length <= 0)
            return false;
        var tail5 = SegmentCache.GetTypingLayer("tail:" + keysClipId);
        if (tail5 == null || tail5.Length <= 0)
            return false;
        int frameIx = Math.Clamp(sourceFrame - trSpec.SourceFrom, 0, base5.Length - 1);
        BitmapSource tailBmp = tail5[Math.Clamp(tailFrame, 0, tail5.Length - 1)];
        if (_pending != null || _spriteFrames != base5 || _clip?.Id != baseClip.Id)
        {
            var seg = new FenvoLia.App.Platform.SegmentCache.Segment(base5, baseClip.Width, baseClip.Height, false);
            PlaySpriteSegment(baseClip, transitionKey, trSpec.SourceFrom, trSpec.SourceTo, seg,
                false, null, 0.0, false, true,
                trSpec.SourceFrom + frameIx, InterruptLevel.None,
                true, false, false);
        }
        else
        {
            // Compares array indices, not clip frame numbers. The image changes only when the
            // index moves.
            if (_spritePos != frameIx)
            {
                _spritePos = frameIx;
                _spriteFramePos = frameIx;
                _spriteShownFrame = trSpec.SourceFrom + frameIx;
                _lastFrame = _spriteShownFrame;
                PetImage.Source = base5[frameIx];
            }
        }
        // Only the tail is checked, because the tail is the only image source set on this path.
        bool vis = _typingLayersActiveClipId != keysClipId || TypingTailImage.Visibility != Visibility.Visible;
        _typingLayerVisibility = TypingLayerVisibilityReducer.Reduce(
            _typingLayerVisibility,
            TypingLayerVisibilityEvent.PresentTransitionWithLiveTail(keysClipId));
        TypingTailImage.Source = tailBmp;
        SyncTypingLayerControlsToVisibility();
        if (vis) LayoutTypingSubLayers(baseClip, setSpec);
        _commitDispatcher.FlushIfNotInTick();
        return true;
    }

    private void ApplyTypingLayerVisibility(TypingLayerVisibilityEvent ev)
    {
        _typingLayerVisibility = TypingLayerVisibilityReducer.Reduce(_typingLayerVisibility, ev);
        SyncTypingLayerControlsToVisibility();
    }

    /// <summary>
    /// A layer that turns hidden drops its Source and resets Opacity to 1, so a later show cannot
    /// reuse a stale frame or a faded opacity. The head is always fully opaque; the tail takes
    /// TailOpacity.
    /// </summary>
    private void SyncTypingLayerControlsToVisibility()
    {
        TypingLayerVisibilityState s = _typingLayerVisibility;
        if (s.IsHeadVisible)
        {
            TypingHeadImage.Opacity = 1.0;
            TypingHeadImage.Visibility = Visibility.Visible;
        }
        else
        {
            TypingHeadImage.Visibility = Visibility.Collapsed;
            TypingHeadImage.Source = null;
            TypingHeadImage.Opacity = 1.0;
        }

        if (s.IsTailVisible)
        {
            TypingTailImage.Opacity = s.TailOpacity;
            TypingTailImage.Visibility = Visibility.Visible;
        }
        else
        {
            TypingTailImage.Visibility = Visibility.Collapsed;
            TypingTailImage.Source = null;
            TypingTailImage.Opacity = 1.0;
        }
    }

    /// <summary>タイピング用レイヤを外す。keepTailForFade なら tail だけフェード用に残す。</summary>
    public void HideTypingLayers(bool keepTailForFade = false)
        => ApplyTypingLayerVisibility(TypingLayerVisibilityEvent.ReleaseTyping(
            immediate: !keepTailForFade,
            keepTailForFade: keepTailForFade));

    /// <summary>
    /// Acts only in tail-fade-only mode. After the reducer applies the opacity, the tail frame
    /// changes only if the tail is still visible.
    /// </summary>
    public void UpdateTypingTailFade(string keysClipId, int tailFrame, double opacity)
    {
        if (!_typingTailFadeOnly) return;
        var tail5 = SegmentCache.GetTypingLayer("tail:" + keysClipId);
        if (tail5 == null || tail5.Length <= 0) return;
        _typingLayerVisibility = TypingLayerVisibilityReducer.Reduce(
            _typingLayerVisibility,
            TypingLayerVisibilityEvent.UpdateTailFade(opacity));
        if (_typingLayerVisibility.IsTailVisible)
            TypingTailImage.Source = tail5[Math.Clamp(tailFrame, 0, tail5.Length - 1)];
        SyncTypingLayerControlsToVisibility();
    }

    /// <summary>tail / head 画像を本体クリップの足元基準に配置する。</summary>
    private void LayoutTypingSubLayers(ClipInfo clip, TypingLayersManifest.SetInfo setSpec)
    {
        // baseLeft and baseTop are the body image's top-left corner on the canvas. sx and sy map
        // manifest canvas coordinates to DIP, and Max(1.0, …) keeps a zero canvas size from
        // dividing by zero. Example: Width 300, Dip 1.25 and CanvasWidth 600 give sx 0.625, so
        // rect X 100 lands 62.5 DIP right of baseLeft.
        double k = Dip;
        double baseLeft = _canvasAnchor.X - clip.AnchorX * k;
        double baseTop = _canvasAnchor.Y - clip.FootY * k;
        double sx = clip.Width * k / Math.Max(1.0, setSpec.CanvasWidth);
        double sy = clip.Height * k / Math.Max(1.0, setSpec.CanvasHeight);
        void Place(System.Windows.Controls.Image img, TypingLayersManifest.RectInfo r)
        {
            // Any earlier render transform is replaced with identity scale before size and
            // position are set.
            img.RenderTransform = new ScaleTransform(1.0, 1.0);
            img.Width = r.Width * sx;
            img.Height = r.Height * sy;
            System.Windows.Controls.Canvas.SetLeft(img, baseLeft + r.X * sx);
            System.Windows.Controls.Canvas.SetTop(img, baseTop + r.Y * sy);
        }
        Place(TypingTailImage, setSpec.Tail.Rect);
        Place(TypingHeadImage, setSpec.Head.Rect);
    }

    /// <summary>小物 PNG をフェードイン／アウトする。</summary>
    public void FadeTypingProps(bool fadeIn, double seconds, Action? done = null)
    {
        // Needs both the props bitmap and clip k2. Without either, props are hidden and done runs
        // at once. Otherwise it sets the fade state that the render loop advances. Duration has a
        // floor of 0.01 s, and opacity starts at the from value right away.
        var bmp = TypingPropsBitmap();
        if (bmp == null || Clips["k2"] == null) { HideTypingProps(); done?.Invoke(); return; }
        PropsImage.Source = bmp;
        _propsShown = true;
        _propsFadeActive = true;
        _propsFadeFrom = fadeIn ? 0.0 : 1.0;
        _propsFadeTo = fadeIn ? 1.0 : 0.0;
        _propsFadeElapsed = 0;
        _propsFadeDur = Math.Max(0.01, seconds);
        _propsFadeDone = done;
        PropsImage.Opacity = _propsFadeFrom;
        PropsImage.Visibility = Visibility.Visible;
        LayoutClip();
        EnsureRendering();
    }

    public void HideTypingProps()
    {
        // A false result means props were not shown, so no relayout is done.
        if (!CollapseTypingPropsNoLayout())
            return;
        LayoutClip();
    }

    private bool CollapseTypingPropsNoLayout()
    {
        // Fade state is cleared even when props were not shown, so a waiting done callback is
        // dropped without being invoked.
        _propsFadeActive = false;
        _propsFadeDone = null;
        if (!_propsShown)
            return false;
        _propsShown = false;
        PropsImage.Visibility = Visibility.Collapsed;
        PropsImage.Opacity = 0.0;
        return true;
    }

    /// <summary>
    /// 小物をフェードアウトする（ドラッグ中は即非表示）。<c>done</c> は完了時に呼ぶ。
    /// </summary>
    public void FadeOutTypingPropsQuick(double seconds, Action? done = null)
    {
        // During a drag, props are hidden immediately and done is invoked synchronously instead of
        // after a fade.
        if (Dragging)
        {
            HideTypingProps();
            done?.Invoke();
            return;
        }
        FadeTypingProps(false, seconds, done);
    }
}
