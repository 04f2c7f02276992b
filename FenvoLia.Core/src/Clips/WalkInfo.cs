/*
 * Holds a Dx array, a cycle value and an optional loop window, and works out how many frames one
 * cycle covers.
 */
using System.Text.Json;

namespace FenvoLia.Core.Clips;

public sealed record WalkInfo(double[] Dx, double Cycle, int? LoopFrom = null, int? LoopTo = null)
{
    public bool HasLoopWindow =>
        LoopFrom is { } from &&
        LoopTo is { } to &&
        from >= 0 &&
        to > from &&
        to < Dx.Length - 1;

    /// <summary>
    /// A valid window must also end before the last Dx entry; for example, LoopFrom 2 and LoopTo 5
    /// give 4 frames, and otherwise the whole clip length is used.
    /// </summary>
    public int CycleFrames(int clipFrames) =>
        HasLoopWindow ? LoopTo!.Value - LoopFrom!.Value + 1 : clipFrames;
}
