/*
 * Draws a festival effect over a screen area: a borderless, transparent, topmost window whose
 * canvas is redrawn from a shared physics simulator. Configure stores the season and phase, then
 * either stops or creates the window, the simulator and a timer of roughly 30 ticks per second.
 * Each tick advances the simulator by real elapsed time and rebuilds every flake and clump as an
 * ellipse. Stop hides the window but keeps it and the simulator so a later Configure can resume.
 * After Dispose, Configure returns at once and the window is not recreated.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FenvoLia.Core.Festival;

namespace FenvoLia.App.Desk;

/// <summary>
/// Transparent WPF overlay for festival seasons:
/// falling flakes and window-shake snow sprays.
/// </summary>
internal sealed class FestivalOverlay : IDisposable
{
    private Window? _win;
    private Canvas? _canvas;
    private System.Windows.Threading.DispatcherTimer? _timer;
    private FestivalPhysicsSimulator? _sim;
    private FestivalSeason _season;
    private FestivalWarmupPhase _phase;
    private DateTime _lastTickUtc;
    private bool _disposed;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;

    /// <summary>
    /// True only from the Configure call that starts the timer until Stop clears it.
    /// </summary>
    public bool IsActive => _season != FestivalSeason.None && _timer != null;

    public FestivalSeason ActiveSeason => _season;

    /// <summary>
    /// Start or update the overlay for the current season/phase.
    /// </summary>
    public void Configure(FestivalSeason season, FestivalWarmupPhase phase, Rect workAreaDip)
    {
        if (_disposed) return;
        _season = season;
        _phase = phase;

        // Seasons below the ambient-decor phase count as inactive, so the overlay stops here but
        // keeps the new season and phase; IsActive then reads false because the timer is null.
        if (season == FestivalSeason.None || phase < FestivalWarmupPhase.AmbientDecor)
        {
            Stop();
            return;
        }

        EnsureWindow(workAreaDip);

        // Built once, from the first work area; later calls reuse it, and the current window size
        // is passed to Step on each tick instead.
        _sim ??= new FestivalPhysicsSimulator(workAreaDip.Width, workAreaDip.Height, 54);
        // Each call starts a flurry, including calls made while the overlay is already running.
        _sim.TriggerBackgroundFlurry(8.0);
        // Resets the clock so the first tick measures from now, not from a stale time left by an
        // earlier run.
        _lastTickUtc = DateTime.UtcNow;

        // The timer is only created when null, so repeated Configure calls leave a single Tick
        // subscription.
        if (_timer == null)
        {
            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        // Stop hides the window and EnsureWindow never shows an existing one, so this is what
        // makes it visible again.
        if (_win != null)
            _win.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Emit snow sprays triggered by the window shake animation.
    /// </summary>
    public void TriggerWindowShake(double originX, double originY)
    {
        if (_sim == null || !IsActive) return;
        _sim.ImpulseOrnament(140);
        // Every active season gets the ornament impulse; only Christmas adds snow clumps at the
        // shake origin.
        if (_season == FestivalSeason.Christmas)
            _sim.SpawnSnowClumps(originX, originY, 16, 90);
    }

    public void Stop()
    {
        // The window and simulator are kept; clearing the timer is what makes IsActive read false.
        _timer?.Stop();
        _timer = null;
        _canvas?.Children.Clear();
        if (_win != null) _win.Visibility = Visibility.Hidden;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        // Exceptions from Close are swallowed so that the fields are still cleared.
        try { _win?.Close(); } catch { /* ignore */ }
        _win = null;
        _canvas = null;
    }

    private void EnsureWindow(Rect area)
    {
        if (_win == null)
        {
            _canvas = new Canvas { IsHitTestVisible = false };
            _win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                IsHitTestVisible = false,
                Content = _canvas
            };

            // SourceInitialized runs once the native handle exists. The styles are ORed in so
            // existing ones stay: WS_EX_TRANSPARENT lets mouse input pass through, and
            // WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list.
            _win.SourceInitialized += (_, _) =>
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(_win).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    int ex = GetWindowLong(hwnd, GwlExStyle);
                    _ = SetWindowLong(hwnd, GwlExStyle, ex | WsExTransparent | WsExToolWindow);
                }
            };
            _win.Show();
        }

        // Position and size are reapplied on every Configure, with at least 100 DIPs per side.
        _win.Left = area.Left;
        _win.Top = area.Top;
        _win.Width = Math.Max(100, area.Width);
        _win.Height = Math.Max(100, area.Height);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (_sim == null || _canvas == null || _win == null) return;

        DateTime now = DateTime.UtcNow;
        // The step uses real elapsed seconds, so a late tick advances the simulation further; the
        // 33 ms interval is only nominal.
        double dt = (now - _lastTickUtc).TotalSeconds;
        _lastTickUtc = now;

        double floor = _win.Height - 6;
        bool fogPass = _season == FestivalSeason.ChineseNewYear;

        _sim.Step(dt, _win.Width, _win.Height, floor, fogPass);

        // Every tick discards all shapes and allocates a new ellipse and brush for each particle.
        _canvas.Children.Clear();

        double fog = _sim.FlurryIntensity;
        bool paintSnow = _season == FestivalSeason.Christmas;

        foreach (var flake in _sim.Flakes)
        {
            if (flake.IsForeground)
            {
                // Foreground flakes are drawn only at Christmas and only while flurry intensity
                // exceeds 0.45.
                if (!(paintSnow && fog > 0.45)) continue;
            }

            // Christmas flake, depth 0.5, fog 1: (0.24 + 0.23) × 1 × 255 ≈ 119.9, cast to 119. The
            // same flake with fog 0 gives 0.47 × 0.35 × 255 ≈ 41. Results are clamped to 20–230.
            byte a = (byte)Math.Clamp(
                (paintSnow
                    ? (0.24 + flake.Depth * 0.46)
                    : (0.18 + flake.Depth * 0.34)) * (0.35 + 0.65 * fog) * 255.0,
                20,
                230);

            Color c = paintSnow
                ? Color.FromArgb(a, 255, 255, 255)
                : Color.FromArgb(a, 250, 214, 120);

            var ellipse = new Ellipse
            {
                Width = flake.Radius * 2,
                Height = flake.Radius * 2,
                Fill = new SolidColorBrush(c),
                IsHitTestVisible = false
            };
            // Offsetting by the radius centres the circle on the flake's X and Y.
            Canvas.SetLeft(ellipse, flake.X - flake.Radius);
            Canvas.SetTop(ellipse, flake.Y - flake.Radius);
            _canvas.Children.Add(ellipse);
        }

        foreach (var clump in _sim.Clumps)
        {
            // Life × 1.25 is capped at 1, so clumps are fully opaque while Life ≥ 0.8. Life 0.4
            // gives 0.5 × 255 = 127.5, cast to 127.
            byte a = (byte)Math.Clamp(Math.Min(1.0, clump.Life * 1.25) * 255.0, 0, 255);
            var ellipse = new Ellipse
            {
                Width = clump.Radius * 2.3,
                Height = clump.Radius * 1.7,
                Fill = new SolidColorBrush(Color.FromArgb(a, 255, 255, 255)),
                IsHitTestVisible = false
            };
            // The ellipse is 2.3 by 1.7 radii, so offsets of half of each centre it on the clump.
            Canvas.SetLeft(ellipse, clump.X - clump.Radius * 1.15);
            Canvas.SetTop(ellipse, clump.Y - clump.Radius * 0.85);
            _canvas.Children.Add(ellipse);
        }
    }
}
