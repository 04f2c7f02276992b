/*
 * Drives the desk pet through a progress-bar sequence. It finds a UI Automation progress bar in a
 * few visible windows owned by other processes, or shows its own demo bar. It then walks the pet
 * below the bar, samples the bar every 250 ms and turns each ProgressBarTracker decision into a
 * walk, paw, celebration or retreat home. UI Automation calls run on pool threads with a 300 ms
 * budget, and all state changes are marshalled back to the stage's dispatcher. Each run is tagged
 * with _runGen and the desk's Epoch, so timers, scans and animation callbacks from an older run
 * see a mismatch and do nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;
using UIAutomationWindow = System.Windows.Automation.AutomationElement;

namespace FenvoLia.App.Desk;

/// <summary>
/// Owns progress UI monitoring. Mochi waits for a UI Automation progress bar whose value
/// moves between samples, then perches below it, and walks home once it completes.
/// </summary>
internal sealed class ProgressBarWatcher : IDisposable
{
    /// <summary>
    /// Minimum seconds between autonomous scans. _lastAutoScanAt starts at negative infinity so the
    /// first eligible tick scans at once.
    /// </summary>
    private const double AutoScanIntervalSeconds = 6.0;
    /// <summary>
    /// One budget shared by the outer await timeout, the per-window loop in
    /// ScanWindowsForProgressBars and the per-node loop in FindProgressBarInWindow.
    /// </summary>
    private const int ScanTimeoutMs = 300;
    /// <summary>
    /// Cap on windows inspected per scan, taken in the order WindowGeometry.Visible yields them.
    /// </summary>
    private const int MaxCandidateWindows = 3;
    /// <summary>
    /// Time for the demo bar to run from 0% to 100%. With a 50 ms tick, each tick adds about 0.625
    /// percentage points.
    /// </summary>
    private const double DemoDurationSeconds = 8.0;
    /// <summary>
    /// HWND_TOPMOST, used to lift the stage window back above the topmost demo window.
    /// </summary>
    private static readonly nint HwndTopmost = new(-1);
    /// <summary>
    /// Flags that make SetWindowPos change only the z-order, leaving size, position and activation
    /// alone.
    /// </summary>
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;

    /// <summary>
    /// Gives the owning process id so this process's own windows can be skipped as candidates.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    private readonly MainWindow _stage;
    private readonly DeskCompanion _desk;
    private readonly Random _rng;
    private readonly Func<double> _scale;
    private readonly Action _onFinished;
    /// <summary>
    /// Judges liveness during scans and picks the action for every watch sample. It is reset
    /// whenever a run ends or is cancelled.
    /// </summary>
    private readonly ProgressBarTracker _tracker = new();
    /// <summary>
    /// Monotonic clock for scan throttling, demo progress and tracker timestamps, in seconds since
    /// construction.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastAutoScanAt = double.NegativeInfinity;

    private bool _active;
    private bool _scanInFlight;
    private bool _sampleInFlight;
    private bool _pawPlaying;
    private bool _finishing;
    private bool _disposed;
    /// <summary>
    /// Run generation. Cancel increments it, every async path captures it, and each callback
    /// compares it so work from an earlier run is dropped.
    /// </summary>
    private int _runGen;
    /// <summary>
    /// Counts back-to-back null live polls. Only the third one in a row is passed on to the
    /// tracker.
    /// </summary>
    private int _consecutiveNullSamples;
    private nint _targetHwnd;
    /// <summary>
    /// When true, the watch loop measures the demo bar directly on the UI thread instead of polling
    /// UI Automation.
    /// </summary>
    private bool _usingDemoWindow;
    private DispatcherTimer? _watchTimer;
    private DispatcherTimer? _demoProgressTimer;
    private DispatcherTimer? _demoAutoCloseTimer;
    private Window? _demoWin;
    private ProgressBar? _demoBar;
    private TextBlock? _demoPercentLabel;
    private double _demoStartedAt;

    public bool IsActive => _active;

    /// <summary>
    /// scale supplies the display scale that turns physical pixels into the units samples use.
    /// onFinished runs only after the pet has walked home at the end of a run.
    /// </summary>
    public ProgressBarWatcher(MainWindow stage, DeskCompanion desk, Random rng, Func<double> scale, Action onFinished)
    {
        _stage = stage;
        _desk = desk;
        _rng = rng;
        _scale = scale;
        _onFinished = onFinished;
    }

    /// <summary>Idle wander only checks a few visible windows at a low cadence.</summary>
    public void TickAutonomous()
    {
        // Nothing starts while a run or scan is pending or the pet is busy. The timestamp is set
        // before windows are collected, so even an empty candidate list waits out the interval; a
        // scan at 10.0 s blocks further scans until 16.0 s.
        if (_disposed || _active || _scanInFlight) return;
        if (!CanStartAutonomous()) return;

        double now = _clock.Elapsed.TotalSeconds;
        if (now - _lastAutoScanAt < AutoScanIntervalSeconds) return;
        _lastAutoScanAt = now;

        var candidates = CollectCandidateWindows(_scale());
        if (candidates.Count == 0) return;

        // Captured now so the result can be discarded if Cancel runs or the desk's epoch changes
        // while the scan is on a pool thread.
        int runGen = _runGen;
        int epoch = _desk.Epoch;
        _scanInFlight = true;
        // Fire-and-forget with no demo fallback, and only a bar confirmed live by the tracker is
        // accepted.
        _ = ScanForLiveProgressAsync(candidates, false, true, runGen, epoch);
    }

    /// <summary>
    /// Manual path: live scan; if none, optionally fall back to the demo bar.
    /// </summary>
    public bool StartDemoOrLive(bool allowDemoFallback)
    {
        // Refuses while the pet is hidden, dragged, locked or in a system sequence. Otherwise this
        // call takes over from any earlier run and from autonomous behavior.
        if (_disposed || !_stage.PetShown || _stage.HiddenByAny || _stage.Dragging
            || _desk.IsLocked || _desk.InSystemSequence) return false;

        // Cancel comes first so the generation captured below belongs to this new run.
        Cancel();
        if (_desk.Sleeping) _desk.Wake();
        _desk.CancelAutonomous();

        int runGen = _runGen;
        int epoch = _desk.Epoch;
        var candidates = CollectCandidateWindows(_scale());
        // With no usable windows there is nothing to scan, so the demo shows at once if allowed.
        if (candidates.Count == 0)
        {
            if (!allowDemoFallback) return false;
            StartDemoWindowWatch(runGen, epoch);
            return true;
        }

        _scanInFlight = true;
        _ = ScanForLiveProgressAsync(candidates, allowDemoFallback, false, runGen, epoch);
        // True means a run or scan has started, not that a bar was found. Without fallback, the
        // scan may still end with nothing active.
        return true;
    }

    public void Cancel()
    {
        // InSequence is released only if a run was active, so cancelling an idle watcher leaves
        // another sequence's flag untouched.
        bool wasActive = _active;
        _runGen++;
        _active = false;
        _scanInFlight = false;
        _sampleInFlight = false;
        _pawPlaying = false;
        _finishing = false;
        _consecutiveNullSamples = 0;
        _targetHwnd = nint.Zero;
        _usingDemoWindow = false;
        _watchTimer?.Stop();
        _watchTimer = null;
        _demoProgressTimer?.Stop();
        _demoProgressTimer = null;
        _demoAutoCloseTimer?.Stop();
        _demoAutoCloseTimer = null;
        _tracker.Reset();
        CloseDemoWindow();
        if (wasActive) _desk.InSequence = false;
    }

    public void Dispose()
    {
        // Repeated Dispose calls are ignored. After this, every async continuation sees _disposed
        // and stops.
        if (_disposed) return;
        _disposed = true;
        Cancel();
        CloseDemoWindow();
    }

    // ---------- Candidate windows ----------

    private bool CanStartAutonomous() =>
        _stage.PetShown && !_stage.HiddenByAny && !_stage.Busy && !_stage.Dragging
        && !_desk.InSequence && !_desk.Sleeping && !_desk.IsLocked
        && _desk.TypingHold?.Invoke() != true
        && _desk.IsWandActive?.Invoke() != true
        && !Win32Signals.IsFullscreenOrPresenting()
        && !Win32Signals.IsQuietTime();

    /// <summary>
    /// Returns at most three handles of visible windows from other processes whose bounds are at
    /// least 120 wide and 60 tall.
    /// </summary>
    private static List<nint> CollectCandidateWindows(double scale)
    {
        var handles = new List<nint>(MaxCandidateWindows);
        uint selfPid = (uint)Environment.ProcessId;

        foreach (var w in WindowGeometry.Visible(scale))
        {
            GetWindowThreadProcessId(w.Handle, out uint pid);
            if (pid == selfPid) continue;
            // Tiny windows are skipped as unlikely hosts for a measurable bar.
            if (w.Bounds.Width < 120 || w.Bounds.Height < 60) continue;
            handles.Add(w.Handle);
            if (handles.Count >= MaxCandidateWindows) break;
        }
        return handles;
    }

    // ---------- Phase 1: find real progress ----------

    private async Task ScanForLiveProgressAsync(
        List<nint> candidates, bool allowDemoFallback, bool requireConfirmedLive,
        int runGen, int epoch)
    {
        // Scale is floored at 0.5, bounding the coordinate divisions done with it.
        double scale = Math.Max(0.5, _scale());
        List<ProgressBarSample>? found = null;

        try
        {
            // UI Automation runs on a pool thread. If it is not done within 300 ms, its result is
            // ignored and found stays null; the task itself is not cancelled.
            var scanTask = Task.Run(() => ScanWindowsForProgressBars(candidates, scale));
            var winner = await Task.WhenAny(scanTask, Task.Delay(ScanTimeoutMs))
                .ConfigureAwait(false);
            if (ReferenceEquals(winner, scanTask))
                found = await scanTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors are only logged. found stays null, so the dispatcher block below can still
            // fall back to the demo.
            ProbeLog.Write($"progresswatch scan error: {ex.Message}");
        }

        if (_disposed) return;

        // Everything from here on, including the tracker, flags and stage calls, runs on the
        // stage's dispatcher.
        await _stage.Dispatcher.InvokeAsync(() =>
        {
            // Clears the flag only if this scan still belongs to the current run. After a Cancel,
            // a newer scan may already own it.
            if (_runGen == runGen) _scanInFlight = false;
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
            if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny) return;

            double now = _clock.Elapsed.TotalSeconds;
            ProgressBarSample? best = null;

            if (found is not null)
            {
                // Autonomous scans need a bar confirmed by value movement; the manual path
                // accepts any bar that is not already complete.
                for (int i = 0; i < found.Count; i++)
                {
                    var s = found[i];
                    // The first sample that passes the active rule wins, so candidate window order
                    // decides between several bars.
                    bool live = _tracker.IsLiveProgress(s.WindowHandle, s.NormalizedValue, now);
                    if (requireConfirmedLive)
                    {
                        if (!live) continue;
                        best = s;
                        break;
                    }
                    // Never perch on a complete bar.
                    if (s.NormalizedValue >= 0.98) continue;
                    best = s;
                    break;
                }
            }

            if (best is { } sample)
            {
                // Conditions may have changed during the async scan; recheck before perching.
                if (requireConfirmedLive && (!CanStartAutonomous())) return;
                BeginWatching(sample, false, runGen, epoch);
                return;
            }

            // Reached when nothing qualified, the scan timed out or it failed. Without fallback,
            // the watcher stays inactive.
            if (allowDemoFallback)
                StartDemoWindowWatch(runGen, epoch);
        });
    }

    // ---------- Phase 2: demo bar ----------

    private void StartDemoWindowWatch(int runGen, int epoch)
    {
        EnsureDemoWindow();
        if (_demoWin is null || _demoBar is null) return;

        double scale = Math.Max(0.5, _scale());
        // Sizes and places the demo on the screen under the pet's foot. For a 1920-wide work area
        // at 0: barW = min(420, max(280, 652.8)) = 420, and left = clamp(1500 * 0.48 = 720, 24,
        // 1476) = 720.
        var work = Screens.At(_stage.FootX, scale);
        double barW = Math.Min(420.0, Math.Max(280.0, work.Width * 0.34));
        double barH = 128.0;
        double left = Math.Clamp(work.Left + (work.Width - barW) * 0.48,
            work.Left + 24, work.Right - barW - 24);
        // Sits 1.15 pet heights above the work-area bottom, but never closer than 40 to its top.
        double top = Math.Max(work.Top + 40, work.Bottom - barH - MainWindow.PetSizeDip * 1.15);

        _demoWin.Left = left;
        _demoWin.Top = top;
        _demoWin.Width = barW;
        _demoWin.Height = barH;
        _demoBar.Value = 0;
        if (_demoPercentLabel is not null) _demoPercentLabel.Text = "0%";
        _demoWin.Show();
        // The demo window is Topmost, so the pet window is raised again to stay in front of it.
        KeepStageOnTop();

        _demoStartedAt = _clock.Elapsed.TotalSeconds;
        _demoProgressTimer?.Stop();
        // Progress comes from elapsed time, not tick count, so late ticks catch up. 2 s after
        // start, p = 2 / 8 * 100 = 25.
        var progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _demoProgressTimer = progressTimer;
        progressTimer.Tick += (_, _) =>
        {
            // A stale or disposed run stops its own timer, since Cancel only stops the timer held
            // in the field.
            if (_disposed || _runGen != runGen || _demoBar is null)
            {
                progressTimer.Stop();
                return;
            }
            double p = Math.Clamp((_clock.Elapsed.TotalSeconds - _demoStartedAt) / DemoDurationSeconds,
                0, 1) * 100.0;
            _demoBar.Value = p;
            if (_demoPercentLabel is not null) _demoPercentLabel.Text = $"{p:0}%";
            if (p >= 100.0) progressTimer.Stop();
        };
        progressTimer.Start();

        // Measured right away, but the bar can report no size until WPF has laid it out.
        var sample = MeasureDemoProgressSample(scale);
        if (sample is { } s)
        {
            BeginWatching(s, true, runGen, epoch);
            return;
        }

        // Layout needs a render pass; schedule a micro-retry rather than beginning blind.
        var delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        delayTimer.Tick += (_, _) =>
        {
            delayTimer.Stop();
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
            var retry = MeasureDemoProgressSample(Math.Max(0.5, _scale()));
            if (retry is { } r) BeginWatching(r, true, runGen, epoch);
        };
        delayTimer.Start();
    }

    private void EnsureDemoWindow()
    {
        // Built once and reused until CloseDemoWindow clears the fields.
        if (_demoWin is not null) return;
        _demoPercentLabel = new TextBlock { Text = "0%", FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
        _demoBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 14 };
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20) };
        panel.Children.Add(_demoPercentLabel);
        panel.Children.Add(_demoBar);
        // Borderless, non-activating and without a taskbar entry, so showing it does not take
        // focus from the user's active window.
        _demoWin = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, Background = SystemColors.WindowBrush, Content = panel,
        };
    }

    private void CloseDemoWindow()
    {
        if (_demoWin is null) return;
        // Close failures are ignored. The fields are cleared regardless, so the next demo builds a
        // fresh window.
        try { _demoWin.Close(); } catch (Exception) { }
        _demoWin = null;
        _demoBar = null;
        _demoPercentLabel = null;
    }

    private ProgressBarSample? MeasureDemoProgressSample(double scale)
    {
        // Returns null until the window is shown, has a native handle and the bar is laid out at
        // least 8 by 4.
        if (_demoWin is null || _demoBar is null || !_demoWin.IsVisible) return null;
        try
        {
            nint hwnd = new WindowInteropHelper(_demoWin).Handle;
            if (hwnd == nint.Zero || _demoBar.ActualWidth < 8 || _demoBar.ActualHeight < 4) return null;

            // PointToScreen yields screen pixels. Dividing by scale below puts the demo in the
            // same units as UI Automation samples, which FindProgressBarInWindow divides the same
            // way.
            var origin = _demoBar.PointToScreen(new System.Windows.Point(0, 0));
            var end = _demoBar.PointToScreen(new System.Windows.Point(
                _demoBar.ActualWidth, _demoBar.ActualHeight));
            // The bar runs 0 to 100, so a value of 37.5 becomes 0.375.
            double normalized = Math.Clamp(_demoBar.Value / 100.0, 0, 1);

            return new ProgressBarSample(
                origin.X / scale,
                origin.Y / scale,
                Math.Max(0, (end.X - origin.X) / scale),
                Math.Max(0, (end.Y - origin.Y) / scale),
                normalized,
                hwnd.ToInt64());
        }
        catch (Exception) { return null; }
    }

    // ---------- Phase 3: watch loop ----------

    private void BeginWatching(ProgressBarSample initial, bool usingDemo, int runGen, int epoch)
    {
        // Sets _active and takes InSequence before the walk, so autonomous checks and other
        // sequences treat the pet as busy while it heads to the floor.
        if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;

        _active = true;
        _finishing = false;
        _pawPlaying = false;
        _consecutiveNullSamples = 0;
        _usingDemoWindow = usingDemo;
        _targetHwnd = new nint(initial.WindowHandle);
        _desk.InSequence = true;
        ProbeLog.Write($"progresswatch start demo={usingDemo} val={initial.NormalizedValue:0.00} x={initial.Left:F0}");

        // Go to the floor first, then start tracking.
        _desk.GoToFloorThen(() =>
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
            // A stale run returns silently. A current run that cannot continue (hidden, dragged,
            // locked, fullscreen) aborts to release InSequence.
            if (!IsRunAlive(runGen, epoch)) { AbortQuietly(); return; }
            ApplySample(initial, runGen, epoch);
            StartWatchTimer(runGen, epoch);
        }, null, null, null, true);
    }

    private void StartWatchTimer(int runGen, int epoch)
    {
        _watchTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _watchTimer = timer;
        timer.Tick += (_, _) =>
        {
            // During finishing the timer just stops, since the finish path owns the rest. Any
            // other failed check aborts the run.
            if (!IsRunAlive(runGen, epoch) || _finishing)
            {
                timer.Stop();
                if (!_finishing) AbortQuietly();
                return;
            }

            // The demo is measured synchronously. A null measurement goes straight to the tracker
            // without the three-null tolerance.
            if (_usingDemoWindow)
            {
                var demo = MeasureDemoProgressSample(Math.Max(0.5, _scale()));
                ApplySample(demo, runGen, epoch);
                return;
            }

            // At most one live poll is outstanding. Ticks that arrive while one is pending are
            // skipped.
            if (_sampleInFlight) return;
            _sampleInFlight = true;
            nint hwnd = _targetHwnd;
            double scale = Math.Max(0.5, _scale());
            _ = PollLiveSampleAsync(hwnd, scale, runGen, epoch);
        };
        timer.Start();
    }

    private async Task PollLiveSampleAsync(nint hwnd, double scale, int runGen, int epoch)
    {
        ProgressBarSample? sample = null;
        try
        {
            // Same 300 ms race as the scan. A timeout or error leaves sample null and counts as a
            // missed read.
            var pollTask = Task.Run(() => FindProgressBarInWindow(hwnd, scale));
            var winner = await Task.WhenAny(pollTask, Task.Delay(ScanTimeoutMs))
                .ConfigureAwait(false);
            if (ReferenceEquals(winner, pollTask))
                sample = await pollTask.ConfigureAwait(false);
        }
        catch (Exception) { }

        if (_disposed) return;

        await _stage.Dispatcher.InvokeAsync(() =>
        {
            // Released only by the current run, matching how the scan clears _scanInFlight.
            if (_runGen == runGen) _sampleInFlight = false;
            if (!IsRunAlive(runGen, epoch) || _finishing) return;

            if (sample is null)
            {
                // Brief gaps are tolerated; repeated nulls mean the progress UI vanished.
                if (++_consecutiveNullSamples < 3) return;
            }
            else _consecutiveNullSamples = 0;

            ApplySample(sample, runGen, epoch);
        });
    }

    /// <summary>Apply one tracker decision: perch, hop, celebrate, or give up.</summary>
    private void ApplySample(ProgressBarSample? sample, int runGen, int epoch)
    {
        if (!IsRunAlive(runGen, epoch) || _finishing) return;

        double now = _clock.Elapsed.TotalSeconds;
        // The tracker gets the possibly null sample with the pet's foot X and width, and returns
        // an action, a target X and a facing.
        var decision = _tracker.Step(sample, _stage.FootX, MainWindow.PetSizeDip, now);
        double petW = MainWindow.PetSizeDip;
        // The work area comes from the bar's horizontal centre, or from the pet's foot when there
        // is no sample, so the clamped target stays on that screen.
        var work = Screens.At(sample is { } current ? current.Left + current.Width * 0.5 : _stage.FootX,
            Math.Max(0.5, _scale()));
        double targetX = ScreenBoundsGuard.ClampFootX(decision.TargetX,
            work.Left, work.Right, petW, 0.72);

        switch (decision.Action)
        {
            case ProgressBarAction.TrackLeadingEdge:
            case ProgressBarAction.Approach:
                // Movement waits while a paw animation plays, and the next sample gets another
                // chance.
                if (_pawPlaying) return;
                // Within 36 of the target and not in motion, the pet stays put and only turns
                // toward the bar. Facing is skipped while one of the listed clips plays.
                if (!_stage.IsWalking && _stage.ClipId != "sittostand"
                    && Math.Abs(targetX - _stage.FootX) < 36)
                {
                    // Already at the right perch — just face the bar while it updates.
                    if (_stage.ClipId is not ("t5" or "standtosit")) _stage.Face(decision.FaceRight);
                    return;
                }
                // A walk or stand-up in progress is retargeted rather than restarted. On arrival
                // the pet sits down bottom-aligned at 1.85 rate, then faces the bar.
                if (_stage.IsWalking || _stage.ClipId == "sittostand")
                {
                    // Already moving: retarget the current walk, then sit down at the new spot.
                    _stage.RetargetWalk(targetX, () =>
                    {
                        if (!IsRunAlive(runGen, epoch) || _finishing) return;

                        _stage.PlaySitDown(() =>
                        {
                            if (IsRunAlive(runGen, epoch) && !_finishing)
                                _stage.Face(decision.FaceRight);
                        }, bottomAlign: true, endFacingRight: decision.FaceRight, rate: 1.85);
                    });
                    return;
                }
                // From rest, a fresh walk starts and ends facing the bar.
                _stage.WalkTo(targetX, () =>
                {
                    if (IsRunAlive(runGen, epoch) && !_finishing)
                        _stage.Face(decision.FaceRight);
                }, bottomAlign: true, endFacingRight: decision.FaceRight);
                break;

            case ProgressBarAction.PawLeadingEdge:
                // Pawing needs the pet standing still on the ground. It picks "wp" 70% of the time
                // when that clip exists, otherwise "pat".
                if (_pawPlaying || _stage.IsWalking || _stage.InAir) return;
                _pawPlaying = true;
                _stage.Face(decision.FaceRight);
                string paw = _stage.HasClip("wp") && _rng.NextDouble() < 0.7 ? "wp" : "pat";
                // If the interrupt is refused, the flag is cleared at once so a later decision can
                // try again.
                if (!_stage.InterruptAndPlay(paw, InterruptLevel.System, () =>
                    {
                        _pawPlaying = false;
                        if (IsRunAlive(runGen, epoch) && !_finishing) _stage.Idle();
                    }))
                {
                    _pawPlaying = false;
                }
                break;

            case ProgressBarAction.CelebrateComplete:
                // Completion hands off to the celebration, which stops the watch loop itself.
                FinishWithCelebration(runGen, epoch);
                break;

            case ProgressBarAction.GiveUp:
                ProbeLog.Write("progresswatch giveup");
                // The tracker gave up, so the pet returns home without celebrating.
                FinishAndReturnHome(runGen, epoch);
                break;
        }
    }

    // ---------- Finish ----------

    /// <summary>
    /// Play a stretch, idle briefly, then walk home and only then clear InSequence.
    /// The watcher stays "active" through the stretch so no other sequence can take over.
    /// </summary>
    private void FinishWithCelebration(int runGen, int epoch)
    {
        // _finishing makes this run once and makes pending polls and ticks ignore their results.
        // _active stays true until GoHome completes.
        if (_finishing) return;
        _finishing = true;
        _watchTimer?.Stop();
        _watchTimer = null;
        ProbeLog.Write("progresswatch celebrate 100%");

        // Both the completion callback and the refused-interrupt branch idle for 1.6 s and then go
        // home, so the sequence continues even if the stretch cannot play.
        if (!_stage.InterruptAndPlay("stretch", InterruptLevel.System, () =>
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
            if (!IsRunAlive(runGen, epoch)) { AbortQuietly(); return; }
            _stage.Idle();
            _stage.Wait(1.6, () => FinishAndReturnHome(runGen, epoch));
        }))
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
            if (!IsRunAlive(runGen, epoch)) { AbortQuietly(); return; }
            _stage.Idle();
            _stage.Wait(1.6, () => FinishAndReturnHome(runGen, epoch));
        }
    }

    private void FinishAndReturnHome(int runGen, int epoch)
    {
        // Reached straight from GiveUp, or after the celebration wait. Sampling stops here either
        // way.
        bool wasActive = _active;
        _finishing = true;
        _pawPlaying = false;
        _consecutiveNullSamples = 0;
        _watchTimer?.Stop();
        _watchTimer = null;
        _tracker.Reset();

        // Scheduled before the liveness checks, so the demo window closes after 2.5 s even when
        // the walk home is skipped.
        if (_usingDemoWindow)
            ScheduleDemoAutoClose(runGen);

        // A stale run returns without touching _active or InSequence, since Cancel already reset
        // them.
        if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
        // The run is current but the pet cannot move, so the flags are released without walking
        // home, and onFinished is not called.
        if (!IsRunAlive(runGen, epoch))
        {
            _active = false;
            if (wasActive) _desk.InSequence = false;
            return;
        }

        // InSequence is cleared and onFinished runs only after GoHome reports arrival.
        _desk.GoHome(() =>
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return;
            _active = false;
            _desk.InSequence = false;
            _onFinished();
        });
    }

    private void ScheduleDemoAutoClose(int runGen)
    {
        _demoAutoCloseTimer?.Stop();
        // Tied to the run generation, so a Cancel or newer run prevents this tick from closing a
        // newer demo window.
        var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _demoAutoCloseTimer = closeTimer;
        closeTimer.Tick += (_, _) =>
        {
            closeTimer.Stop();
            if (_disposed || _runGen != runGen) return;
            CloseDemoWindow();
        };
        closeTimer.Start();
    }

    private void AbortQuietly()
    {
        // Unlike Cancel, leaves _runGen unchanged, does not walk the pet home and closes the demo
        // window at once.
        bool wasActive = _active;
        _active = false;
        _pawPlaying = false;
        _finishing = false;
        _consecutiveNullSamples = 0;
        _watchTimer?.Stop();
        _watchTimer = null;
        _tracker.Reset();
        CloseDemoWindow();
        if (wasActive) _desk.InSequence = false;
    }

    private bool IsRunAlive(int runGen, int epoch)
    {
        // Stricter than a plain staleness check: it also ends the run when the pet is hidden,
        // dragged, locked or a fullscreen or presenting app is up. Sleep, typing and quiet time
        // only block starting, not continuing.
        if (_disposed || _runGen != runGen || _desk.Epoch != epoch) return false;
        if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny) return false;
        if (_desk.IsLocked || Win32Signals.IsFullscreenOrPresenting()) return false;
        return true;
    }

    private void KeepStageOnTop()
    {
        // The handle is zero before the stage's native window exists, in which case nothing is
        // changed.
        nint hwnd = new WindowInteropHelper(_stage).Handle;
        if (hwnd != nint.Zero)
            SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    // ---------- Win32 / UIA measurement ----------

    /// <summary>
    /// Look through each candidate window for a UI Automation progress bar exposing a
    /// RangeValue, within the scan time budget.
    /// </summary>
    private static List<ProgressBarSample> ScanWindowsForProgressBars(List<nint> handles, double scale)
    {
        var result = new List<ProgressBarSample>();
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < handles.Count; i++)
        {
            // Stops once the total passes 300 ms even though each window has its own budget, so
            // one slow window can use up the whole scan.
            if (sw.ElapsedMilliseconds >= ScanTimeoutMs) break;
            if (FindProgressBarInWindow(handles[i], scale) is { } s)
                result.Add(s);
        }
        return result;
    }

    private static ProgressBarSample? FindProgressBarInWindow(nint hwnd, double scale)
    {
        try
        {
            // Only the first qualifying bar in a window is returned.
            var root = UIAutomationWindow.FromHandle(hwnd);
            if (root is null) return null;

            // A whole-subtree search can be slow on large trees. The node budget below applies
            // only after it returns.
            var all = root.FindAll(
                System.Windows.Automation.TreeScope.Subtree,
                new System.Windows.Automation.PropertyCondition(
                    UIAutomationWindow.ControlTypeProperty,
                    System.Windows.Automation.ControlType.ProgressBar));
            if (all is null || all.Count == 0) return null;

            var sw = Stopwatch.StartNew();
            int inspected = 0;
            foreach (UIAutomationWindow node in all)
            {
                // Inspects at most 12 progress-bar nodes or 300 ms of reading, whichever comes
                // first.
                if (++inspected > 12 || sw.ElapsedMilliseconds >= ScanTimeoutMs) break;
                try
                {
                    var rect = node.Current.BoundingRectangle;
                    // Size limits are in the raw rectangle's units, before division by scale.
                    if (rect.IsEmpty || rect.Width < 36 || rect.Height < 4) continue;
                    // Nodes that do not expose a RangeValue pattern cannot give a value, so they
                    // are skipped.
                    if (!node.TryGetCurrentPattern(System.Windows.Automation.RangeValuePattern.Pattern, out var pObj))
                        continue;

                    var range = (System.Windows.Automation.RangeValuePattern)pObj;
                    double min = range.Current.Minimum;
                    double max = range.Current.Maximum;
                    double val = range.Current.Value;
                    // Rejects non-finite values and empty or inverted ranges, so the divisor below
                    // is always positive.
                    if (!double.IsFinite(min) || !double.IsFinite(max) || !double.IsFinite(val) || max <= min)
                        continue;

                    // Example: min 0, max 250 and value 100 give 0.4. Values outside the range
                    // clamp to 0 or 1.
                    double normalized = Math.Clamp((val - min) / (max - min), 0, 1);
                    return new ProgressBarSample(
                        rect.Left / scale,
                        rect.Top / scale,
                        rect.Width / scale,
                        rect.Height / scale,
                        normalized,
                        hwnd.ToInt64());
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        // Null covers no root, no progress bars, no usable node or a failure anywhere in the
        // lookup.
        return null;
    }
}
