/*
 * Names four jump kinds, implicitly numbered zero to three.
 */
namespace FenvoLia.Core.Motion;

public enum JumpKind
{
    StepDown,
    Small,
    Big,
    Down
}
