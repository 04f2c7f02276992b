using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// Moves the pet between UI rows and windows: climbs a window's text lines, tabs and buttons up
/// to its top, hops between nearby rows, steps down them to the floor, and sits on a row
/// (following it while the page scrolls) until it moves on. Surfaces are read through Windows UI
/// Automation off the UI thread; the hops come from the library's <see cref="UiSteppingPlanner"/>,
/// the row stays from <see cref="UiRowPerchPlanner"/>.
/// </summary>
internal sealed class TextLineHopper : IDisposable
{
    private readonly MainWindow _stage;
    private readonly DeskCompanion _desk;
    private readonly Random _rng;
    private readonly Func<double> _scale;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Action<Surfaces.Spot> _onLanded;
    private readonly UiRowPerchPlanner _rows = new();
    private readonly DispatcherTimer _rowWatch = new() { Interval = TimeSpan.FromMilliseconds(250) };
    // Bumped by Cancel and every new run: a scan or hop callback from an older run returns early.
    private int _gen;
    private bool _scanning;
    private bool _hopping;
    private bool _disposed;
    private nint _rowWindow;
    private UiSurfaceRect? _row;
    private bool _rowRested;
    private double _rowNextAt;
    private double _rowScannedAt;
    private bool _rowScanInFlight;

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>The pet's own tree (physical pixels), kept out of the surfaces it lands on.</summary>
    public Func<Rect?>? OwnTreeRectProvider { get; set; }
    /// <summary>Told when the row the pet sits on goes away (scrolled off, window closed).</summary>
    public Action<string>? OnRowPerchLost { get; set; }
    public bool IsRowPerched => _row is not null;
    /// <summary>True while a scan or a hop sequence runs.</summary>
    public bool IsBusy => _scanning || _hopping;
    /// <summary>True while a hop sequence runs, so the render loop keeps stepping the sprite.</summary>
    public bool WantsCyclingSpriteTick => _hopping;

    public TextLineHopper(MainWindow stage, DeskCompanion desk, Random rng, Func<double> scale, Action<Surfaces.Spot> onLanded)
    {
        _stage = stage;
        _desk = desk;
        _rng = rng;
        _scale = scale;
        _onLanded = onLanded;
        _rowWatch.Tick += (_, _) => WatchRow();
    }

    private double Scale => _scale();
    private double Now => _clock.Elapsed.TotalSeconds;
    private static double Body => MainWindow.PetSizeDip;

    /// <summary>
    /// Climbs the text lines of the window in front of the pet up to its top. When that window's
    /// top is within one plain jump, <paramref name="onTooShortJump"/> gets the move instead.
    /// </summary>
    public bool TryClimbAnyUi(Action? onTooShortJump = null)
    {
        if (!CanStart()) return false;
        var scale = Scale;
        var foot = new Point(_stage.FootX, _stage.FootY);
        var target = WindowGeometry.Visible(scale)
            .Where(w => w.Bounds.Left + Body * 0.5 < foot.X && foot.X < w.Bounds.Right - Body * 0.5
                && w.Bounds.Top < foot.Y - Body * UiSteppingPlanner.MinStepRiseBodies && w.Bounds.Bottom >= foot.Y - Body)
            .Select(w => (WindowGeometry.Win?)w).FirstOrDefault();
        if (target is not { } win) return false;
        if (onTooShortJump is not null && foot.Y - win.Bounds.Top <= Surfaces.MaxJumpUp)
        {
            onTooShortJump();
            return true;
        }
        return StartClimb(win.Handle, win.Bounds, includeTop: true, stopChance: MotionParams.UiHopStopChance, onStart: null, onNone: null);
    }

    /// <summary>Climbs to the top of one given window; <paramref name="onUnreachable"/> when its lines give no way up.</summary>
    public bool TryClimbSpecificWindow(nint hwnd, Rect bounds, Action onLand, Action onUnreachable)
    {
        if (!CanStart() || hwnd == 0) return false;
        return StartClimb(hwnd, bounds, includeTop: true, stopChance: 0, onStart: onLand, onNone: onUnreachable);
    }

