/*
 * Names four posture transition actions, implicitly numbered zero to three.
 */
namespace FenvoLia.Core.Motion;

public enum PostureTransitionAction
{
    StandUp,
    SitDown,
    LoafToSit,
    Wake
}
