/*
 * Names five interrupt actions, implicitly numbered zero to four.
 */
namespace FenvoLia.Core.Motion;

public enum InterruptAction
{
    Immediate,
    FinishSmall,
    WaitUntil,
    FastForward,
    Rewind
}