    /// <summary>
    /// Climbs onto a text line of the foreground window to type from there. <paramref name="onDone"/>
    /// runs when the climb ends, or at once when no line can be reached.
    /// </summary>
    public bool TryClimbForegroundForTyping(Action onStart, Action onDone)
    {
        nint fg = GetForegroundWindow();
        if (!CanStart() || fg == 0 || WindowGeometry.BoundsOf(fg, Scale) is not { } bounds) return false;
        return StartClimb(fg, bounds, includeTop: false, stopChance: 1.0, onStart: onStart, onNone: onDone, onDone: onDone);
    }

    /// <summary>Steps down from where the pet stands (a row, a window top or the given perch) to the floor.</summary>
    public void TryDescendAnyWindow(nint? perchWindow, Rect? perchBounds)
    {
        var scale = Scale;
        nint hwnd = _row is not null ? _rowWindow : perchWindow ?? 0;
        Rect? bounds = hwnd != 0 ? WindowGeometry.BoundsOf(hwnd, scale) ?? perchBounds : null;
        if (hwnd == 0 && WindowGeometry.Visible(scale).FirstOrDefault(w => w.Bounds.Contains(new Point(_stage.FootX, _stage.FootY + 2))) is { Handle: not 0 } under)
            (hwnd, bounds) = (under.Handle, under.Bounds);
        if (hwnd == 0 || bounds is not { } b || !TryDescendFromWindow(hwnd, b, null, () => _desk.GoToFloorThen(() => _stage.Idle())))
            _desk.GoToFloorThen(() => _stage.Idle());
    }

    /// <summary>
    /// Steps down the window's rows to the floor. <paramref name="onLand"/> runs as the pet leaves
    /// the window, <paramref name="onFallToFloor"/> when no row leads down.
    /// </summary>
    public bool TryDescendFromWindow(nint hwnd, Rect bounds, Action? onLand, Action onFallToFloor)
    {
        if (!CanStart(allowRow: true) || hwnd == 0) return false;
        EndRow();
        int gen = ++_gen;
        var scale = Scale;
        var start = new Point(_stage.FootX, _stage.FootY);
        var area = Screens.At(start.X, scale);
        var excl = Exclusions(hwnd, scale);
        Scan(hwnd, scale, gen, surfaces =>
        {
            var steps = UiSteppingPlanner.PlanDescend(surfaces, bounds.Left, bounds.Top, bounds.Right, start.X, start.Y,
                area.Bottom, area.Left + Body, area.Right - Body, Body, _rng, excl, Own(scale),
                MotionParams.UiHopDownMaxRiseBodies, MotionParams.MaxLeapDownDXBodies);
            if (steps is null) { onFallToFloor(); return; }
            onLand?.Invoke();
            RunSteps(steps, hwnd, gen, () => _onLanded(new Surfaces.Spot(Surfaces.Kind.Floor, new Point(_stage.FootX, _stage.FootY))));
        });
        return true;
    }

    /// <summary>
    /// One to four hops over the rows near the pet (tabs, inputs, text lines). Autonomous hops keep
    /// to the scan interval and leave a hopped window alone for a while; manual and forced ones don't.
    /// </summary>
    public bool TryNearbyUiHop(bool isForced = false, bool left = false, bool manual = false, Action? onNoTarget = null)
    {
        double now = Now;
        bool free = isForced || manual;
        if (!CanStart(allowRow: true) || !free && !_rows.CanScanNearby(now, MotionParams.UiHopNearbyCooldownSeconds)) return false;
        var scale = Scale;
        var foot = new Point(_stage.FootX, _stage.FootY);
        var near = WindowGeometry.Visible(scale).FirstOrDefault(w => w.Bounds.Left < foot.X && foot.X < w.Bounds.Right
            && w.Bounds.Top < foot.Y && foot.Y <= w.Bounds.Bottom + Body);
        if (near.Handle == 0 || !free && _rows.IsWindowOnCooldown(near.Handle, now))
        {
            onNoTarget?.Invoke();
            return onNoTarget is not null;
        }
        _rows.RecordNearbyScan(now);
        EndRow();
        int gen = ++_gen;
        var excl = Exclusions(near.Handle, scale);
        Scan(near.Handle, scale, gen, surfaces =>
        {
            // A leftward hop keeps to the surfaces left of the pet.
            var pool = left ? surfaces.Where(s => s.CenterX < foot.X).ToList() : surfaces;
            var steps = UiSteppingPlanner.PlanNearbyHop(pool, near.Bounds.Left, near.Bounds.Top, near.Bounds.Right,
                foot.X, foot.Y, Body, _rng, excl, Own(scale), stopChance: MotionParams.UiHopStopChance);
            if (steps is null) { onNoTarget?.Invoke(); return; }
            _rows.RecordWindowHop(near.Handle, Now, MotionParams.UiHopNearbyCooldownSeconds);
            // The caller's continuation (the icon bridge's) also runs when the hops end.
            RunSteps(steps, near.Handle, gen, onNoTarget);
        });
        return true;
    }

