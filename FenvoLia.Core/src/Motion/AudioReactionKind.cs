/*
 * Names audio reaction kinds; None is zero and thus the default.
 */
namespace FenvoLia.Core.Motion;

public enum AudioReactionKind
{
    None,
    RhythmSway,
    StartleSpike
}
