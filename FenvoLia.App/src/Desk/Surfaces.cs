using System;
using System.Collections.Generic;
using System.Windows;

namespace FenvoLia.App.Desk;

/// <summary>
/// Where a thing can stand (knock plan "Surfaces & perch selection").
/// Pure logic against the pixel-space rect snapshot
/// <see cref="Platform.WindowGeometry"/> provides, so normal sits and roams choose the same
/// support. The safe horizontal range comes from Core (<c>ScreenBoundsGuard</c>).
/// </summary>
internal static class Surfaces
{
    public enum Kind
    {
        Floor,
        TreeTop,
        TreeMid,
        Window
    }

    /// <summary>A perch in desktop pixel space: the claim target plus which kind it is.
    /// <see cref="Window"/> names the owning window for window claims (0 otherwise), so the
    /// claim remembers which window it sits on.</summary>
    public readonly record struct Spot(Kind Kind, Point At, nint Window = 0);

    /// <summary>How high one leap can carry a mochi, in Desk pixels: a perch must be
    /// reachable within it. Derived from Core’s shared <see cref="Core.Motion.MotionParams"/>,
    /// so the motion engine’s peak height cannot drift away from perch selection.</summary>
    public static double MaxJumpUp => Core.Motion.MotionParams.MaxLeapRiseBodies * MainWindow.PetSizeDip;

    // Smallest window a mochi will sit on: width, then height.
    public const double MinWindowW = 300;
    public const double MinWindowH = 160;

    /// <summary>Horizontal span of <paramref name="w"/>'s top edge that fits the safe band
    /// a mochi perches in (knock plan "Narrow windows"): null unless the window is big
    /// enough on screen and its top line leaves room for the body above it. The width
    /// comes from the Core safe range, the on-screen gate stays here.</summary>
    public static (double L, double R)? PerchSpan(Rect w, Rect area)
    {
        var px = MainWindow.PetSizeDip;
        if (w.Width < MinWindowW || w.Height < MinWindowH) return null;
        // Needs at least 0.86 body of screen above the top line, or the body would stand partly
        // off the top of the screen.
        if (w.Top - area.Top < 0.86 * px) return null;  // less than a body above it
        if (w.Top >= area.Bottom - px * 0.5) return null;   // (mostly) off its screen
        (double Left, double Right) safe = Core.Motion.ScreenBoundsGuard.SafeHorizontalRange(area.Left, area.Right, px, 0.72);
        // The usable band is recessed from the window's corners: 92 plus 0.6 body from the left,
        // 140 from the right. For px = 100 on a window 300 wide that leaves 300 - 152 - 140 = 8,
        // below one body, so it is rejected unless the safe range would not matter anyway.
        var l = Math.Max(w.Left + 92 + 0.6 * px, safe.Left);
        var r = Math.Min(w.Right - 140, safe.Right);
        // The span must be wider than one body, so a window that passes the size gate can still be
        // rejected when it is clipped by the safe range.
        return r - l > px ? (l, r) : null;
    }

    /// <summary>Horizontal span of <paramref name="w"/>'s top edge hangable (knock plan
    /// "#text action hold release"): like <see cref="PerchSpan"/>, but without needing
    /// room for a body above the top line. Same recessed band, same safe range.</summary>
    public static (double L, double R)? HangSpan(Rect w, Rect area)
    {
        var px = MainWindow.PetSizeDip;
        if (w.Width < MinWindowW || w.Height < MinWindowH) return null;
        if (w.Top >= area.Bottom - px * 0.5) return null;   // (mostly) off its screen
        (double Left, double Right) safe = Core.Motion.ScreenBoundsGuard.SafeHorizontalRange(area.Left, area.Right, px, 0.72);
        var l = Math.Max(w.Left + 92 + 0.6 * px, safe.Left);
        var r = Math.Min(w.Right - 140, safe.Right);
        return r - l > px ? (l, r) : null;
    }

