using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Tests;

/// <summary>The library decisions the stage (MainWindow) acts on: interrupts, jumps, reversals, clips.</summary>
public class StageLogicTests
{
    [Theory]
    [InlineData(InterruptLevel.None, InterruptLevel.System, true)]      // a plain play yields to any leveled request
    [InlineData(InterruptLevel.None, InterruptLevel.Ambient, false)]    // ambient pressure only queues
    [InlineData(InterruptLevel.Ambient, InterruptLevel.System, true)]
    [InlineData(InterruptLevel.User, InterruptLevel.System, false)]     // a system nudge waits out a pat
    [InlineData(InterruptLevel.User, InterruptLevel.User, false)]       // equal never outranks
    [InlineData(InterruptLevel.Physical, InterruptLevel.Physical, true)] // a pick or drop always takes over
    public void InterruptLevelsTakeOverOnlyWhenStronger(InterruptLevel current, InterruptLevel incoming, bool takes)
        => Assert.Equal(takes, InterruptPlanner.CanInterrupt(current, incoming, isIdleLoop: false));

    [Fact]
    public void AnInterruptInFlightRaisesTheEffectiveLevelOnlyWhenHigher()
    {
        Assert.Equal(InterruptLevel.User, InterruptPlanner.EffectiveLevel(InterruptLevel.None, InterruptLevel.User));
        Assert.Equal(InterruptLevel.User, InterruptPlanner.EffectiveLevel(InterruptLevel.User, InterruptLevel.Ambient));
    }

    public static TheoryData<PlaybackSlice, int[]?, InterruptLevel, InterruptAction, int?> PlanCases => new()
    {
        // A pick ends the clip where it is.
        { new("pat", "all", 50, 0, 200), null, InterruptLevel.Physical, InterruptAction.Immediate, null },
        // In the air the slice runs to its end, never rewinds.
        { new("fall.air", "all", 50, 0, 200, InAir: true), new[] { 40 }, InterruptLevel.User, InterruptAction.WaitUntil, 200 },
        // Standing on an exit frame: stop there.
        { new("pat", "all", 50, 0, 200), new[] { 50 }, InterruptLevel.User, InterruptAction.Immediate, 50 },
        // A slice of 0.3 s or less just finishes.
        { new("pat", "all", 5, 0, 18), null, InterruptLevel.User, InterruptAction.FinishSmall, 18 },
        // An exit 10 frames ahead (1/6 s) is waited for.
        { new("pat", "all", 50, 0, 200), new[] { 20, 60 }, InterruptLevel.User, InterruptAction.WaitUntil, 60 },
        // Played in reverse, "ahead" is the lower frame.
        { new("pat", "all", 50, 0, 200, Reverse: true), new[] { 40, 55 }, InterruptLevel.User, InterruptAction.WaitUntil, 40 },
        // Nothing close ahead but an exit just behind: rewind to it.
        { new("pat", "all", 50, 0, 200), new[] { 45, 150 }, InterruptLevel.User, InterruptAction.Rewind, 45 },
        // No exit near: fast-forward to the next exit.
        { new("pat", "all", 50, 0, 200), new[] { 150 }, InterruptLevel.User, InterruptAction.FastForward, 150 },
    };

    [Theory]
    [MemberData(nameof(PlanCases))]
    public void InterruptPlanPicksTheCheapestExit(PlaybackSlice slice, int[]? exits, InterruptLevel level,
        InterruptAction action, int? target)
    {
        var d = InterruptPlanner.Plan(slice, exits, level);
        Assert.Equal(action, d.Action);
        Assert.Equal(target, d.TargetFrame);
        if (action == InterruptAction.FastForward)
            Assert.InRange(d.Rate, InterruptPlanner.MinFastForwardRate, InterruptPlanner.MaxFastForwardRate);
    }

    [Fact]
    public void ForwardFallbackNeverRewinds()
    {
        var d = InterruptPlanner.PlanForwardFallback(new("pat", "all", 50, 0, 60), new[] { 45 });
        Assert.Equal(InterruptAction.WaitUntil, d.Action);
        Assert.Equal(60, d.TargetFrame);
    }

