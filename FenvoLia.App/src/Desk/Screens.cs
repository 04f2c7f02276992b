/*
 * Converts Windows Forms screen geometry, which is in physical pixels, into WPF device-independent
 * units, and picks a monitor by x position, neighbour direction, device name or mouse position. A
 * monitor's scale is the effective DPI of the monitor nearest its bounds' centre divided by 96.
 * Most methods take a caller scale that, when positive, replaces the per-monitor value for every
 * screen. When no screen is found or a lookup throws, most methods fall back to SystemParameters
 * or the primary screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

internal static class Screens
{
    /// <summary>
    /// Passed as MonitorFromPoint flags so that a point outside all monitors still yields the
    /// nearest one rather than a null handle.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;
    private const int MdtEffectiveDpi = 0;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativePoint pt, uint flags);

    [System.Runtime.InteropServices.DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Queries the monitor at the centre of the screen's bounds: bounds 0,0,3840x2160 give point
    /// (1920,1080), and 144 DPI there gives 1.5. The fallback is used for a null screen, a failed
    /// call, a DPI below 96 or any exception, and a non-positive fallback becomes 1.0, so the
    /// result is always positive.
    /// </summary>
    public static double MonitorScale(Screen? screen, double fallback = 1.0)
    {
        if (screen is null) return fallback > 0 ? fallback : 1.0;
        try
        {
            Rectangle b = screen.Bounds;
            IntPtr h = MonitorFromPoint(new NativePoint { X = b.Left + b.Width / 2, Y = b.Top + b.Height / 2 }, MonitorDefaultToNearest);
            if (h != IntPtr.Zero && GetDpiForMonitor(h, MdtEffectiveDpi, out uint dpi, out _) == 0 && dpi >= 96)
                return dpi / 96.0;
        }
        catch { }
        return fallback > 0 ? fallback : 1.0;
    }

    /// <summary>
    /// Uses the visual's device transform only when the visual is attached to a presentation
    /// source; otherwise it uses the primary monitor's DPI.
    /// </summary>
    public static double Scale(System.Windows.Media.Visual? v)
    {
        if (v is not null && PresentationSource.FromVisual(v)?.CompositionTarget is { } t && t.TransformToDevice.M11 > 0)
            return t.TransformToDevice.M11;
        return MonitorScale(System.Windows.Forms.Screen.PrimaryScreen);
    }

    private static Rect ToWorkAreaDip(Screen s, double scale)
    {
        // A non-positive scale means each screen is divided by its own DPI factor.
        double k = scale > 0 ? scale : MonitorScale(s);
        var w = s.WorkingArea;
        return new Rect(w.Left / k, w.Top / k, w.Width / k, w.Height / k);
    }

    public static IReadOnlyList<Rect> WorkAreas(double scale)
    {
        var list = new List<Rect> { };
        foreach (Screen s in Screen.AllScreens)
            list.Add(ToWorkAreaDip(s, scale));
        // If no screens are enumerated, returns the WPF work area, which is already in
        // device-independent units.
        return (list.Count > 0
            ? list
            :
            [
                SystemParameters.WorkArea,
            ]);
    }

    public static IReadOnlyList<ScreenMonitor> Monitors(double scale, bool canCoverTaskbar = true)
    {
        // Unlike ToWorkAreaDip, a non-positive scale here uses the primary screen's factor for
        // every monitor. FullBottom comes from the full bounds, so it includes any taskbar below
        // the work area.
        double k = scale > 0 ? scale : MonitorScale(Screen.PrimaryScreen);
        var monitors = new List<ScreenMonitor>();
        foreach (Screen s in Screen.AllScreens)
        {
            var work = s.WorkingArea;
            var bounds = s.Bounds;
            monitors.Add(new ScreenMonitor(
                WorkLeft: work.Left / k,
                WorkRight: work.Right / k,
                WorkBottom: work.Bottom / k,
                FullBottom: bounds.Bottom / k,
                CanCoverTaskbar: canCoverTaskbar));
        }
        return monitors.Count > 0
            ? monitors
            :
            [
                new ScreenMonitor(
                    WorkLeft: SystemParameters.WorkArea.Left,
                    WorkRight: SystemParameters.WorkArea.Right,
                    WorkBottom: SystemParameters.WorkArea.Bottom,
                    FullBottom: SystemParameters.PrimaryScreenHeight,
                    CanCoverTaskbar: canCoverTaskbar),
            ];
    }

    /// <summary>
    /// Left edges count as inside and right edges do not. Outside every area, the nearest edge
    /// wins: with areas [0,1280) and [1280,2560), x = -50 picks the first. OrderBy keeps
    /// enumeration order on ties.
    /// </summary>
    public static Rect At(double x, double scale)
    {
        IReadOnlyList<Rect> areas = WorkAreas(scale);
        foreach (Rect r in areas)
            if (x >= r.Left && x < r.Right) return r;
        return areas.OrderBy(r => Math.Min(Math.Abs(x - r.Left), Math.Abs(x - r.Right))).First();
    }

    /// <summary>
    /// dir &gt; 0 looks to the right and any other value looks to the left. Returns null when there
    /// is only one screen or no touching screen.
    /// </summary>
    public static Rect? Neighbor(Rect area, int dir, double scale)
    {
        Screen[] all = Screen.AllScreens;
        if (all.Length < 2) return null;

        // The current screen is the one whose work area differs least from the given area, summed
        // over left, top, width and height.
        Screen? cur = null;
        double best = double.MaxValue;
        foreach (Screen s in all)
        {
            Rect w = ToWorkAreaDip(s, scale);
            double d = Math.Abs(w.Left - area.Left) + Math.Abs(w.Top - area.Top)
                     + Math.Abs(w.Width - area.Width) + Math.Abs(w.Height - area.Height);
            if (d < best) { best = d; cur = s; }
        }
        if (cur is null) return null;
        var b = cur.Bounds;

        foreach (Screen s in all)
        {
            if (ReferenceEquals(s, cur)) continue;
            var ob = s.Bounds;
            // Edges within 4 physical pixels count as touching. The next check also requires
            // vertical overlap, and the first screen that passes both is returned.
            bool adjacent = dir > 0
                ? Math.Abs(ob.Left - b.Right) <= 4
                : Math.Abs(ob.Right - b.Left) <= 4;
            if (!adjacent) continue;
            if (ob.Top >= b.Bottom || ob.Bottom <= b.Top) continue;
            return ToWorkAreaDip(s, scale);
        }
        return null;
    }

    public static Rect Primary(double scale)
    {
        Screen? p = Screen.PrimaryScreen;
        return p is null
            ? SystemParameters.WorkArea
            :  ToWorkAreaDip(p, scale);
    }

    public static Rect ActiveWorkArea(double fallbackScale) => ActiveScreenWorkArea(fallbackScale).workArea;

    public static (Screen? screen, Rect workArea, double scale) ActiveScreenWorkArea(double fallbackScale)
    {
        try
        {
            // A screen that throws here or cannot be found falls back to the primary screen, using
            // its DPI factor for both the scale and the rectangle.
            System.Drawing.Point p = Control.MousePosition;
            Screen? s = Screen.FromPoint(p);
            if (s is not null)
            {
                double k = MonitorScale(s, fallbackScale);
                Rectangle w = s.WorkingArea;
                return (s, new Rect(w.Left / k, w.Top / k, w.Width / k, w.Height / k), k);
            }
        }
        catch (Exception) { }

        Screen? ps = Screen.PrimaryScreen;
        double sc = MonitorScale(ps, fallbackScale);
        return (ps, Primary(sc), sc);
    }

    public static (Rect workArea, double scale) WorkAreaForDevice(string? deviceName, double fallbackScale)
    {
        // Device names must match exactly and ordinally. A null or empty name, or no match, uses
        // the screen under the mouse instead.
        if (!string.IsNullOrEmpty(deviceName))
        {
            try
            {
                foreach (Screen s in Screen.AllScreens)
                {
                    if (string.Equals(s.DeviceName, deviceName, StringComparison.Ordinal))
                    {
                        double k = MonitorScale(s, fallbackScale);
                        Rectangle w = s.WorkingArea;
                        return (new Rect(w.Left / k, w.Top / k, w.Width / k, w.Height / k), k);
                    }
                }
            }
            catch (Exception) { }
        }

        (Screen? _, Rect wa, double sc) = ActiveScreenWorkArea(fallbackScale);
        return (wa, sc);
    }

    private struct NativePoint { public int X; public int Y; }
}
