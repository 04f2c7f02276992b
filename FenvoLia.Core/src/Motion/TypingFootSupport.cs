using System;
using System.Collections.Generic;

namespace FenvoLia.Core.Motion;

/// <summary>
/// S3: foot base layer is held only while the sprite is grounded (or equivalent surface support).
/// Jump / fall / hang paths must keep the foot base layer disabled so personal feet do not float in the air.
/// </summary>
public static class TypingFootSupport
{
    /// <summary>
    /// Ordinal comparison, so ids must match case exactly.
    /// </summary>
    private static readonly HashSet<string> AirborneOrHangExactIds = new(StringComparer.Ordinal)
    {
        "j0a",
        "j0b",
        "j0h",
        "j0m",
        "j1",
        "j2",
        "j3",
        "j02",
        "j04",
        "j05",
        "j06",
        "j06f",
        "j02l",
        "fallair",
        "fallland",
        "wh",
        "wc",
        "31-ledge-hang-kick",
    };

    public static bool IsAirborneOrHangClip(string? clipId)
    {
        // A missing clip id never counts as airborne on its own; the caller's flags still decide.
        if (string.IsNullOrEmpty(clipId))
        {
            return false;
        }

        // Prefix families are matched before the exact-id set, so any id in these namespaces is
        // airborne without being listed.
        if (clipId.StartsWith("jump.", StringComparison.Ordinal)
            || clipId.StartsWith("fall.", StringComparison.Ordinal)
            || clipId.StartsWith("hang.", StringComparison.Ordinal))
        {
            return true;
        }

        return AirborneOrHangExactIds.Contains(clipId);
    }

    /// <summary>
    /// Returns whether foot overlay base may show, plus a short reason for snapshots / tests.
    /// </summary>
    public static (bool Show, string Reason) Evaluate(
        bool isLeaping,
        bool isFallingOrHanging,
        string? activeClipId,
        bool onGround,
        bool onTreePerch,
        bool onLiveWindowTop,
        bool onLiveTextRow,
        bool onPropSurface = false)
    {
        // Airborne checks run before support checks, so a leap or hang hides the feet even while a
        // surface flag is still set.
        if (isLeaping || isFallingOrHanging || IsAirborneOrHangClip(activeClipId))
        {
            return (false, "airborne");
        }

        if (onGround || onTreePerch || onPropSurface || onLiveWindowTop || onLiveTextRow)
        {
            return (true, "grounded");
        }

        // No support flag is set, so the result is treated like being in the air; the reason text
        // is shared with the check above.
        return (false, "airborne");
    }
}
