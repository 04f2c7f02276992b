/*
 * Tests the pure decisions the stage acts on: where a playing slice may be cut by a stronger
 * request, how jumps are planned and how guided-jump progress runs, how the dispatcher defers
 * callbacks within a tick, and whether the shipped clip set parses and is complete. FixedRandom
 * pins every random draw, so jump outcomes do not vary between runs.
 */
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Tests;

/// <summary>The library decisions the stage (MainWindow) acts on while it plays, walks, jumps and is interrupted.</summary>
public class StageLogicTests
{
    [Fact]
    public void APlainPlayIsTheWeakestLevel()
    {
        // None yields to any level, here System.
        Assert.True(InterruptPlanner.CanInterrupt(InterruptLevel.None, InterruptLevel.System, isIdleLoop: false));
        Assert.True(InterruptPlanner.Outranks(InterruptLevel.Ambient, InterruptLevel.None));
        // The effective level is the stronger of the two, so Ambient beats None.
        Assert.Equal(InterruptLevel.Ambient, InterruptPlanner.EffectiveLevel(InterruptLevel.None, InterruptLevel.Ambient));
    }

    [Fact]
    public void AReversedSliceWaitsForTheExitBelowIt()
    {
        // The slice plays from frame 50 down toward 0. The next exit reached while moving down is
        // 40, not 55, so the plan waits until 40.
        var d = InterruptPlanner.Plan(new PlaybackSlice("pat", "all", 50, 0, 200, Reverse: true), [40, 55], InterruptLevel.User);
        Assert.Equal((InterruptAction.WaitUntil, (int?)40), (d.Action, d.TargetFrame));
    }

    [Fact]
    public void ForwardFallbackNeverRewinds()
    {
        // The slice plays forward from 50 to 60 and its only exit, 45, is behind it, so the plan
        // waits for the end frame 60 instead of jumping back.
        var d = InterruptPlanner.PlanForwardFallback(new PlaybackSlice("pat", "all", 50, 0, 60), [45]);
        Assert.Equal((InterruptAction.WaitUntil, (int?)60), (d.Action, d.TargetFrame));
    }

    [Fact]
    public void BigLeapsMayGiveUpExceptTowardAWindow()
    {
        // Every draw returns 0.0, so a 1.8 leap gives up toward the ground, while the same draw
        // toward a window goes ahead and sets a look time within the window range.
        var ground = JumpPlanner.Plan(1.8, new FixedRandom(0.0));
        var window = JumpPlanner.Plan(1.8, new FixedRandom(0.0), toWindow: true);
        Assert.True(ground.GiveUp);
        Assert.False(window.GiveUp);
        Assert.InRange(window.Look, MotionParams.JumpWindowLookMinSeconds, MotionParams.JumpWindowLookMaxSeconds);
    }

    [Fact]
    public void AGuidedClimbRisesFastThenSettlesOntoTheTarget()
    {
        // Before liftoff both values are 0, and after touchdown both are 1.
        Assert.Equal((0.0, 0.0), JumpGeometry.GuidedProgress(true, 10, liftoffFrame: 20, touchdownFrame: 60));
        var (linear, shaped) = JumpGeometry.GuidedProgress(true, 40, liftoffFrame: 20, touchdownFrame: 60);
        // At frame 40 of a 20–60 flight, linear progress is (40 − 20) / 40 = 0.5, while the shaped
        // value runs ahead at 0.75.
        Assert.Equal((0.5, 0.75), (linear, shaped));
        Assert.Equal((1.0, 1.0), JumpGeometry.GuidedProgress(true, 70, liftoffFrame: 20, touchdownFrame: 60));
    }

    [Fact]
    public void FirstFrameCallbacksWaitForTheCommitAndTheEndOfTheTick()
    {
        var d = new PendingCommitDispatcher();
        var ran = new List<string>();
        // The staged callback waits for OnPendingCommitted.
        d.StagePendingForLevel(InterruptLevel.User, () => ran.Add("first frame"));
        d.BeginStepTick();
        d.OnPendingCommitted();
        d.EnqueuePostTick(() => ran.Add("done"));
        // Inside a tick, flushing does nothing, so both callbacks are still queued.
        d.FlushIfNotInTick();
        Assert.Empty(ran);
        // Ending the tick runs the committed first-frame callback first and then the post-tick
        // one.
        d.EndStepTickAndFlush();
        Assert.Equal(["first frame", "done"], ran);

        // A physical request (a pick, a drop) throws away what older plans queued.
        d.BeginStepTick();
        d.EnqueuePostTick(() => ran.Add("stale"));
        // A Physical request discards the queued post-tick work, so "stale" never runs and the
        // count stays at 2.
        d.StagePendingForLevel(InterruptLevel.Physical, null);
        d.EndStepTickAndFlush();
        Assert.Equal(2, ran.Count);
    }

    [Fact]
    public void ThePlaceholderClipSetIdlesAndWalks()
    {
        // Reads the clip set shipped in the app project, found by walking up to the solution
        // folder.
        string dir = Path.Combine(RepoRoot(), "FenvoLia.App", "Clips");
        var clips = ClipIndex.Parse(File.ReadAllText(Path.Combine(dir, "clips.json")));
        Assert.True(clips.SitPx > 0);
        Assert.NotNull(clips.ResolveV5("idle.sit.a", "sitidle"));
        var walk = clips.PreferredWalkClip;
        Assert.True(ClipIndex.IsWalkClipId(walk?.Id));
        // The walk clip's cycle, frame count and fps must give a positive speed dip.
        Assert.True(TypingSpot.WalkSpeedDipPerSec(1.0, 104 / clips.SitPx, walk!.Walk!.Cycle, walk.Frames, walk.Fps, 1.0) > 0);
        // Every clip entry must point at a file that exists, and a failure names that file.
        Assert.All(clips.Clips.Values, c => Assert.True(File.Exists(Path.Combine(dir, c.File)), c.File));
    }

    private static string RepoRoot()
    {
        // Climbs from the test binary's folder to the first one holding FenvoLia.sln, and throws
        // if no such folder exists.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "FenvoLia.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("FenvoLia.sln");
    }

    /// <summary>
    /// Overrides both NextDouble and Sample, so Random methods that build on Sample also return the
    /// fixed value.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
        protected override double Sample() => value;
    }
}
