/*
 * Makes the pet hop across real desktop icons when the shell's icon list can be read through UI
 * Automation, or across a drawn three-tile ladder when the caller allows that fallback.
 * TryPushDesktopIcon cancels any earlier run and records the run generation and the companion's
 * epoch. It then scans icon bounds on a worker thread; the icons are filtered and planned on the
 * dispatcher, and the steps are played as a chain of walk, jump and wait callbacks. Every callback
 * compares the captured generation and epoch with the current ones, so Cancel, which increments
 * _runGen, orphans all pending work of an older run. Landing feedback uses a separate _feedbackGen
 * so that each new animation stops the previous timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenvoLia.App;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// Real desktop-icon push when the shell exposes icon bounds via UI Automation; otherwise a visible demo ladder.
/// Shadow windows know nothing about real icon identity; they only share coordinates.
/// </summary>
internal sealed class DesktopIconPusher : IDisposable
{
    /// <summary>
    /// Display-affinity value applied to both overlay windows so they are left out of screen
    /// captures.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x00000011;
    /// <summary>
    /// Caps how many UI Automation list items are examined; the counter also counts items skipped
    /// for size, so fewer than 64 rectangles can come back.
    /// </summary>
    private const int MaxIcons = 64;
    /// <summary>
    /// Extended-style index and flags: overlays ignore mouse input, stay off the taskbar and task
    /// switcher, and never take activation.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// SetWindowPos flags that change only Z-order, leaving position, size and focus untouched.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    /// <summary>
    /// Insert-after handle that makes a window topmost.
    /// </summary>
    private static readonly nint HwndTopmost = new IntPtr(-1);

    private readonly MainWindow _stage;
    private readonly DeskCompanion _desk;
    private readonly Random _rng;
    private readonly Func<double> _scale;
    /// <summary>
    /// Invoked only when a run ends naturally while it is still alive.
    /// </summary>
    private readonly Action _onFinished;
    /// <summary>
    /// Receives a continuation and returns true if it takes over; the continuation is
    /// CompleteSequence for this run, which still checks the generation and epoch.
    /// </summary>
    private readonly Func<Action, bool>? _onBridgeToWindow;

    /// <summary>
    /// Shadow overlay and its canvas are created lazily, reused across runs, and only hidden
    /// between runs; they are closed in Dispose.
    /// </summary>
    private Window? _shadowWin;
    private Canvas? _shadowCanvas;
    /// <summary>
    /// Demo ladder window is closed and recreated for each demo run.
    /// </summary>
    private Window? _demoWin;
    private DispatcherTimer? _feedbackTimer;
    /// <summary>
    /// Incremented by Cancel; a callback that captured an older value returns without doing
    /// anything.
    /// </summary>
    private int _runGen;
    /// <summary>
    /// Incremented by Cancel and by each new landing animation; a timer whose captured value no
    /// longer matches stops itself.
    /// </summary>
    private int _feedbackGen;
    /// <summary>
    /// True from StartLadderSequence until the run completes or is cancelled; set false early when
    /// the ladder bridges into a window climb.
    /// </summary>
    private bool _active;
    private bool _disposed;

    public DesktopIconPusher(
        MainWindow stage,
        DeskCompanion desk,
        Random rng,
        Func<double> scale,
        Action onFinished,
        Func<Action, bool>? onBridgeToWindow = null)
    {
        _stage = stage;
        _desk = desk;
        _rng = rng;
        _scale = scale;
        _onFinished = onFinished;
        _onBridgeToWindow = onBridgeToWindow;
    }

    /// <summary>
    /// Turns false on bridging even though _desk.InSequence is left set for the bridged climb.
    /// </summary>
    public bool IsActive => _active;

    /// <summary>
    /// Returning true means only that a scan was started; the scan may find nothing and end without
    /// a sequence. The task is not awaited.
    /// </summary>
    public bool TryPushDesktopIcon(bool allowDemoFallback)
    {
        if (_disposed || !_stage.PetShown || _stage.HiddenByAny || _stage.Dragging)
            return false;
        if (Win32Signals.IsFullscreenOrPresenting())
            return false;

        // Cancel runs before the generation is read, so this run captures a fresh value and any
        // older scan or step chain is dropped.
        Cancel();
        var run = _runGen;
        var epoch = _desk.Epoch;
        var scale = _scale();
        var footX = _stage.FootX;
        _ = ScanAndStartAsync(footX, scale, allowDemoFallback, run, epoch);
        return true;
    }

    /// <summary>
    /// Can be called at any time; _desk.InSequence is reset only while _active is true, so repeated
    /// calls change the companion once.
    /// </summary>
    public void Cancel()
    {
        _runGen++;
        _feedbackGen++;
        _feedbackTimer?.Stop();
        _feedbackTimer = null;

        // The shadow window is hidden rather than closed so the next real run can reuse it.
        if (_shadowWin != null)
        {
            _shadowCanvas?.Children.Clear();
            _shadowWin.Visibility = Visibility.Hidden;
        }

        CloseDemoLadder();

        if (_active)
        {
            _active = false;
            _desk.InSequence = false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // _disposed is set before Cancel, so callbacks already queued see it and return.
        _disposed = true;
        Cancel();
        _shadowWin?.Close();
        _shadowWin = null;
        _shadowCanvas = null;
    }

    /// <summary>
    /// Runs the scan off the UI thread and then does all filtering, planning and window work back
    /// on the dispatcher.
    /// </summary>
    private async Task ScanAndStartAsync(double footX, double scale, bool allowDemoFallback, int runGen, int epoch)
    {
        List<DesktopIconRect> iconsDip;
        try
        {
            // ConfigureAwait(false) resumes on a pool thread; that is why the rest of the work is
            // marshalled through Dispatcher.InvokeAsync.
            iconsDip = await Task.Run(() => FindDesktopIconsDip(scale)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed scan counts as zero icons, so the demo fallback can still run.
            ProbeLog.Write($"iconhop scan error: {ex.Message}");
            iconsDip = new List<DesktopIconRect>();
        }

        if (_disposed)
            return;

        await _stage.Dispatcher.InvokeAsync(() =>
        {
            // The scan takes time; the pet may have been cancelled, reset, dragged or hidden
            // meanwhile, and then nothing starts.
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                return;
            if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny)
                return;
            if (Win32Signals.IsFullscreenOrPresenting())
                return;

            // Area is the screen region under the pet's foot in DIP; icons on other screens are
            // dropped.
            var area = Screens.At(footX, scale);
            var wins = WindowGeometry.Visible(scale);
            var uncovered = new List<DesktopIconRect>();
            foreach (var icon in iconsDip)
            {
                var rect = new Rect(icon.Left, icon.Top, icon.Width, icon.Height);
                // An icon counts only if it overlaps that area and no visible app window covers
                // it.
                if (area.IntersectsWith(rect) && !WindowGeometry.IsCoveredByAnyAppWindow(rect, wins))
                    uncovered.Add(icon);
            }

            // The planner gets the live FootX read now, not the footX captured before the scan.
            var realSteps = IconSteppingPlanner.PlanIconLadder(uncovered, area.Left, area.Top, area.Right, area.Bottom, MainWindow.PetSizeDip, _stage.FootX, _rng);
            if (realSteps is { Count: > 0 })
            {
                ProbeLog.Write($"iconhop real steps={realSteps.Count} uncovered={uncovered.Count}");
                StartLadderSequence(realSteps, area, isDemoLadder: false, runGen, epoch);
                return;
            }

            if (allowDemoFallback)
            {
                var demoIcons = BuildDemoLadderIcons(area);
                // Demo planning starts from 80 DIP inside the area's left edge instead of the
                // pet's position, matching the tiles laid out from the left.
                var demoSteps = IconSteppingPlanner.PlanIconLadder(demoIcons, area.Left, area.Top, area.Right, area.Bottom, MainWindow.PetSizeDip, area.Left + 80, _rng);
                if (demoSteps is { Count: > 0 })
                {
                    ProbeLog.Write($"iconhop demo fallback steps={demoSteps.Count}");
                    // The ladder is shown first so the tile transforms exist when
                    // AnimateDemoTileBounce looks them up by step index.
                    ShowDemoLadder(demoSteps);
                    StartLadderSequence(demoSteps, area, isDemoLadder: true, runGen, epoch);
                    return;
                }
            }

            // No steps were planned: _active and InSequence are untouched, and the caller only
            // sees the earlier true.
            ProbeLog.Write("iconhop: no uncovered desktop icon");
        });
    }

    /// <summary>
    /// Marks the companion as busy, sends it to the floor, walks it to an approach point beside the
    /// first landing, then starts step 0.
    /// </summary>
    private void StartLadderSequence(List<IconStepNode> steps, Rect area, bool isDemoLadder, int runGen, int epoch)
    {
        if (!isDemoLadder)
            EnsureShadowOverlay();

        _active = true;
        _desk.InSequence = true;

        var first = steps[0];
        // Approach from the side the pet already stands on. With a 100 DIP pet, hop is 72; if the
        // pet is left of a landing at 500, it walks to 428, clamped inside the area.
        var down = _stage.FootX < first.LandingX;
        var hop = MainWindow.PetSizeDip * 0.72;
        var approachX = ScreenBoundsGuard.ClampFootX(first.LandingX + (down ? -hop : hop), area.Left, area.Right, MainWindow.PetSizeDip, 0.72);

        _desk.GoToFloorThen(() =>
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                return;
            // A still-current run that is no longer alive (hidden, dragged, fullscreen) is aborted
            // rather than silently dropped.
            if (!IsRunAlive(runGen, epoch))
            {
                AbortSequence(runGen, epoch);
                return;
            }

            _stage.WalkTo(approachX, () => ExecuteStep(steps, 0, area, isDemoLadder, runGen, epoch), false, true);
        }, null, null, null, true);
    }

    /// <summary>
    /// Plays one jump per call, recursing through the jump and wait callbacks until index passes
    /// the last step.
    /// </summary>
    private void ExecuteStep(List<IconStepNode> steps, int index, Rect area, bool isDemoLadder, int runGen, int epoch)
    {
        if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
            return;
        if (!IsRunAlive(runGen, epoch))
        {
            AbortSequence(runGen, epoch);
            return;
        }

        if (index >= steps.Count)
        {
            // A real ladder may hand off to a window climb; the bridge receives CompleteSequence
            // as its continuation.
            if (!isDemoLadder && _onBridgeToWindow != null && _onBridgeToWindow(() => CompleteSequence(area, runGen, epoch)))
            {
                // Only _active is cleared; InSequence stays true because the bridged climb is
                // still running.
                _active = false;
                ProbeLog.Write("iconhop bridging into window text-line climb");
                return;
            }

            CompleteSequence(area, runGen, epoch);
            return;
        }

        var node = steps[index];
        var isLast = index == steps.Count - 1;
        // Screen Y grows downward, so a positive rise means the landing is higher; a rise up to
        // JumpSmallMaxRiseBodies pet heights asks for a small hop.
        var rise = _stage.FootY - node.LandingFootY;
        var small = rise <= MotionParams.JumpSmallMaxRiseBodies * MainWindow.PetSizeDip;
        ProbeLog.Write($"iconhop step {index + 1}/{steps.Count} -> ({node.LandingX:F0},{node.LandingFootY:F0}) rise={rise:F0}");

        _stage.JumpTo(node.LandingX, node.LandingFootY, () =>
        {
            if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                return;
            if (!IsRunAlive(runGen, epoch))
            {
                AbortSequence(runGen, epoch);
                return;
            }

            // Demo landings bounce the drawn tile; real landings get a contact shadow because the
            // real icon can't be moved.
            if (isDemoLadder)
                AnimateDemoTileBounce(index, node.DepressDip);
            else
                AnimateRealIconContactShadow(node);

            // Pause after landing: 0.25 s on the last step, otherwise random between 0.20 and 0.38
            // s.
            var dwell = isLast ? 0.25 : 0.20 + _rng.NextDouble() * 0.18;
            _stage.Wait(dwell, () => ExecuteStep(steps, index + 1, area, isDemoLadder, runGen, epoch));
        }, isLast, midAir: false, null, toWindow: false, fastHop: !isLast, preferSmallHop: small);
    }

    /// <summary>
    /// Removes the feedback overlays, returns the pet to the floor if it ended up high, then
    /// reports completion.
    /// </summary>
    private void CompleteSequence(Rect area, int runGen, int epoch)
    {
        if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
            return;

        CloseDemoLadder();
        if (_shadowWin != null)
        {
            _shadowCanvas?.Children.Clear();
            _shadowWin.Visibility = Visibility.Hidden;
        }

        // Goes back to the floor only when more than a quarter body from the area bottom; with a
        // 100 DIP pet, 30 DIP above triggers it and 20 does not.
        if (Math.Abs(_stage.FootY - area.Bottom) > 0.25 * MainWindow.PetSizeDip && IsRunAlive(runGen, epoch))
        {
            _desk.GoToFloorThen(() =>
            {
                if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
                    return;
                _active = false;
                // _onFinished runs only for a live run; otherwise only the companion's sequence
                // flag is cleared.
                if (IsRunAlive(runGen, epoch))
                    _onFinished();
                else
                    _desk.InSequence = false;
            }, null, null, null, true);
            return;
        }

        _active = false;
        if (IsRunAlive(runGen, epoch))
            _onFinished();
        else
            _desk.InSequence = false;
    }

    /// <summary>
    /// Adds pet visibility, dragging and fullscreen checks to the staleness test. Callers return
    /// quietly when stale but abort when the run is current yet no longer alive.
    /// </summary>
    private bool IsRunAlive(int runGen, int epoch) =>
        !_disposed
        && _runGen == runGen
        && _desk.Epoch == epoch
        && _stage.PetShown
        && !_stage.Dragging
        && !_stage.HiddenByAny
        && !Win32Signals.IsFullscreenOrPresenting();

    /// <summary>
    /// Cancels the run and sends the pet home only when it is visible and free to move.
    /// </summary>
    private void AbortSequence(int runGen, int epoch)
    {
        if (_disposed || _runGen != runGen || _desk.Epoch != epoch)
            return;
        ProbeLog.Write("iconhop aborted");
        Cancel();
        if (_stage.PetShown && !_stage.Dragging && !_stage.HiddenByAny && !Win32Signals.IsFullscreenOrPresenting())
            _desk.GoHome();
    }

    /// <summary>
    /// Runs on a worker thread. UI Automation bounds are in physical pixels and are divided by the
    /// one scale to get DIP. A non-positive scale yields nothing, items under 16 px on a side are
    /// ignored, a failing item is skipped, and a failure of the query discards everything
    /// collected.
    /// </summary>
    private static List<DesktopIconRect> FindDesktopIconsDip(double scale)
    {
        if (scale <= 0)
            return new List<DesktopIconRect>();

        var lv = FindDesktopListViewHwnd();
        if (lv == IntPtr.Zero)
            return new List<DesktopIconRect>();

        var list = new List<DesktopIconRect>();
        try
        {
            var root = AutomationElement.FromHandle(lv);
            var items = root.FindAll(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
            var n = 0;
            foreach (AutomationElement item in items)
            {
                if (++n > MaxIcons)
                    break;
                try
                {
                    var r = item.Current.BoundingRectangle;
                    if (r.IsEmpty || r.Width < 16 || r.Height < 16)
                        continue;
                    list.Add(new DesktopIconRect(r.Left / scale, r.Top / scale, r.Right / scale, r.Bottom / scale));
                }
                catch
                {
                    /* skip */
                }
            }
        }
        catch
        {
            return new List<DesktopIconRect>();
        }

        return list;
    }

    /// <summary>
    /// Finds the desktop icon list view: first under Progman, then by searching top-level windows
    /// for any SHELLDLL_DefView that holds a SysListView32. Returns zero if none exists.
    /// </summary>
    private static nint FindDesktopListViewHwnd()
    {
        var progman = FindWindow("Progman", null);
        if (progman != IntPtr.Zero)
        {
            var defView = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (defView != IntPtr.Zero)
            {
                var lv = FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
                if (lv != IntPtr.Zero)
                    return lv;
            }
        }

        var found = IntPtr.Zero;
        EnumWindows((hwnd, _) =>
        {
            var dv = FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (dv != IntPtr.Zero)
            {
                var lv = FindWindowEx(dv, IntPtr.Zero, "SysListView32", null);
                if (lv != IntPtr.Zero)
                {
                    found = lv;
                    // Returning false stops EnumWindows at the first match.
                    return false;
                }
            }

            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Creates the shadow window hidden; the extended styles are applied in SourceInitialized, when
    /// it first gets a handle.
    /// </summary>
    private void EnsureShadowOverlay()
    {
        if (_shadowWin != null)
            return;

        _shadowCanvas = new Canvas { IsHitTestVisible = false };
        _shadowWin = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            IsHitTestVisible = false,
            Content = _shadowCanvas,
            Visibility = Visibility.Hidden,
        };
        _shadowWin.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_shadowWin).Handle;
            if (h == IntPtr.Zero)
                return;
            SetWindowDisplayAffinity(h, WdaExcludeFromCapture);
            var ex = GetWindowLong(h, GwlExStyle);
            SetWindowLong(h, GwlExStyle, ex | WsExTransparent | WsExToolWindow | WsExNoActivate);
        };
    }

    /// <summary>
    /// Re-asserts the pet window as topmost, then places the overlay directly beneath it, so
    /// topmost overlays never cover the pet.
    /// </summary>
    private void KeepStageAbove(Window lowerWindow)
    {
        var stageHwnd = new WindowInteropHelper(_stage).Handle;
        var lowerHwnd = new WindowInteropHelper(lowerWindow).Handle;
        if (stageHwnd != IntPtr.Zero)
            SetWindowPos(stageHwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        if (lowerHwnd != IntPtr.Zero && stageHwnd != IntPtr.Zero)
            SetWindowPos(lowerHwnd, stageHwnd, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    /// <summary>
    /// Draws a soft ellipse under the landing point that dips and squashes briefly to suggest the
    /// icon giving way.
    /// </summary>
    private void AnimateRealIconContactShadow(IconStepNode node)
    {
        EnsureShadowOverlay();
        var win = _shadowWin!;
        var canvas = _shadowCanvas!;
        // Shadow width is 72% of the icon width clamped to 34..68 DIP; a 48 DIP icon gives 34.56
        // and a 100 DIP icon gives 68. The window adds 6/4 DIP margins around it.
        var w = Math.Clamp(node.Icon.Width * 0.72, 34, 68);
        var h = 14.0;
        win.Left = node.LandingX - w * 0.5 - 6;
        win.Top = node.LandingFootY - h * 0.5 - 4;
        win.Width = w + 12;
        win.Height = h + 14;
        canvas.Children.Clear();

        var gradient = new RadialGradientBrush(
            Color.FromArgb(70, 28, 23, 20),
            Color.FromArgb(0, 28, 23, 20));
        gradient.Freeze();

        var scale = new ScaleTransform(1, 1, w * 0.5, h * 0.5);
        var translate = new TranslateTransform();
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(translate);
        var shadow = new Ellipse { Width = w, Height = h, Fill = gradient, RenderTransform = group };
        Canvas.SetLeft(shadow, 6);
        Canvas.SetTop(shadow, 4);
        canvas.Children.Add(shadow);
        win.Visibility = Visibility.Visible;
        KeepStageAbove(win);

        // Claiming a new feedback generation stops any earlier shadow or bounce timer on its next
        // tick.
        var gen = ++_feedbackGen;
        var sw = Stopwatch.StartNew();
        _feedbackTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _feedbackTimer = timer;
        timer.Tick += (_, _) =>
        {
            if (_disposed || _feedbackGen != gen)
            {
                timer.Stop();
                return;
            }

            // Roughly 60 ticks per second over 0.42 s; at the end the shadow is cleared and the
            // window hidden.
            var t = sw.Elapsed.TotalSeconds / 0.42;
            if (t >= 1)
            {
                timer.Stop();
                canvas.Children.Clear();
                win.Visibility = Visibility.Hidden;
                return;
            }

            // Damped sine pulse; only its positive part pushes the shadow down and widens it up to
            // 22% while flattening it up to 14%. Opacity fades linearly toward 0.1.
            var damp = Math.Exp(-4.2 * t) * Math.Sin(t * Math.PI * 1.9);
            translate.Y = Math.Max(0, damp * node.DepressDip * 0.65);
            var squash = 1 + Math.Max(0, damp) * 0.22;
            scale.ScaleX = squash;
            scale.ScaleY = 1 - Math.Max(0, damp) * 0.14;
            shadow.Opacity = Math.Clamp(1 - t * 0.9, 0, 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Builds three 78x74 tiles stepping up and right from the area's bottom-left. For a 1920-wide
    /// area and a 100 DIP pet: startX is left+307.2, spacing is 105 and the step is 92, so the
    /// bottoms sit 18, 110 and 202 DIP above the floor.
    /// </summary>
    private static List<DesktopIconRect> BuildDemoLadderIcons(Rect area)
    {
        var pet = MainWindow.PetSizeDip;
        var startX = area.Left + Math.Max(pet * 0.95, area.Width * 0.16);
        const double width = 78;
        const double height = 74;
        var spacingX = Math.Min(pet * 1.05, Math.Max(84, area.Width * 0.42 / 3));
        var stepUp = Math.Min(pet * 0.95, 92);
        var icons = new DesktopIconRect[3];
        icons[0] = new DesktopIconRect(startX, area.Bottom - height - 18, startX + width, area.Bottom - 18);
        icons[1] = new DesktopIconRect(startX + spacingX, area.Bottom - height - 18 - stepUp, startX + spacingX + width, area.Bottom - 18 - stepUp);
        icons[2] = new DesktopIconRect(startX + spacingX * 2, area.Bottom - height - 18 - stepUp * 2, startX + spacingX * 2 + width, area.Bottom - 18 - stepUp * 2);
        return new List<DesktopIconRect>(icons);
    }

    /// <summary>
    /// One transform per drawn tile, in step order, so a step index selects its tile; it is cleared
    /// whenever the ladder closes.
    /// </summary>
    private readonly List<TranslateTransform> _demoTileTransforms = new();

    /// <summary>
    /// Draws the demo tiles in one input-transparent topmost window sized to their bounding box
    /// plus 24 DIP, at least 64 square.
    /// </summary>
    private void ShowDemoLadder(List<IconStepNode> steps)
    {
        CloseDemoLadder();
        var minX = steps.Min(s => s.Icon.Left) - 24;
        var maxX = steps.Max(s => s.Icon.Right) + 24;
        var minY = steps.Min(s => s.Icon.Top) - 24;
        var maxY = steps.Max(s => s.Icon.Bottom) + 24;
        var canvas = new Canvas { IsHitTestVisible = false };
        _demoTileTransforms.Clear();

        for (var i = 0; i < steps.Count; i++)
        {
            var icon = steps[i].Icon;
            var tile = new TranslateTransform();
            _demoTileTransforms.Add(tile);
            var tile2 = new Border
            {
                Width = 22,
                Height = 8,
                Background = new SolidColorBrush(Color.FromRgb(217, 168, 108)),
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(6, 0, 0, -1),
            };
            var copper = new Border
            {
                Width = 46,
                Height = 34,
                Background = new SolidColorBrush(Color.FromRgb(238, 198, 142)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(184, 134, 78)),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(6),
            };
            var tileBody = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4),
            };
            tileBody.Children.Add(tile2);
            tileBody.Children.Add(copper);

            var idx = new TextBlock
            {
                Text = $"#{i + 1}",
                FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(43, 33, 27)),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var tileShell = new Border
            {
                Width = icon.Width,
                Height = icon.Height,
                Background = new SolidColorBrush(Color.FromArgb(236, 255, 248, 235)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(223, 206, 181)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(4),
                RenderTransform = tile,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { tileBody, idx }
                }
            };
            // Tiles are placed relative to the window's top-left, which is the padded bounding box
            // corner.
            Canvas.SetLeft(tileShell, icon.Left - minX);
            Canvas.SetTop(tileShell, icon.Top - minY);
            canvas.Children.Add(tileShell);
        }

        _demoWin = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            IsHitTestVisible = false,
            Left = minX,
            Top = minY,
            Width = Math.Max(64, maxX - minX),
            Height = Math.Max(64, maxY - minY),
            Content = canvas,
        };
        // Same capture exclusion and input-transparent, non-activating styles as the shadow
        // overlay.
        _demoWin.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(_demoWin).Handle;
            if (h == IntPtr.Zero)
                return;
            SetWindowDisplayAffinity(h, WdaExcludeFromCapture);
            var ex = GetWindowLong(h, GwlExStyle);
            SetWindowLong(h, GwlExStyle, ex | WsExTransparent | WsExToolWindow | WsExNoActivate);
        };
        _demoWin.Show();
        // Called after Show so both windows have handles for the Z-order change.
        KeepStageAbove(_demoWin);
    }

    /// <summary>
    /// Bounces one tile for 0.45 s with an amplitude of at least 4.5 DIP; the sine swings both
    /// ways, and Y is reset to 0 at the end.
    /// </summary>
    private void AnimateDemoTileBounce(int index, double depressDip)
    {
        // An index out of range, as after the ladder closed, is ignored.
        if (index < 0 || index >= _demoTileTransforms.Count)
            return;
        var tile = _demoTileTransforms[index];
        var gen = ++_feedbackGen;
        var sw = Stopwatch.StartNew();
        _feedbackTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _feedbackTimer = timer;
        timer.Tick += (_, _) =>
        {
            if (_disposed || _feedbackGen != gen)
            {
                timer.Stop();
                return;
            }

            var t = sw.Elapsed.TotalSeconds / 0.45;
            if (t >= 1)
            {
                tile.Y = 0;
                timer.Stop();
                return;
            }

            var damp = Math.Exp(-4.6 * t) * Math.Sin(t * Math.PI * 2.1);
            tile.Y = damp * Math.Max(4.5, depressDip);
        };
        timer.Start();
    }

    private void CloseDemoLadder()
    {
        // Transforms are cleared even without a window, so a later bounce on an old index does
        // nothing.
        _demoTileTransforms.Clear();
        if (_demoWin == null)
            return;
        _demoWin.Close();
        _demoWin = null;
    }

    /// <summary>
    /// Native window lookup, Z-order and style calls; the extended style is read and written
    /// through the 32-bit GetWindowLong and SetWindowLong.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);
}
