/*
 * Names progress bar actions; None is zero and thus the default.
 */
namespace FenvoLia.Core.Motion;

public enum ProgressBarAction
{
    None,
    Approach,
    TrackLeadingEdge,
    PawLeadingEdge,
    CelebrateComplete,
    GiveUp
}
