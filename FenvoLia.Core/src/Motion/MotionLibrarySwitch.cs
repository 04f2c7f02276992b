/*
 * Holds the process-wide choice of motion library, which starts as V5, and turns a settings string
 * into a library version; nothing here persists the choice.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// Motion 素材库开关。
/// </summary>
public static class MotionLibrarySwitch
{
    public const string DefaultJsonValue = "v5";

    private static volatile int _current = (int)MotionLibraryVersion.V5;

    public static MotionLibraryVersion Current => (MotionLibraryVersion)_current;

    public static bool IsV5 => Current == MotionLibraryVersion.V5;

    public static void Set(MotionLibraryVersion version) => _current = (int)version;

    /// <summary>
    /// Only "v4", matched case-insensitively, selects V4. Null, empty or any other text gives V5,
    /// so "V4" yields V4 and "v3" yields V5.
    /// </summary>
    public static MotionLibraryVersion Parse(string raw) =>
        string.Equals(raw, "v4", StringComparison.OrdinalIgnoreCase)
            ? MotionLibraryVersion.V4
            : MotionLibraryVersion.V5;
}
