/*
 * Names library versions; V5 comes first, so it is zero and the default.
 */
namespace FenvoLia.Core.Motion;

public enum MotionLibraryVersion
{
    V5,
    V4
}
