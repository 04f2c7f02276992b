/*
 * Names eight motion hubs, implicitly numbered zero to seven.
 */
namespace FenvoLia.Core.Motion;

public enum MotionHub
{
    Sit,
    StandR,
    StandL,
    Loaf,
    Curl,
    Crouch,
    Hang,
    FallAir
}