    /// <summary>Bridges from the current spot onto the nearest rows; <paramref name="onNoTarget"/> runs when none is in reach or when the hops end.</summary>
    public bool TryBridgeFromCurrentSpot(Action onNoTarget) => TryNearbyUiHop(manual: true, onNoTarget: onNoTarget);

    /// <summary>
    /// Stops the hopper. With <paramref name="landOnTop"/> a pet mid-hop or mid-scan drops onto the
    /// top below her and a settled row-sitter keeps her row; without it the row ends and the motion
    /// stops at once for the caller's next move.
    /// </summary>
    public void Cancel(bool landOnTop)
    {
        _gen++;
        bool wasHopping = _hopping, wasScanning = _scanning, wasOnRow = _row is not null;
        _hopping = _scanning = false;
        if (landOnTop && !wasHopping && !wasScanning) return;
        EndRow();
        if (wasHopping) _desk.InSequence = false;
        if (!wasHopping && !wasScanning && !wasOnRow) return;
        if (landOnTop) Fall("cancelled");
        else _stage.StopMotion();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _gen++;
        _hopping = _scanning = false;
        EndRow();
    }

    // ---- climbs and hops ---------------------------------------------------

    private bool CanStart(bool allowRow = false) =>
        !_disposed && !_hopping && !_scanning && (allowRow || _row is null)
        && _stage.PetShown && !_stage.HiddenByAny && !_stage.Dragging && !_stage.InAir;

    private bool StartClimb(nint hwnd, Rect bounds, bool includeTop, double stopChance, Action? onStart, Action? onNone, Action? onDone = null)
    {
        EndRow();
        int gen = ++_gen;
        var scale = Scale;
        var start = new Point(_stage.FootX, _stage.FootY);
        var excl = Exclusions(hwnd, scale);
        var span = Surfaces.PerchSpan(bounds, Screens.At(bounds.Left + bounds.Width * 0.5, scale));
        Scan(hwnd, scale, gen, surfaces =>
        {
            var steps = UiSteppingPlanner.PlanClimb(surfaces, bounds.Left, bounds.Top, bounds.Right,
                span?.L ?? double.NaN, span?.R ?? double.NaN, start.X, start.Y, Body, _rng, includeTop, stopChance, excl, Own(scale));
            if (steps is null)
            {
                ProbeLog.Write($"linehop: no way up {hwnd}");
                onNone?.Invoke();
                return;
            }
            onStart?.Invoke();
            RunSteps(steps, hwnd, gen, onDone);
        });
        return true;
    }

    /// <summary>Reads the window's surfaces off the UI thread and hands them back on it, unless the run is stale or the pet is picked up.</summary>
    private void Scan(nint hwnd, double scale, int gen, Action<List<UiSurfaceRect>> then)
    {
        _scanning = true;
        Task.Run(() => ReadSurfaces(hwnd, scale)).ContinueWith(t => _stage.Dispatcher.BeginInvoke(() =>
        {
            if (gen != _gen) return;
            _scanning = false;
            if (!_stage.PetShown || _stage.Dragging) return;
            // An unreadable window gives no surfaces, so the caller's no-way path runs.
            then(t.IsCompletedSuccessfully ? t.Result : new List<UiSurfaceRect>());
        }));
    }

