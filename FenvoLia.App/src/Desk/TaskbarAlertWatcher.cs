/*
 * Watches for taskbar buttons that flash for attention and sends the desktop pet to the taskbar to
 * pat one of them. A shell hook on a host window records when another process's window flashes or
 * redraws while not in the foreground. TickAutonomous or TriggerPatrol then runs a time-limited UI
 * Automation scan of the taskbar on a worker thread. The button rectangles go to
 * TaskbarPatrolPlanner back on the dispatcher, which starts a callback chain: go to the floor,
 * walk, tap twice, then return home. Each tap copies the icon's screen pixels into an overlay
 * window and plays a short damped bounce. A run generation, a bounce generation and the desk epoch
 * let every pending callback see that Cancel, Dispose or a newer run has replaced it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Drawing;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk
{
    internal sealed class TaskbarAlertWatcher : IDisposable
    {
        /// <summary>
        /// Shell hook codes that arrive in wParam of the registered SHELLHOOK message; the flash
        /// code is the redraw code with the high bit set.
        /// </summary>
        private const int HshellRedraw = 6;
        private const int HshellFlash = 0x8006;
        /// <summary>
        /// Display affinity values for SetWindowDisplayAffinity: normal, or left out of screen
        /// captures.
        /// </summary>
        private const uint WdaNone = 0x00000000;
        private const uint WdaExcludeFromCapture = 0x00000011;
        /// <summary>
        /// SetWindowPos flags that change only z-order, without moving, resizing or activating the
        /// window.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private static readonly IntPtr HwndTopmost = new IntPtr(-1);
        /// <summary>
        /// Serves twice: as the outer wait on the scan task and as the time budget inside the scan
        /// loop.
        /// </summary>
        private const int ScanTimeoutMs = 300;
        /// <summary>
        /// Limit on w*h*4 bytes for one icon capture; 256x256 (262144 bytes) just fits, 257x256 is
        /// rejected.
        /// </summary>
        private const int MaxCaptureBytes = 256 * 1024;
        /// <summary>
        /// How long a recorded flash stays usable for starting a patrol.
        /// </summary>
        private const double FlashFreshWindowSeconds = 15.0;

        /// <summary>
        /// Kept across runs so MarkVisited history can affect later target choices.
        /// </summary>
        private readonly TaskbarPatrolPlanner _planner = new();
        /// <summary>
        /// Monotonic clock; every timestamp in this class is seconds since construction.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly MainWindow _stage;
        private readonly DeskCompanion _desk;
        private readonly Random _rng;
        /// <summary>
        /// Pixels-per-DIP factor; reads clamp it to at least 0.5, and button and icon rectangles
        /// are divided or multiplied by it.
        /// </summary>
        private readonly Func<double> _scale;
        private readonly Action _onFinished;

        private Window? _hostWindow;
        private HwndSource? _hwndSource;
        private IntPtr _hookHwnd;
        private uint _shellHookMsg;
        private bool _shellHookRegistered;

        private bool _active;
        private bool _scanInFlight;
        private bool _disposed;
        /// <summary>
        /// Raised by every Cancel; scan results and sequence callbacks carry the value from their
        /// start and stop when it no longer matches.
        /// </summary>
        private int _runGen;
        /// <summary>
        /// Raised by Cancel, AbortQuietly and each new bounce; a bounce timer stops once its
        /// captured value is stale.
        /// </summary>
        private int _bounceGen;
        /// <summary>
        /// NegativeInfinity means no pending flash, so HasRecentFlash is false until the hook
        /// records one.
        /// </summary>
        private double _lastFlashAt = double.NegativeInfinity;

        private Window? _bounceWin;
        private Canvas? _bounceCanvas;
        private DispatcherTimer? _bounceTimer;
        /// <summary>
        /// Packed BGRA pixels of the last capture, reused and grown as needed; _usedW/_usedH hold
        /// that capture's size for WipeBuffers.
        /// </summary>
        private byte[] _buf = [];
        private Bitmap? _gdi;
        private WriteableBitmap? _wb;
        private int _usedW;
        private int _usedH;

        [DllImport("user32.dll", EntryPoint = "RegisterShellHookWindow")]
        private static extern bool RegisterShellHookWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "DeregisterShellHookWindow")]
        private static extern bool DeregisterShellHookWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// True from RunPatrolSequence until the pet gets home, the run aborts or Cancel runs.
        /// </summary>
        public bool IsActive => _active;

        public TaskbarAlertWatcher(
            MainWindow stage,
            DeskCompanion desk,
            Random rng,
            Func<double> scale,
            Action onFinished)
        {
            _stage = stage;
            _desk = desk;
            _rng = rng;
            _scale = scale;
            _onFinished = onFinished;
        }

        /// <summary>
        /// Only one host is hooked at a time, so any earlier hook is removed first. If the window
        /// has no handle yet, registration waits for SourceInitialized.
        /// </summary>
        public void AttachShellHook(Window hostWindow)
        {
            if (_disposed || hostWindow == null)
                return;

            DetachShellHook();
            _hostWindow = hostWindow;
            var helper = new WindowInteropHelper(hostWindow);
            var hwnd = helper.Handle;
            if (hwnd != IntPtr.Zero)
            {
                RegisterHookOnHwnd(hwnd);
                return;
            }

            hostWindow.SourceInitialized += OnHostSourceInitialized;
        }

        /// <summary>
        /// Meant to be called repeatedly. It only starts a patrol when nothing is running or
        /// scanning, a flash is fresh and the stricter autonomous checks pass. It never uses the
        /// any-button fallback.
        /// </summary>
        public void TickAutonomous()
        {
            if (_disposed || _active || _scanInFlight)
                return;
            if (!HasRecentFlash(_clock.Elapsed.TotalSeconds))
                return;
            if (!CanStartAutonomous())
                return;

            TriggerPatrol(allowAnyButtonFallback: false);
        }

        /// <summary>
        /// Returns true when a scan has been started, not when a patrol will run; the scan can
        /// still find no target. With allowAnyButtonFallback a patrol can start without a flash,
        /// and the desk's own autonomous behaviour is cancelled. isFresh becomes the alerting flag
        /// on every scanned button.
        /// </summary>
        public bool TriggerPatrol(bool allowAnyButtonFallback)
        {
            if (_disposed)
                return false;
            if (!_stage.PetShown || _stage.HiddenByAny || _stage.Dragging ||
                _desk.IsLocked || _desk.InSystemSequence)
                return false;

            var now = _clock.Elapsed.TotalSeconds;
            var isFresh = HasRecentFlash(now);
            if (!isFresh && !allowAnyButtonFallback)
                return false;

            // Cancel raises _runGen, so runGenAtStart, read after it, marks this run as the only
            // current one.
            Cancel();

            if (_desk.Sleeping)
                _desk.Wake();

            if (allowAnyButtonFallback)
                _desk.CancelAutonomous();

            // Uses up the flash so the same event cannot start a second patrol.
            _lastFlashAt = double.NegativeInfinity;

            var runGenAtStart = _runGen;
            var epoch = _desk.Epoch;
            var scale = Math.Max(0.5, _scale());

            // Keeps TickAutonomous from starting another scan until the dispatcher callback clears
            // it.
            _scanInFlight = true;
            _ = ScanAndDispatchPatrolAsync(isFresh, allowAnyButtonFallback, scale, runGenAtStart, epoch);
            return true;
        }

        /// <summary>
        /// Stops any run or bounce, clears captured pixels and hides the overlay. InSequence is
        /// released only if this watcher had set it.
        /// </summary>
        public void Cancel()
        {
            var wasActive = _active;
            _runGen++;
            _bounceGen++;
            _active = false;
            _scanInFlight = false;
            _bounceTimer?.Stop();
            _bounceTimer = null;
            WipeBuffers();

            if (_bounceWin != null)
            {
                _bounceCanvas?.Children.Clear();
                _bounceWin.Visibility = Visibility.Hidden;
            }

            if (wasActive)
                _desk.InSequence = false;
        }

        /// <summary>
        /// Idempotent. Cancel runs before the hook and GDI bitmap are released, so pending
        /// callbacks see _disposed and a stale generation.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Cancel();
            DetachShellHook();
            _gdi?.Dispose();
            _gdi = null;
            _bounceWin?.Close();
            _bounceWin = null;
            _bounceCanvas = null;
        }

        /// <summary>
        /// One-shot handler: it unsubscribes before doing anything, and does nothing if the watcher
        /// was disposed meanwhile.
        /// </summary>
        private void OnHostSourceInitialized(object? sender, EventArgs e)
        {
            if (_hostWindow == null)
                return;
            _hostWindow.SourceInitialized -= OnHostSourceInitialized;
            if (_disposed)
                return;

            var handle = new WindowInteropHelper(_hostWindow).Handle;
            if (handle != IntPtr.Zero)
                RegisterHookOnHwnd(handle);
        }

        /// <summary>
        /// The shell sends its notifications as the message id returned for "SHELLHOOK"; zero means
        /// no id. The WndProc hook is added only after the window is registered, and failures are
        /// logged, leaving the watcher without flash detection.
        /// </summary>
        private void RegisterHookOnHwnd(IntPtr hwnd)
        {
            try
            {
                _shellHookMsg = RegisterWindowMessage("SHELLHOOK");
                if (_shellHookMsg == 0)
                    return;

                _shellHookRegistered = RegisterShellHookWindow(hwnd);
                if (!_shellHookRegistered)
                    return;

                _hookHwnd = hwnd;
                _hwndSource = HwndSource.FromHwnd(hwnd);
                _hwndSource?.AddHook(ShellHookWndProc);
            }
            catch (Exception ex)
            {
                ProbeLog.Write("taskbar shellhook attach error: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes every step of attaching in turn and resets the handle and flag, so calling it
        /// when nothing is attached does nothing.
        /// </summary>
        private void DetachShellHook()
        {
            if (_hostWindow != null)
            {
                _hostWindow.SourceInitialized -= OnHostSourceInitialized;
                _hostWindow = null;
            }

            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(ShellHookWndProc);
                _hwndSource = null;
            }

            if (_shellHookRegistered && _hookHwnd != IntPtr.Zero)
            {
                try { DeregisterShellHookWindow(_hookHwnd); }
                catch (Exception) { }
            }

            _shellHookRegistered = false;
            _hookHwnd = IntPtr.Zero;
        }

        /// <summary>
        /// Never sets handled and returns zero, so other hooks still see every message. A flash
        /// counts unless the window belongs to this process. A redraw counts only for a non-null
        /// window of another process that is not the foreground window.
        /// </summary>
        private IntPtr ShellHookWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (_shellHookMsg != 0 && msg == _shellHookMsg)
            {
                var code = (int)wParam.ToInt64();
                if (code == HshellFlash)
                {
                    if (!IsOwnProcessWindow(lParam))
                        _lastFlashAt = _clock.Elapsed.TotalSeconds;
                }
                else if (code == HshellRedraw && lParam != IntPtr.Zero &&
                         !IsOwnProcessWindow(lParam) && GetForegroundWindow() != lParam)
                {
                    _lastFlashAt = _clock.Elapsed.TotalSeconds;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Compares the window's owning process id with this process's id; a zero handle never
        /// counts as ours.
        /// </summary>
        private static bool IsOwnProcessWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return false;
            GetWindowThreadProcessId(hwnd, out var pid);
            return (int)pid == Environment.ProcessId;
        }

        /// <summary>
        /// With a flash at 100.0 s, a call at 114.9 s is fresh and one at 115.1 s is not; with
        /// NegativeInfinity the difference is infinite, so it is never fresh.
        /// </summary>
        private bool HasRecentFlash(double nowSeconds) =>
            (nowSeconds - _lastFlashAt) <= FlashFreshWindowSeconds;

        /// <summary>
        /// Stricter than IsRunAlive: it also refuses while the stage is busy, the desk is in a
        /// sequence or asleep, typing or the wand holds, or it is quiet time.
        /// </summary>
        private bool CanStartAutonomous()
        {
            if (!_stage.PetShown || _stage.HiddenByAny || _stage.Busy || _stage.Dragging)
                return false;
            if (_desk.InSequence || _desk.Sleeping || _desk.IsLocked)
                return false;
            if (_desk.TypingHold?.Invoke() == true)
                return false;
            if (_desk.IsWandActive?.Invoke() == true)
                return false;
            if (Win32Signals.IsFullscreenOrPresenting())
                return false;
            if (Win32Signals.IsQuietTime())
                return false;
            return true;
        }

        /// <summary>
        /// The scan runs on the thread pool and is raced against a ScanTimeoutMs delay. If the
        /// delay wins, buttons stays null and the scan's late result is dropped.
        /// ConfigureAwait(false) may leave the continuation off the UI thread, so all state changes
        /// happen inside Dispatcher.InvokeAsync.
        /// </summary>
        private async Task ScanAndDispatchPatrolAsync(
            bool markAlerting,
            bool allowAnyButtonFallback,
            double scale,
            int runGen,
            int epoch)
        {
            List<TaskbarButtonRect>? buttons = null;
            try
            {
                var scanTask = Task.Run(() => ScanTaskbarButtons(scale, markAlerting));
                var completed = await Task.WhenAny(scanTask, Task.Delay(ScanTimeoutMs)).ConfigureAwait(false);
                if (completed == scanTask)
                    buttons = await scanTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ProbeLog.Write("taskbarpatrol scan error: " + ex.Message);
            }

            if (_disposed)
                return;
            await _stage.Dispatcher.InvokeAsync(() =>
            {
                // Only the current run may clear the flag, so a stale scan finishing late cannot
                // clear the flag of a newer scan.
                if (_runGen == runGen)
                    _scanInFlight = false;

                if (!IsRunAlive(runGen, epoch))
                    return;
                // Autonomous runs check again because the pet's state may have changed while the
                // scan ran.
                if (!allowAnyButtonFallback && !CanStartAutonomous())
                    return;

                var bounds = Screens.Primary(scale);
                var petWidth = MainWindow.PetSizeDip;
                var now = _clock.Elapsed.TotalSeconds;

                // An empty or timed-out scan gives no plan, which leads to the edge fallback or to
                // returning quietly.
                TaskbarPatrolPlan? plan = buttons != null && buttons.Count > 0
                    ? _planner.SelectTarget(
                        buttons,
                        bounds.Left,
                        bounds.Right,
                        _stage.FootX,
                        petWidth,
                        now,
                        allowAnyButtonFallback)
                    : null;

                Rect? iconRectPx = null;
                double standX;
                bool faceRight;

                if (plan is { } p)
                {
                    _planner.MarkVisited(p.Target.Key, now);
                    standX = p.StandX;
                    faceRight = p.FaceRight;
                    // The planner works in DIPs; the icon rectangle is turned back into physical
                    // pixels for screen capture.
                    iconRectPx = new Rect(
                        p.Target.Left * scale,
                        p.Target.Top * scale,
                        p.Target.Width * scale,
                        p.Target.Height * scale);
                    ProbeLog.Write($"taskbarpatrol target={p.Target.Key} standX={standX:F0}");
                }
                else if (allowAnyButtonFallback)
                {
                    // Fallback stands 45% across the primary screen, or 1.6 pet widths to the side
                    // nearer the centre if that spot is within 1.1 widths of the pet. Example:
                    // bounds 0..1920, pet width 100, foot at 900 gives 864, which is too close,
                    // and 900 is left of 960, so the target becomes 1060 before clamping. No icon
                    // rectangle is set, so no bounce plays.
                    var edgeX = bounds.Left + bounds.Width * 0.45;
                    if (Math.Abs(edgeX - _stage.FootX) < petWidth * 1.1)
                        edgeX = _stage.FootX + (_stage.FootX > bounds.Left + bounds.Width * 0.5 ? -1.6 : 1.6) * petWidth;
                    edgeX = ScreenBoundsGuard.ClampFootX(edgeX, bounds.Left, bounds.Right, petWidth, marginBodies: 0.72);
                    standX = edgeX;
                    faceRight = edgeX >= _stage.FootX;
                    ProbeLog.Write($"taskbarpatrol fallback edge standX={standX:F0}");
                }
                else
                {
                    return;
                }

                RunPatrolSequence(standX, faceRight, iconRectPx, runGen, epoch);
            });
        }

        /// <summary>
        /// Sets _active and InSequence before any movement. Each later callback returns silently if
        /// it was superseded, since Cancel has already cleaned up, and calls AbortQuietly if the
        /// run is merely no longer alive.
        /// </summary>
        private void RunPatrolSequence(double standX, bool faceRight, Rect? iconRectPx, int runGen, int epoch)
        {
            _active = true;
            _desk.InSequence = true;

            _desk.GoToFloorThen(() =>
            {
                if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                    return;
                if (!IsRunAlive(runGen, epoch))
                {
                    AbortQuietly();
                    return;
                }

                _stage.WalkTo(
                    standX,
                    () =>
                    {
                        if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                            return;
                        if (!IsRunAlive(runGen, epoch))
                        {
                            AbortQuietly();
                            return;
                        }

                        // Turns toward the icon and pauses 0.55 s before the first tap.
                        _stage.Face(faceRight);
                        _stage.Idle();
                        _stage.Wait(0.55, () => ExecutePatTap(1, iconRectPx, runGen, epoch));
                    },
                    allowNonIdle: true,
                    endFacingRight: faceRight);
            }, null, null, null, true);
        }

        /// <summary>
        /// Plays exactly two taps. The first uses the "wp" clip whenever the stage has it; the
        /// second uses it with probability 0.65. Each tap bounces the icon if there is one.
        /// </summary>
        private void ExecutePatTap(int tapNumber, Rect? iconRectPx, int runGen, int epoch)
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                return;
            if (!IsRunAlive(runGen, epoch))
            {
                AbortQuietly();
                return;
            }

            if (iconRectPx is { } r)
                TriggerIconMicroBounce(r);

            var clip = _stage.HasClip("wp") && (tapNumber == 1 || _rng.NextDouble() < 0.65)
                ? "wp"
                : "pat";

            Action onClipDone = () =>
            {
                if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                    return;
                if (!IsRunAlive(runGen, epoch))
                {
                    AbortQuietly();
                    return;
                }

                // After tap 1 a 0.35 s pause leads to tap 2; after tap 2 a 1.4 s pause leads to
                // the walk home.
                if (tapNumber < 2)
                {
                    _stage.Idle();
                    _stage.Wait(0.35, () => ExecutePatTap(2, iconRectPx, runGen, epoch));
                    return;
                }

                _stage.Idle();
                _stage.Wait(1.4, () => FinishAndReturnHome(runGen, epoch));
            };

            // If the clip cannot be played, the follow-up runs at once so the chain still moves
            // on.
            if (!_stage.InterruptAndPlay(
                    clip,
                    InterruptLevel.System,
                    onClipDone,
                    1.0))
            {
                onClipDone();
            }
        }

        /// <summary>
        /// If the run is no longer alive, the flags are cleared and _onFinished is not called.
        /// _onFinished fires only after GoHome completes for the current run.
        /// </summary>
        private void FinishAndReturnHome(int runGen, int epoch)
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                return;
            var wasActive = _active;

            if (!IsRunAlive(runGen, epoch))
            {
                _active = false;
                if (wasActive)
                    _desk.InSequence = false;
                return;
            }

            _desk.GoHome(() =>
            {
                if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                    return;
                _active = false;
                _desk.InSequence = false;
                _onFinished();
            });
        }

        /// <summary>
        /// Same cleanup as Cancel, except that _runGen and _scanInFlight are left unchanged.
        /// </summary>
        private void AbortQuietly()
        {
            var wasActive = _active;
            _active = false;
            _bounceGen++;
            _bounceTimer?.Stop();
            _bounceTimer = null;
            WipeBuffers();

            if (_bounceWin != null)
            {
                _bounceCanvas?.Children.Clear();
                _bounceWin.Visibility = Visibility.Hidden;
            }

            if (wasActive)
                _desk.InSequence = false;
        }

        /// <summary>
        /// Checks generation and epoch first, then the pet's visibility, dragging, lock and
        /// fullscreen or presenting state.
        /// </summary>
        private bool IsRunAlive(int runGen, int epoch)
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                return false;
            if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny)
                return false;
            if (_desk.IsLocked)
                return false;
            if (Win32Signals.IsFullscreenOrPresenting())
                return false;
            return true;
        }

        /// <summary>
        /// Runs off the UI thread. It finds the taskbar window, collects its UI Automation button
        /// descendants, and examines at most 48 within ScanTimeoutMs. Rectangles are converted to
        /// DIPs and kept only if between 18x18 and 280x120. An empty list covers a missing taskbar
        /// and UI Automation failure alike.
        /// </summary>
        private static List<TaskbarButtonRect> ScanTaskbarButtons(double scale, bool markAlerting)
        {
            var result = new List<TaskbarButtonRect>();
            var tray = FindWindow("Shell_TrayWnd", null);
            if (tray == IntPtr.Zero)
                return result;

            try
            {
                var root = AutomationElement.FromHandle(tray);
                if (root == null)
                    return result;

                var buttons = root.FindAll(TreeScope.Subtree,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
                if (buttons == null || buttons.Count == 0)
                    return result;

                var sw = Stopwatch.StartNew();
                var examined = 0;
                foreach (AutomationElement el in buttons)
                {
                    if (++examined > 48 || sw.ElapsedMilliseconds >= ScanTimeoutMs)
                        break;
                    try
                    {
                        var rect = el.Current.BoundingRectangle;
                        if (rect.IsEmpty)
                            continue;

                        var left = rect.Left / scale;
                        var top = rect.Top / scale;
                        var right = rect.Right / scale;
                        var bottom = rect.Bottom / scale;
                        var w = right - left;
                        var h = bottom - top;
                        if (w < 18 || h < 18 || w > 280 || h > 120)
                            continue;

                        var runtime = el.GetRuntimeId();
                        // Keys come from the runtime id, or else from the rounded position in tens
                        // of DIPs; left 437, top 1040 gives "tb:44:104".
                        var key = runtime is { Length: > 0 }
                            ? "tb:" + string.Join("-", runtime)
                            : $"tb:{Math.Round(left / 10):0}:{Math.Round(top / 10):0}";

                        // The scan cannot tell which button flashed, so every button gets the same
                        // alerting flag.
                        result.Add(new TaskbarButtonRect(key, left, top, right, bottom, markAlerting));
                    }
                    catch (Exception)
                    {
                        // Stale element or COM hiccup — skip quietly.
                    }
                }
            }
            catch (Exception)
            {
                // UIA unavailable — caller falls back.
            }

            return result;
        }

        /// <summary>
        /// Creates a hidden, transparent, topmost, non-activating, click-through overlay once.
        /// After its handle exists it is left out of screen capture, so later icon captures never
        /// copy the overlay itself.
        /// </summary>
        private void EnsureBounceOverlay()
        {
            if (_bounceWin != null)
                return;

            _bounceCanvas = new Canvas { IsHitTestVisible = false };
            _bounceWin = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                IsHitTestVisible = false,
                Content = _bounceCanvas,
                Visibility = Visibility.Hidden,
            };

            _bounceWin.SourceInitialized += (_, _) =>
            {
                var handle = new WindowInteropHelper(_bounceWin).Handle;
                if (handle != IntPtr.Zero)
                    SetWindowDisplayAffinity(handle, WdaExcludeFromCapture);
            };
        }

        /// <summary>
        /// Setting the stage topmost again puts it above the overlay that was just shown as
        /// topmost.
        /// </summary>
        private void KeepStageAboveBounce()
        {
            var stage = new WindowInteropHelper(_stage).Handle;
            if (stage != IntPtr.Zero)
            {
                SetWindowPos(stage, HwndTopmost, 0, 0, 0, 0,
                    SwpNoMove | SwpNoSize | SwpNoActivate);
            }
        }

        /// <summary>
        /// The stage is left out of capture only while the icon is copied, so the pet is not in the
        /// pixels; the finally resets affinity only if the change worked. The overlay adds 6 DIPs
        /// above and 4 below the icon as room for the movement.
        /// </summary>
        private void TriggerIconMicroBounce(Rect iconRectPx)
        {
            if (_disposed || _stage.HiddenByAny || Win32Signals.IsFullscreenOrPresenting())
                return;

            EnsureBounceOverlay();
            var scale = Math.Max(0.5, _scale());

            var stageHandle = new WindowInteropHelper(_stage).Handle;
            var excluded = false;
            Int32Rect? captured;
            try
            {
                if (stageHandle != IntPtr.Zero)
                    excluded = SetWindowDisplayAffinity(stageHandle, WdaExcludeFromCapture);

                captured = CaptureIconRect(iconRectPx);
            }
            finally
            {
                if (excluded && stageHandle != IntPtr.Zero)
                    SetWindowDisplayAffinity(stageHandle, WdaNone);
            }

            if (captured is not { } px)
                return;

            var wb = UploadIconBitmap(px);
            var win = _bounceWin!;
            var canvas = _bounceCanvas!;

            var dipW = px.Width / scale;
            var dipH = px.Height / scale;

            win.Left = px.X / scale;
            // Window positions use pixel coordinates divided by the current scale.
            win.Top = px.Y / scale - 6.0;
            win.Width = dipW;
            win.Height = dipH + 6.0 + 4.0;

            canvas.Children.Clear();
            var translate = new TranslateTransform();
            var iconRect = new System.Windows.Shapes.Rectangle
            {
                Width = dipW,
                Height = dipH,
                Fill = new ImageBrush(wb) { Stretch = Stretch.Fill },
                RenderTransform = translate,
            };
            Canvas.SetLeft(iconRect, 0);
            Canvas.SetTop(iconRect, 6.0);
            canvas.Children.Add(iconRect);
            win.Visibility = Visibility.Visible;

            KeepStageAboveBounce();

            _bounceTimer?.Stop();
            // Any later bounce or Cancel raises _bounceGen, which stops this timer on its next
            // tick.
            var gen = ++_bounceGen;
            var sw = Stopwatch.StartNew();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _bounceTimer = timer;
            timer.Tick += (_, _) =>
            {
                if (_disposed || gen != _bounceGen)
                {
                    timer.Stop();
                    return;
                }

                // Normalised time over a 0.36 s animation at about 16 ms per tick; at the end the
                // overlay is hidden and the pixels are wiped.
                var t = sw.Elapsed.TotalSeconds / 0.36;
                if (t >= 1.0)
                {
                    timer.Stop();
                    win.Visibility = Visibility.Hidden;
                    canvas.Children.Clear();
                    WipeBuffers();
                    return;
                }

                // Damped sine: at t = 0.25, exp(-1.05) = 0.35 times sin(0.55 pi) = 0.99, times 4.2
                // gives about 1.45 DIP of offset, kept within plus or minus 4.2.
                var damped = Math.Exp(-4.2 * t) * Math.Sin(t * Math.PI * 2.2);
                translate.Y = Math.Clamp(damped * 4.2, -4.2, 4.2);
            };
            timer.Start();
        }

        /// <summary>
        /// Rounds the rectangle outward to whole pixels and clips it to the virtual screen. It
        /// returns null for pieces under 12 px on a side or over MaxCaptureBytes. The GDI bitmap is
        /// reused while the size stays the same.
        /// </summary>
        private Int32Rect? CaptureIconRect(Rect r)
        {
            var virt = System.Windows.Forms.SystemInformation.VirtualScreen;
            var left = Math.Max((int)Math.Floor(r.Left), virt.Left);
            var top = Math.Max((int)Math.Floor(r.Top), virt.Top);
            var right = Math.Min((int)Math.Ceiling(r.Right), virt.Right);
            var bottom = Math.Min((int)Math.Ceiling(r.Bottom), virt.Bottom);
            var w = right - left;
            var h = bottom - top;
            if (w < 12 || h < 12 || w * h * 4 > MaxCaptureBytes)
                return null;

            if (_gdi == null || _gdi.Width != w || _gdi.Height != h)
            {
                _gdi?.Dispose();
                _gdi = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }

            using (var g = Graphics.FromImage(_gdi))
                g.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(w, h));

            var stride = w * 4;
            var required = stride * h;
            // The buffer grows to at least double its size, so repeated small increases do not
            // reallocate each time.
            if (_buf.Length < required)
                _buf = new byte[Math.Max(required, _buf.Length * 2)];

            var data = _gdi.LockBits(
                new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Copies row by row because the GDI stride can differ from the packed w*4 stride
                // used by _buf.
                for (var row = 0; row < h; row++)
                    Marshal.Copy(data.Scan0 + row * data.Stride, _buf, row * stride, stride);
            }
            finally
            {
                _gdi.UnlockBits(data);
            }

            // Every alpha byte is set opaque so the icon draws solid whatever the screen copy left
            // in the alpha channel.
            for (var i = 3; i < required; i += 4)
                _buf[i] = 255;

            _usedW = w;
            _usedH = h;
            return new Int32Rect(left, top, w, h);
        }

        /// <summary>
        /// Reuses the WriteableBitmap while the size matches; Format32bppArgb memory order matches
        /// Bgra32, so the buffer uploads unchanged.
        /// </summary>
        private WriteableBitmap UploadIconBitmap(Int32Rect px)
        {
            var w = px.Width;
            var h = px.Height;
            var stride = w * 4;

            if (_wb == null || _wb.PixelWidth != w || _wb.PixelHeight != h)
                _wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);

            _wb.WritePixels(new Int32Rect(0, 0, w, h), _buf, stride, 0);
            return _wb;
        }

        /// <summary>
        /// Zeroes the pixel buffer, writes those zeros into the WriteableBitmap if it still has the
        /// last capture's size, and clears the GDI bitmap. Resetting _usedW/_usedH makes a second
        /// call skip the bitmap upload.
        /// </summary>
        private void WipeBuffers()
        {
            if (_buf.Length > 0)
                Array.Clear(_buf, 0, _buf.Length);

            if (_wb != null && _usedW > 0 && _usedH > 0 &&
                _wb.PixelWidth == _usedW && _wb.PixelHeight == _usedH &&
                _buf.Length >= _usedW * _usedH * 4)
            {
                _wb.WritePixels(new Int32Rect(0, 0, _usedW, _usedH), _buf, _usedW * 4, 0);
            }

            if (_gdi != null)
            {
                using var g = Graphics.FromImage(_gdi);
                g.Clear(System.Drawing.Color.Transparent);
            }

            _usedW = _usedH = 0;
        }
    }
}