    /// <summary>Wand climb (<c>wand-climb</c>): a window to jump to from inside it — the nearest
    /// top line on the screen at <paramref name="footX"/> that is not far above the wand but
    /// within one honest jump, is not covered by a window above it, and gives a body to sit on.</summary>
    public static Spot? WandClimbWindow(double footX, double footY, double wandX, double wandY, double scale)
    {
        var area = Screens.At(footX, scale);
        var wins = Platform.WindowGeometry.Visible(scale);
        var px = MainWindow.PetSizeDip;
        Spot? best = null;
        double bestCost = double.MaxValue;
        for (var i = 0; i < wins.Count; i++)
        {
            var w = wins[i].Bounds;
            // Only windows whose top-centre falls on this screen count; the top is clamped to the
            // screen top so a window poking above the screen still counts by its centre column.
            if (!area.Contains(new Point(w.Left + w.Width / 2, Math.Max(w.Top, area.Top)))) continue;
            var span = PerchSpan(w, area);
            if (span is not { } sp) continue;
            var up = footY - w.Top;
            // A top less than half a body above the feet is treated as level or below, so it is
            // not a climb target.
            if (up < px * 0.5 || up > MaxJumpUp) continue;   // below, or out of one honest jump
            if (w.Top < wandY - px * 0.35) continue;         // must be reachable from the wand
            var x = Math.Clamp(wandX, sp.L, sp.R);
            var across = Math.Abs(x - wandX);
            if (across > 2.2 * px || Covered(wins, i, x, w.Top)) continue;
            // Vertical distance above the wand costs 0.35 per pixel against 1 per pixel sideways,
            // so a slightly higher line straight above beats a level one far to the side.
            var cost = across + Math.Max(0, w.Top - wandY) * 0.35;
            if (cost < bestCost) { bestCost = cost; best = new Spot(Kind.Window, new Point(x, w.Top), wins[i].Handle); }
        }
        return best;
    }

    /// <summary>Is the body standing at <c>(x, y)</c> covered by a window above the surface
    /// at <paramref name="index"/>? Probes the foot (4 DIP up), ~45% and ~85% of the body
    /// height on the column, and the upper two of those 0.28 body widths to either side.</summary>
    static bool Covered(List<Platform.WindowGeometry.Win> wins, int index, double x, double y)
    {
        var px = MainWindow.PetSizeDip;
        var sideX = px * 0.28;
        var low = y - 4;
        var mid = y - px * 0.45;
        var high = y - px * 0.85;
        // Only windows before index are tested, so the snapshot order from Visible is taken as
        // front-to-back: a window earlier in the list sits above the surface at index.
        for (var i = 0; i < index; i++)
            if (wins[i].Bounds.Contains(x, low) || wins[i].Bounds.Contains(x, mid)
                || wins[i].Bounds.Contains(x, high)
                || wins[i].Bounds.Contains(x - sideX, mid) || wins[i].Bounds.Contains(x + sideX, mid)
                || wins[i].Bounds.Contains(x - sideX, high) || wins[i].Bounds.Contains(x + sideX, high)) return true;
        return false;
    }

    /// <summary>The surface a fall from <paramref name="y"/> lands on at column
    /// <paramref name="x"/>: the nearest line below on one of this screen's windows or
    /// furniture perches, or the floor.</summary>
    public static Spot Below(double x, double y, Furniture? f, double scale, Window? own)
    {
        var px = MainWindow.PetSizeDip;
        var area = Screens.At(x, scale);
        (double Left, double Right) safe = Core.Motion.ScreenBoundsGuard.SafeHorizontalRange(area.Left, area.Right, px, 0.72);
        var floorX = Math.Clamp(x, safe.Left, safe.Right);
        // The floor is always available: every column can reach the bottom of the screen.
        var best = new Spot(Kind.Floor, new Point(floorX, area.Bottom));
        if (f is not null)
            foreach (var (kind, p) in f.Perches())
            {
                var tol = kind == Kind.TreeTop ? 0.55 * px : 0.45 * px;
                // A perch more than 16 DIP above the fall start is already passed; the tree top
                // has a wider catch column (0.55 body) than the other perches (0.45).
                if (Math.Abs(p.X - x) > tol || p.Y < y - 16) continue;
                if (p.Y < best.At.Y) best = new(kind, p);
            }
        // Windows on this screen: catch only one not already passed (y - 2).
        var wins = Platform.WindowGeometry.Visible(scale);
        for (var i = 0; i < wins.Count; i++)
        {
            var w = wins[i].Bounds;
            // The y - 2 margin keeps a window whose top line is at or just above the fall's start
            // height, so a body resting exactly on a line still lands on it instead of falling
            // through.
            if (PerchSpan(w, area) is not { } span || x < span.L || x > span.R || w.Top < y - 2) continue;
            // A window top at or below the current best is farther down, so the nearest surface
            // wins; a window whose top equals a furniture perch leaves the perch in place.
            if (w.Top >= best.At.Y || Covered(wins, i, x, w.Top)) continue;
            best = new(Kind.Window, new Point(x, w.Top), wins[i].Handle);
        }
        // Gutter landing: a floor landing under the tree is moved beside it, to the nearer
        // side whose gutter is at least 0.25 body widths wide, or to the tree's base when
        // neither side has room.
        if (best.Kind == Kind.Floor && f is not null)
        {
            var tree = f.TreeRect;
            // The tree counts as under the landing when floorX is within 0.15 body of either edge;
            // the gutters below reach up to 0.35 body past the edges, clipped to the safe range.
            if (floorX > tree.Left - 0.15 * px && floorX < tree.Right + 0.15 * px)
            {
                var leftLim = Math.Max(safe.Left, tree.Left - 0.35 * px);
                var rightLim = Math.Min(safe.Right, tree.Right + 0.35 * px);
                var gLeft = tree.Left - leftLim;
                var gRight = rightLim - tree.Right;
                // Right is preferred when both gutters fit and right is no farther; with neither
                // at least 0.25 body wide the landing goes to the tree's base. For px = 100, a
                // right gutter clipped to 20 fails and left wins if it has 25 or more.
                var pick = gRight >= 0.25 * px
                           && (gLeft < 0.25 * px || Math.Abs(floorX - rightLim) <= Math.Abs(floorX - leftLim))
                    ? rightLim
                    : gLeft >= 0.25 * px ? leftLim : f.BaseX();
                best = new(Kind.Floor, new Point(Math.Clamp(pick, safe.Left, safe.Right), area.Bottom));
            }
        }
        return best;
    }