    [Theory]
    [InlineData(11, false, PostureReversalKind.Immediate, 10)]       // within 1.5 frames of the start
    [InlineData(40, false, PostureReversalKind.ReverseToOrigin, 10)] // early: back to the source pose
    [InlineData(90, false, PostureReversalKind.FinishForward, 110)]  // past 62%: play on to the end
    [InlineData(90, true, PostureReversalKind.Immediate, 10)]        // a pick snaps to the source
    public void PostureReversalRewindsEarlyAndFinishesLate(double frame, bool physical, PostureReversalKind kind, int target)
    {
        var d = PostureTransitionRouter.PlanReversal(frame, 10, 110, canReversePlayback: true, isPhysical: physical);
        Assert.Equal(kind, d.Kind);
        Assert.Equal(target, d.TargetFrame);
    }

    [Fact]
    public void SmallDropsStepDownWithoutAPause()
    {
        var p = JumpPlanner.Plan(-1.0, new FixedRandom(0.5));
        Assert.Equal(JumpKind.StepDown, p.Kind);
        Assert.Equal(0, p.PrePause);
        Assert.False(p.Crouch);
        Assert.Equal(0.40, p.Air, 3);
    }

    [Fact]
    public void LargeDropsCrouchAndTakeLongerThanAStepDown()
    {
        var p = JumpPlanner.Plan(-1.6, new FixedRandom(0.5));
        Assert.Equal(JumpKind.Down, p.Kind);
        Assert.True(p.Crouch);
        Assert.Equal(0.51, p.Air, 3);
        Assert.InRange(p.PrePause, MotionParams.JumpSmallPauseMinSeconds, MotionParams.JumpSmallPauseMaxSeconds);
    }

    [Fact]
    public void SmallRisesHopWithTheAirTimeOfTheirHeight()
    {
        var p = JumpPlanner.Plan(MotionParams.JumpSmallMaxRiseBodies, new FixedRandom(0.5));
        Assert.Equal(JumpKind.Small, p.Kind);
        Assert.Equal(MotionParams.JumpSmallAirMaxSeconds, p.Air, 6);
        Assert.Equal(MotionParams.JumpSmallApexBodies, p.ApexAboveHigher, 6);
    }

    [Fact]
    public void BigLeapsMayGiveUpExceptTowardAWindow()
    {
        var ground = JumpPlanner.Plan(1.8, new FixedRandom(0.0));
        var window = JumpPlanner.Plan(1.8, new FixedRandom(0.0), toWindow: true);
        Assert.Equal(JumpKind.Big, ground.Kind);
        Assert.True(ground.GiveUp);
        Assert.False(window.GiveUp);
        Assert.InRange(window.Look, MotionParams.JumpWindowLookMinSeconds, MotionParams.JumpWindowLookMaxSeconds);
    }

    [Fact]
    public void MidAirJumpsChainWithoutPausesOrSettle()
    {
        var p = JumpPlanner.Plan(1.8, new FixedRandom(0.0), midAir: true);
        Assert.Equal((0.0, 0.0, 0.0, false), (p.PrePause, p.Look, p.LandSettle, p.GiveUp));
    }

    [Fact]
    public void TheProceduralArcPeaksAtItsClearance()
    {
        double h = JumpGeometry.ArcHeight(500, 400, 50);
        double top = Enumerable.Range(0, 1001).Min(i => JumpGeometry.SampleArcY(500, 400, h, i / 1000.0));
        Assert.Equal(350, top, 0);
    }

    [Fact]
    public void ThePlaceholderClipSetIdlesAndWalks()
    {
        string dir = Path.Combine(RepoRoot(), "001_FenvoLiaApp", "Clips");
        var clips = ClipIndex.Parse(File.ReadAllText(Path.Combine(dir, "clips.json")));
        Assert.True(clips.SitPx > 0);
        Assert.NotNull(clips.ResolveV5("idle.sit.a", "sitidle"));
        Assert.True(ClipIndex.IsWalkClipId(clips.PreferredWalkClip?.Id));
        Assert.True(clips.PreferredWalkClip!.Walk!.Cycle > 0);
        Assert.All(clips.Clips.Values, c => Assert.True(File.Exists(Path.Combine(dir, c.File)), c.File));
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "FenvoLia.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("FenvoLia.sln");
    }

    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
        protected override double Sample() => value;
    }
}
