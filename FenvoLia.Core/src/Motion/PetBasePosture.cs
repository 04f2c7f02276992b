/*
 * Names six base pet postures, implicitly numbered zero to five.
 */
using FenvoLia.Core.Avatar;

namespace FenvoLia.Core.Motion;

public enum PetBasePosture
{
    Sit,
    Stand,
    Loaf,
    Curl,
    Airborne,
    Held
}