    private void RunSteps(List<UiHopStep> steps, nint hwnd, int gen, Action? onDone)
    {
        ProbeLog.Write($"linehop: {steps.Count} hops on {hwnd}");
        _hopping = true;
        _desk.InSequence = true;
        int epoch = _desk.Epoch;
        void Hop(int i)
        {
            if (gen != _gen) return;
            if (_desk.Epoch != epoch) { _hopping = false; return; }
            var s = steps[i];
            bool last = i == steps.Count - 1;
            _stage.JumpTo(s.LandingX, s.LandingFootY + s.DepressDip, () =>
            {
                if (gen != _gen || _desk.Epoch != epoch) { _hopping = false; return; }
                if (!last) { _stage.Wait(JumpPlanner.StepStoneGap(_rng), () => Hop(i + 1)); return; }
                _hopping = false;
                _desk.InSequence = false;
                if (s.Surface is { } row) StartRow(hwnd, row);
                else if (Math.Abs(s.LandingFootY - (WindowGeometry.BoundsOf(hwnd, Scale)?.Top ?? double.NaN)) < 2)
                    _onLanded(new Surfaces.Spot(Surfaces.Kind.Window, new Point(_stage.FootX, _stage.FootY), hwnd));
                onDone?.Invoke();
            }, settle: last, gaveUp: () =>
            {
                if (gen != _gen) return;
                ProbeLog.Write("linehop: hop gave up");
                _hopping = false;
                _desk.InSequence = false;
                onDone?.Invoke();
            });
        }
        Hop(0);
    }

    // ---- sitting on a row --------------------------------------------------

    private void StartRow(nint hwnd, UiSurfaceRect row)
    {
        _row = row;
        _rowWindow = hwnd;
        _rowRested = false;
        _rowNextAt = Now;
        _rowScannedAt = Now;
        _rowWatch.Start();
        ProbeLog.Write($"linehop: on row {row.Kind} at {row.Top:F0}");
    }

    private void EndRow()
    {
        _row = null;
        _rowWindow = 0;
        _rowWatch.Stop();
    }

    private void LoseRow(string reason)
    {
        if (_row is null) return;
        EndRow();
        Fall(reason);
    }

    private void Fall(string reason)
    {
        ProbeLog.Write($"linehop: off the row ({reason})");
        OnRowPerchLost?.Invoke(reason);
        var below = Surfaces.Below(_stage.FootX, _stage.FootY + 2, _desk.Furniture, Scale, _stage);
        _stage.FallTo(below.At.Y, () => _onLanded(below));
    }

    /// <summary>Follows the row as the page scrolls or the window moves, and picks what to do next once a rest ends.</summary>
    private void WatchRow()
    {
        if (_row is not { } row) { _rowWatch.Stop(); return; }
        if (_stage.Dragging || !_stage.PetShown) { EndRow(); return; }
        var scale = Scale;
        if (WindowGeometry.BoundsOf(_rowWindow, scale) is not { } win) { LoseRow("window gone"); return; }
        double now = Now;
        if (!_rowScanInFlight && now - _rowScannedAt >= UiRowPerchPlanner.RowScrollRescanIntervalSeconds)
        {
            _rowScanInFlight = true;
            _rowScannedAt = now;
            int gen = _gen;
            nint hwnd = _rowWindow;
            Task.Run(() => ReadSurfaces(hwnd, scale)).ContinueWith(t => _stage.Dispatcher.BeginInvoke(() =>
            {
                _rowScanInFlight = false;
                if (gen != _gen || _row is not { } current || !t.IsCompletedSuccessfully || _stage.InAir || _stage.IsWalking) return;
                var r = UiRowPerchPlanner.ReconcileRowSurface(current, _stage.FootX, t.Result, win.Top, win.Bottom, Body);
                if (r.Kind == UiRowReconcileKind.Lost || r.Surface is not { } next) { LoseRow("row gone"); return; }
                _row = next;
                if (r.Kind == UiRowReconcileKind.Follow)
                    _stage.MoveFoot(r.ClampedFootX, next.Top + UiSteppingPlanner.ComputeDepressDip(next.Kind, next.Height));
            }));
        }
        if (now < _rowNextAt || _stage.Busy || _desk.Sleeping || _desk.InSequence) return;
        var action = UiRowPerchPlanner.DecideNextRowAction(row, _stage.FootX, Body,
            canContinueUp: true, canDescend: true, _rowRested, MotionParams.UiHopRestDozeChance,
            MotionParams.UiHopRestMinSeconds, MotionParams.UiHopRestMaxSeconds, MotionParams.UiHopRowWalkChance, _rng);
        _rowRested = true;
        switch (action.Kind)
        {
            case UiRowNextActionKind.RestAndDoze:
                _rowNextAt = now + action.DurationSeconds;
                _desk.FallAsleep(false, TimeSpan.FromSeconds(action.DurationSeconds));
                break;
            case UiRowNextActionKind.RestAwake:
                _rowNextAt = now + action.DurationSeconds;
                break;
            case UiRowNextActionKind.WalkAlongRow:
                _rowNextAt = now + 1;
                _stage.WalkTo(action.TargetX, () => _stage.Idle(), targetY: _stage.FootY);
                break;
            case UiRowNextActionKind.ContinueUp:
                nint up = _rowWindow;
                // With no way up she stays on the row and rests again.
                StartClimb(up, win, includeTop: true, stopChance: MotionParams.UiHopStopChance, null, () => StartRow(up, row));
                break;
            default:
                if (!TryDescendFromWindow(_rowWindow, win, null, () => Fall("step down")))
                    LoseRow("step down");
                break;
        }
    }

