/*
 * Names three posture reversal kinds, implicitly numbered zero to two.
 */
using FenvoLia.Core.Avatar;

namespace FenvoLia.Core.Motion;

public enum PostureReversalKind
{
    Immediate,
    ReverseToOrigin,
    FinishForward
}
