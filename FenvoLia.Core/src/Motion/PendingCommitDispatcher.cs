using System;
using System.Collections.Generic;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Stages clip-end pendings until <see cref="MotionEngine.Step"/> finishes,
/// so on-first-frame handlers run once per path (post-tick queue).
/// </summary>
public sealed class PendingCommitDispatcher
{
    private readonly List<Action> _stagedPending = new();
    private readonly Queue<Action> _postTickQueue = new();
    /// <summary>
    /// A counter rather than a flag, so nested ticks flush only when the outermost one ends.
    /// </summary>
    private int _stepTickDepth;
    private bool _flushing;

    public bool IsInStepTick => _stepTickDepth > 0;

    public int StagedPendingCount => _stagedPending.Count;

    public int QueuedPostTickCount => _postTickQueue.Count;

    public bool HasQueuedCallbacks => _postTickQueue.Count > 0;

    /// <summary>Call at the start of each <see cref="MotionEngine.Step"/> iteration.</summary>
    public void BeginStepTick()
    {
        _stepTickDepth++;
    }

    /// <summary>Call at the end of each <see cref="MotionEngine.Step"/> iteration.</summary>
    public void EndStepTickAndFlush()
    {
        if (_stepTickDepth > 0)
        {
            _stepTickDepth--;
        }

        FlushIfNotInTick();
    }

    /// <summary>End tick without flush — used when a pending commit path stays in-tick.</summary>
    public void EndStepTickWithoutFlush()
    {
        if (_stepTickDepth > 0)
        {
            _stepTickDepth--;
        }
    }

    public void StagePending(Action? onFirstFrame, bool preserveStaged = false)
    {
        if (!preserveStaged)
        {
            _stagedPending.Clear();
        }

        if (onFirstFrame is not null)
        {
            _stagedPending.Add(onFirstFrame);
        }
    }

    /// <summary>
    /// Stage pending commit honoring interrupt level — Physical discards all prior
    /// queued callbacks (drag release displaces ambient residue).
    /// </summary>
    public void StagePendingForLevel(InterruptLevel level, Action? onFirstFrame, bool preserveStaged = false)
    {
        if (level == InterruptLevel.Physical)
        {
            // Physical clears both staged and already queued callbacks before staging the new one,
            // so preserveStaged has no effect here.
            DiscardAll();

            if (onFirstFrame is not null)
            {
                _stagedPending.Add(onFirstFrame);
            }

            return;
        }

        StagePending(onFirstFrame, preserveStaged);
    }

    /// <summary>Normal queued commit — on-first-frame is about to run.</summary>
    public void OnPendingCommitted()
    {
        MoveStagedToPostTick();
    }

    /// <summary>Pending replaced by an immediate commit (same/higher path).</summary>
    public void OnPendingReplacedByImmediateCommit(InterruptLevel level = InterruptLevel.Ambient, bool preserveStaged = false)
    {
        if (level == InterruptLevel.Physical)
        {
            DiscardAll();
            return;
        }

        if (preserveStaged)
        {
            MoveStagedToPostTick();
            return;
        }

        _stagedPending.Clear();
    }

    /// <summary>Commit failed but old clip still finishes — queue staged, then clipDone.</summary>
    public void OnPendingCommitFailed(Action? clipDone = null)
    {
        // Staged callbacks are queued before clipDone, which fixes their run order.
        MoveStagedToPostTick();

        if (clipDone is not null)
        {
            _postTickQueue.Enqueue(clipDone);
        }
    }

    public void EnqueuePostTick(Action callback)
    {
        if (callback is not null)
        {
            _postTickQueue.Enqueue(callback);
        }
    }

    public void FlushIfNotInTick()
    {
        // The guard stops a callback from starting a nested flush. Callbacks it enqueues still run
        // later in this same loop.
        if (_flushing || _stepTickDepth > 0)
        {
            return;
        }

        _flushing = true;
        try
        {
            while (_postTickQueue.Count > 0)
            {
                // If a callback throws, the finally block resets _flushing and the remaining
                // callbacks stay queued for the next flush.
                _postTickQueue.Dequeue()();
            }
        }
        finally
        {
            _flushing = false;
        }
    }

    public void DiscardStaged()
    {
        _stagedPending.Clear();
    }

    /// <summary>Drop staged and queued callbacks — same-path preempt or kill.</summary>
    public void DiscardAll()
    {
        _stagedPending.Clear();
        _postTickQueue.Clear();
    }

    /// <summary>Clear all dispatcher state — e.g. engine <see cref="MotionEngine.Reset"/>.</summary>
    public void Reset()
    {
        DiscardAll();
    }

    private void MoveStagedToPostTick()
    {
        if (_stagedPending.Count == 0)
        {
            return;
        }

        for (var i = 0; i < _stagedPending.Count; i++)
        {
            _postTickQueue.Enqueue(_stagedPending[i]);
        }

        _stagedPending.Clear();
    }
}