    /// <summary>A window line this mochi could leap to from <c>(x, y)</c> — across at most
    /// <paramref name="maxAcross"/> (honest jump by default), up within one jump — picked at
    /// random among the candidates. Null when none: walk.</summary>
    public static Spot? JumpableWindow(double x, double y, double scale, Random rng, double? maxAcross = null)
    {
        var px = MainWindow.PetSizeDip;
        var area = Screens.At(x, scale);
        var wins = Platform.WindowGeometry.Visible(scale);
        var cands = new List<Spot>();
        for (var i = 0; i < wins.Count; i++)
        {
            var w = wins[i].Bounds;
            if (!area.Contains(new Point(w.Left + w.Width / 2, Math.Max(w.Top, area.Top)))) continue;
            if (PerchSpan(w, area) is not { } span) continue;
            var up = y - w.Top;
            if (up < px * 0.5 || up > MaxJumpUp) continue;
            var tx = Math.Clamp(x, span.L, span.R);
            // With no maxAcross given the sideways reach is 4.2 bodies, nearly twice the wand
            // climb's 2.2.
            if (Math.Abs(tx - x) > (maxAcross ?? 4.2 * px) || Covered(wins, i, tx, w.Top)) continue;
            cands.Add(new Spot(Kind.Window, new Point(tx, w.Top), wins[i].Handle));
        }
        // Every valid candidate is equally likely; none is preferred for being nearer.
        return cands.Count > 0 ? cands[rng.Next(cands.Count)] : null;
    }

    /// <summary>Where a window perch is now: its current top edge at the mochi's foot
    /// column, or null when the window's bounds are gone. The freshest bounds ride along
    /// for the occlusion re-check.</summary>
    public static Point? StillOn(nint hwnd, double footX, double scale, out Rect bounds)
    {
        bounds = default;
        // Bounds stay default when the window is gone, so callers must check the null result
        // before using them.
        if (Platform.WindowGeometry.BoundsOf(hwnd, scale) is not { } w) return null;
        bounds = w;
        return new Point(footX, w.Top);
    }

    /// <summary>Is the body on the window's top line covered now? A window missing from the
    /// snapshot counts as covered; otherwise the same probe every claim path uses decides.</summary>
    public static bool IsOccluded(nint hwnd, Rect bounds, double footX, double scale)
    {
        var wins = Platform.WindowGeometry.Visible(scale);
        var index = wins.FindIndex(w => w.Handle == hwnd);
        // A handle missing from the current snapshot returns covered, so a vanished or hidden
        // window ends the perch the same way occlusion does.
        return index < 0 || Covered(wins, index, footX, bounds.Top);
    }
}
