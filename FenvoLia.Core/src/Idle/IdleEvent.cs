/*
 * Names four idle events, implicitly numbered zero to three.
 */
namespace FenvoLia.Core.Idle;

public enum IdleEvent
{
    ReturnedFromPause,
    SedentaryReached,
    UserLeft,
    IdleBreakStand
}