    // ---- reading the window ------------------------------------------------

    private static readonly System.Windows.Automation.Condition SurfaceCondition = new OrCondition(
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ToolBar),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Image),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TitleBar));

    /// <summary>The window's visible rows, tabs, buttons, toolbars, inputs and pictures, in DIPs.</summary>
    private static List<UiSurfaceRect> ReadSurfaces(nint hwnd, double scale)
    {
        var list = new List<UiSurfaceRect>();
        double k = scale > 0 ? scale : 1;
        try
        {
            var cache = new CacheRequest();
            cache.Add(AutomationElement.BoundingRectangleProperty);
            cache.Add(AutomationElement.ControlTypeProperty);
            cache.Add(AutomationElement.IsOffscreenProperty);
            using (cache.Activate())
            {
                foreach (AutomationElement el in AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Descendants, SurfaceCondition))
                {
                    var r = el.Cached.BoundingRectangle;
                    if (el.Cached.IsOffscreen || r.IsEmpty) continue;
                    list.Add(new UiSurfaceRect(r.Left / k, r.Top / k, r.Right / k, r.Bottom / k, KindOf(el.Cached.ControlType)));
                }
            }
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            ProbeLog.Write("linehop: window unreadable (" + ex.GetType().Name + ")");
        }
        return list;
    }

    private static UiSurfaceKind KindOf(ControlType t) =>
        t == ControlType.TabItem ? UiSurfaceKind.Tab
        : t == ControlType.Button ? UiSurfaceKind.Button
        : t == ControlType.ToolBar ? UiSurfaceKind.Toolbar
        : t == ControlType.Edit || t == ControlType.ComboBox ? UiSurfaceKind.InputBox
        : t == ControlType.Image ? UiSurfaceKind.MediaFrame
        : t == ControlType.TitleBar ? UiSurfaceKind.WindowTitleStrip
        : UiSurfaceKind.TextLine;

    /// <summary>The windows in front of <paramref name="hwnd"/>, which hide the rows behind them.</summary>
    private static List<UiExclusionRect> Exclusions(nint hwnd, double scale) =>
        WindowGeometry.Visible(scale).TakeWhile(w => w.Handle != hwnd)
            .Select(w => new UiExclusionRect(w.Bounds.Left, w.Bounds.Top, w.Bounds.Right, w.Bounds.Bottom)).ToList();

    private List<UiExclusionRect>? Own(double scale) =>
        OwnTreeRectProvider?.Invoke() is { IsEmpty: false } r
            ? new List<UiExclusionRect> { new(r.Left / scale, r.Top / scale, r.Right / scale, r.Bottom / scale) }
            : null;
}
