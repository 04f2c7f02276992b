using System.Windows;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// Floor-play numbers shared by the den visit and the stroll: how many grass picks a visit makes,
/// where the far grass patch lies, where a stroll heads, and how a stroll's edge fence is lifted.
/// </summary>
internal static class Skin
{
    /// <summary>Grass picks (sniff, greet, pee) in one yard visit before the rest.</summary>
    public const int GrassHopCount = 2;

    /// <summary>The grass at the floor's far end from the pet, a body in from the edge.</summary>
    public static double TreeGrassBaseX(double footX, Rect area)
    {
        double body = MainWindow.PetSizeDip;
        return footX < area.Left + area.Width * 0.5 ? area.Right - body : area.Left + body;
    }

    /// <summary>
    /// A stroll target inside the safe floor band, at least one and a half bodies from the foot;
    /// null when the floor is too narrow for that.
    /// </summary>
    public static double? StrollingX(Random rng, double footX, Rect area)
    {
        double body = MainWindow.PetSizeDip;
        var (lo, hi) = ScreenBoundsGuard.SafeHorizontalRange(area.Left, area.Right, body, 0.72);
        double min = 1.5 * body;
        var reach = new List<(double From, double To)>();
        if (footX - min >= lo) reach.Add((lo, footX - min));
        if (footX + min <= hi) reach.Add((footX + min, hi));
        if (reach.Count == 0) return null;
        var (from, to) = reach[rng.Next(reach.Count)];
        return from + rng.NextDouble() * (to - from);
    }

    /// <summary>Lifts the edge fence a stroll put up, once the wander after it is cut short.</summary>
    public static void BackOffBlock(ref bool blocked) => blocked = false;
}
