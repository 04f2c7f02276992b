/*
 * Immutable record struct with value equality that bundles one step's activity, frame, rate,
 * finish flag, tap counts and last tap delay.
 */
namespace FenvoLia.Core.Motion
{
    public readonly record struct MouseTapKeyStepResult(
        bool Active,
        int DisplayFrame,
        double Rate,
        bool Finished,
        int StartedTapCount,
        int CompletedTapCount,
        double LastTapStartDelaySeconds)
    {
    }
}
