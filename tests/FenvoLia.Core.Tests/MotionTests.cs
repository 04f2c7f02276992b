/*
 * Pins down the motion planners with literal geometry, plain-second timestamps and fixed-seed
 * Random instances, so every random-driven value repeats from run to run. The areas covered are
 * jump kind and arc shape, leap filtering, the typing companion's streak-to-approach flow, web
 * play cooldowns, climbing UI surfaces, wand chase tiers, sleep gating, posture reversal and hub
 * paths, icon pushes and interrupt decisions. Static planners are called directly. The stateful
 * ones (TypingCompanion, WebPlayScheduler) are built fresh in each test and driven call by call,
 * so the order of calls inside a test matters.
 */
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Tests;

public class MotionTests
{
    [Theory]
    [InlineData(-0.5, false, JumpKind.StepDown)]
    [InlineData(-2.0, false, JumpKind.Down)]
    [InlineData(-2.0, true, JumpKind.StepDown)]
    [InlineData(1.0, false, JumpKind.Small)]
    [InlineData(1.8, false, JumpKind.Big)]
    [InlineData(1.8, true, JumpKind.Small)]
    public void JumpPlanPicksTheKindByHeightAndTheArcReachesBothEnds(double rise, bool smallHop, JumpKind kind)
    {
        // Seed 7 fixes the timing draws. Air must lie between 0.25 s and the big-jump cap, and
        // LandSettle must lie within its configured range.
        var plan = JumpPlanner.Plan(rise, new Random(7), preferSmallHop: smallHop);
        Assert.Equal(kind, plan.Kind);
        Assert.InRange(plan.Air, 0.25, MotionParams.JumpBigAirMaxSeconds);
        Assert.InRange(plan.LandSettle, MotionParams.LandSettleMinSeconds, MotionParams.LandSettleMaxSeconds);
        // The same seed, planned in mid-air toward a window, must zero every ground-side phase: no
        // pre-pause, no look, no settle and no give-up.
        var air = JumpPlanner.Plan(rise, new Random(7), midAir: true, toWindow: true, preferSmallHop: smallHop);
        Assert.Equal((0.0, 0.0, 0.0, false), (air.PrePause, air.Look, air.LandSettle, air.GiveUp));

        // Screen Y grows downward: the pet rises from y0 to y1 and clears the higher end by the clearance.
        double y0 = 600, y1 = 600 - rise * 104, clearance = 30;
        // For rise 1.0, y1 is 600 - 104 = 496, so the peak should sit at 496 - 30 = 466. For rise
        // -2.0, y1 is 808 and the peak is 600 - 30 = 570.
        var arc = JumpGeometry.ArcHeight(y0, y1, clearance);
        Assert.Equal((y0, y1), (JumpGeometry.SampleArcY(y0, y1, arc, 0), JumpGeometry.SampleArcY(y0, y1, arc, 1)));
        // Sampling 1001 evenly spaced t values over [0, 1] finds the highest screen point, which
        // is the smallest Y because Y grows downward. It must match the clearance target to within
        // 0.5 px.
        var top = Enumerable.Range(0, 1001).Min(i => JumpGeometry.SampleArcY(y0, y1, arc, i / 1000.0));
        Assert.Equal(Math.Min(y0, y1) - clearance, top, 0.5);
        // At t = 0 the pet is still rising, and at t = 1 it is coming down onto the landing.
        Assert.False(JumpGeometry.IsDescendingInAir(y0, y1, arc, 0));
        Assert.True(JumpGeometry.IsDescendingInAir(y0, y1, arc, 1));
    }

    [Fact]
    public void TinyOrBrokenLeapsAreSkippedAndFlatHopsGetNoGuidedClip()
    {
        // A leap of (8, 8) is rejected while (12, 0) is accepted. A NaN target is rejected rather
        // than compared.
        Assert.False(JumpGeometry.IsMeaningfulLeap(0, 0, 8, 8));
        Assert.True(JumpGeometry.IsMeaningfulLeap(0, 0, 12, 0));
        Assert.False(JumpGeometry.IsMeaningfulLeap(0, 0, double.NaN, 50));
        // With 104 as the scale, a 30 px rise from 500 to 470 counts as flat and a 100 px rise
        // does not.
        Assert.True(JumpGeometry.IsFlatHop(500, 470, 104));
        Assert.False(JumpGeometry.IsFlatHop(500, 400, 104));
        // A small hop from 500 to 480 is flat, so no guided clip id is chosen.
        Assert.Null(JumpGeometry.SelectGuidedClipId(true, JumpKind.Small, 500, 480));
        Assert.True(JumpGeometry.ResolveLeapFacingRight(true, -3)); // inside the dead zone keeps facing
        Assert.False(JumpGeometry.ResolveLeapFacingRight(true, -30));
    }

    [Fact]
    public void TypingCompanionComesOverAfterASustainedStreakAndPutsItsPawsOn()
    {
        var typing = new TypingCompanion();
        uint tick = 0;
        // Each call bumps the tick counter so every tick is distinct. The eligible flag stands for
        // conditions such as fullscreen or a locked session.
        List<TypingEvent> Key(double t, bool eligible = true) =>
            [.. typing.Tick(t, ++tick, 100, 100, false, false, 0, eligible, keyTickIsKeyboardOnly: true)];

        Key(0);
        // Keys at 0.1, 0.4, 0.7, 1.0 and 1.3 s build a streak, but nothing is emitted while
        // ineligible.
        for (var i = 0; i < 5; i++) Assert.Empty(Key(0.1 + 0.3 * i, eligible: false));
        Assert.Empty(Key(1.6, eligible: false)); // long enough, but fullscreen/locked
        // The streak built while ineligible still counts, so company is wanted as soon as
        // eligibility returns.
        Assert.True(typing.WantsCompany(1.7));
        // The last key was at 1.6, so asking one full gap after 1.61 finds the streak expired.
        Assert.False(typing.WantsCompany(1.61 + MotionParams.TypingGapSeconds)); // the streak went cold
        // The first eligible key emits ComeOver, enters Approach and claims the stage.
        Assert.Equal([TypingEvent.ComeOver], Key(1.9));
        Assert.Equal(TypingPhase.Approach, typing.Phase);
        Assert.True(typing.HoldsStage);

        // Arrival at 3.0 starts the props fade. The first key once the fade has run yields PawsOn
        // and moves both phase and mode to Keys.
        typing.NotifyArrived(3.0);
        Assert.Equal([TypingEvent.PawsOn], Key(3.0 + MotionParams.TypingPropsFadeSeconds));
        Assert.Equal((TypingPhase.Keys, TypingMode.Keys), (typing.Phase, typing.Mode));
    }

    [Fact]
    public void WebPlaySchedulerHonoursGlobalAndPerKindCooldowns()
    {
        // The overrides replace the 120 s repeat cooldown per kind: Push 60, Watch 0, Pounce 10.
        // The 45 s global gap still applies after any play.
        var config = new WebPlayConfig(GlobalCooldownSeconds: 45, RepeatCooldownSeconds: 120,
            CooldownOverrides: new Dictionary<WebPlayKind, double> { [WebPlayKind.Push] = 60, [WebPlayKind.Watch] = 0, [WebPlayKind.Pounce] = 10 });
        var scheduler = new WebPlayScheduler();
        // Push played at 100 becomes ready again at 100 + 60 = 160. Dev boost lets it through as
        // early as 124.
        scheduler.RecordPlayed(WebPlayKind.Push, 100);
        Assert.False(scheduler.IsReady(WebPlayKind.Push, 159, config));
        Assert.True(scheduler.IsReady(WebPlayKind.Push, 160, config));
        Assert.True(scheduler.IsReady(WebPlayKind.Push, 124, config, isDevBoost: true));
        // Watch has no cooldown of its own but waits out the global gap: 100 + 45 = 145.
        Assert.False(scheduler.IsReady(WebPlayKind.Watch, 144, config)); // shared gap after any play
        Assert.True(scheduler.IsReady(WebPlayKind.Watch, 145, config));
        Assert.True(scheduler.IsReady(WebPlayKind.Pounce, 101, config)); // pounce skips the shared gap
        scheduler.RecordPlayed(WebPlayKind.Pounce, 200);
        // Pounce still keeps its own 10 s cooldown, so after playing at 200 it is not ready at
        // 209.
        Assert.False(scheduler.IsReady(WebPlayKind.Pounce, 209, config));

        // A snapshot blocked for privacy or focus yields no pick even long after every cooldown,
        // and the failed pick leaves LastAnyPlayAt at 200.
        var blocked = new WebPageSnapshot(0, 0, 1000, 800, [], new WebGeoPoint(500, 800), IsBlockedByPrivacyOrFocus: true);
        Assert.Null(scheduler.PickNextAutonomous(blocked, 10_000, config, new Random(1)));
        Assert.Equal(200, scheduler.LastAnyPlayAt);
    }

    /// <summary>
    /// Builds a 600 px wide text line whose bottom is top plus height.
    /// </summary>
    private static UiSurfaceRect Line(double top, double left = 100, double right = 700, double height = 20) =>
        new(left, top, right, top + height, UiSurfaceKind.TextLine);

    [Fact]
    public void UiClimbHopsUpReachableSurfacesThenOntoTheWindowTop()
    {
        // The lines step up 120 px at a time. The 4 px strip at 300 and the line at 120 are not
        // expected among the landings.
        var surfaces = new[] { Line(600), Line(480), Line(360), Line(240), Line(300, height: 4), Line(120) };
        // The foot starts at 700. The '!' asserts that a plan exists.
        var steps = UiSteppingPlanner.PlanClimb(surfaces, 0, 100, 800, double.NaN, double.NaN, 400, 700, 100, new Random(3))!;

        // Each landing is at a surface's top edge, and the last one is the window top at 100.
        Assert.Equal([600, 480, 360, 240, 100], steps.Select(s => s.LandingFootY));
        // The final step lands on the window top, so it carries no surface.
        Assert.Null(steps[^1].Surface);
        double y = 700;
        foreach (var s in steps)
        {
            // Every hop rises between 42 and 160 px and lands between x 45 and x 755.
            Assert.InRange(y - s.LandingFootY, 42, 160);
            Assert.InRange(s.LandingX, 45, 755);
            y = s.LandingFootY;
        }
        Assert.Equal((6.0, true), (steps[0].DepressDip, steps[0].UsesStripWave));

        // With stopChance 1 the climb ends after its first step.
        Assert.Single(UiSteppingPlanner.PlanClimb(surfaces, 0, 100, 800, double.NaN, double.NaN, 400, 700, 100, new Random(3), stopChance: 1)!);
        // The only line is 500 px above the foot, so no climb is planned.
        Assert.Null(UiSteppingPlanner.PlanClimb([Line(200)], 0, 100, 800, double.NaN, double.NaN, 400, 700, 100, new Random(3)));
        // Swapping 0 and 800 inverts the horizontal bounds, and planning yields null.
        Assert.Null(UiSteppingPlanner.PlanClimb(surfaces, 800, 100, 0, double.NaN, double.NaN, 400, 700, 100, new Random(3)));
    }

    [Fact]
    public void WandChaseSortsHeightsAndDecidesWhereThePetGoesOnRelease()
    {
        // With 400 and 100 as the other inputs, 275 (125 px from 400) is Low, 200 (200 px) is Mid
        // and 165 (235 px) is High. A NaN height falls back to Low.
        Assert.Equal(WandHeightTier.Low, WandChasePlanner.ClassifyHeight(400, 275, 100));
        Assert.Equal(WandHeightTier.Mid, WandChasePlanner.ClassifyHeight(400, 200, 100));
        Assert.Equal(WandHeightTier.High, WandChasePlanner.ClassifyHeight(400, 165, 100));
        Assert.Equal(WandHeightTier.Low, WandChasePlanner.ClassifyHeight(400, double.NaN, 100));
        // 772 returns to the tree while 771, one pixel higher, falls with gravity. When the first
        // flag is false the pet keeps standing whatever the height.
        Assert.Equal(WandReleaseFallback.KeepStanding, WandChasePlanner.PlanWandRelease(false, 0, 800));
        Assert.Equal(WandReleaseFallback.ReturnToTree, WandChasePlanner.PlanWandRelease(true, 772, 800));
        Assert.Equal(WandReleaseFallback.FallWithGravity, WandChasePlanner.PlanWandRelease(true, 771, 800));
        Assert.True(WandChasePlanner.ShouldJumpDownFromPerch(300, 400, 200, 500, true, 300, 436, 100));
        Assert.False(WandChasePlanner.ShouldJumpDownFromPerch(300, 400, 500, 200, true, 589, 300, 100));
    }

    [Fact]
    public void SleepNeedsBothTheQuietTimeAndTheTimeSinceTouch()
    {
        // Both thresholds are inclusive: 90 quiet seconds with 60 since touch passes, while 89 or
        // 59 fails even when the other value is large.
        Assert.True(SleepRules.WindowMaySleep(90, 60));
        Assert.False(SleepRules.WindowMaySleep(89, 600));
        Assert.False(SleepRules.WindowMaySleep(900, 59));
        // Seed 5 draws the tree's quiet threshold from its configured range.
        var quiet = SleepRules.TreeQuietSeconds(new Random(5));
        Assert.InRange(quiet, MotionParams.SleepTreeQuietMinSeconds, MotionParams.SleepTreeQuietMaxSeconds);
        Assert.True(SleepRules.TreeMaySleep(quiet, quiet, quiet));
        // Lowering only the second argument by one second below the drawn threshold blocks sleep.
        Assert.False(SleepRules.TreeMaySleep(quiet, quiet - 1, quiet));
    }

    /// <summary>
    /// The clip runs from frame 10 to 110. A physical request, or a frame just past the start (11),
    /// snaps back to 10. At 50 a reversible clip rewinds to 10, and a non-reversible one finishes
    /// to 110. At 80 it finishes forward, and at 109, one frame from the end, it snaps straight to
    /// 110.
    /// </summary>
    [Theory]
    [InlineData(50, true, true, PostureReversalKind.Immediate, 10)]
    [InlineData(11, true, false, PostureReversalKind.Immediate, 10)]
    [InlineData(50, true, false, PostureReversalKind.ReverseToOrigin, 10)]
    [InlineData(50, false, false, PostureReversalKind.FinishForward, 110)]
    [InlineData(80, true, false, PostureReversalKind.FinishForward, 110)]
    [InlineData(109, true, false, PostureReversalKind.Immediate, 110)]
    public void PostureReversalRewindsEarlyAndFinishesLate(double frame, bool canReverse, bool physical, PostureReversalKind kind, int target)
    {
        var d = PostureTransitionRouter.PlanReversal(frame, 10, 110, canReverse, physical);
        Assert.Equal((kind, target), (d.Kind, d.TargetFrame));
        // Whatever the choice, playback rate stays between normal speed and InterruptMaxRate.
        Assert.InRange(d.Rate, 1.0, PostureTransitionRouter.InterruptMaxRate);
    }

    [Fact]
    public void HubPathIsAClosedChainBetweenTheTwoPostures()
    {
        // The path must run from StandR to Sit, its segments forming a chain.
        var path = PostureTransitionRouter.PlanHubPath(MotionHub.StandR, MotionHub.Sit);
        Assert.NotEmpty(path);
        Assert.True(PostureTransitionRouter.IsClosedHubChain(path));
        Assert.Equal((MotionHub.StandR, MotionHub.Sit), (path[0].StartHub, path[^1].EndHub));
        // Reduced motion gives no path at all, and so does passing an empty string set.
        Assert.Empty(PostureTransitionRouter.PlanHubPath(MotionHub.StandR, MotionHub.Sit, reduceMotion: true));
        Assert.Empty(PostureTransitionRouter.PlanHubPath(MotionHub.StandR, MotionHub.Sit, new HashSet<string>()));
        // With the flag set, the result is true for (4, 5) and false when both numbers are 5.
        Assert.True(PostureTransitionRouter.EffectiveMirrorHorizontal(true, 4, 5));
        Assert.False(PostureTransitionRouter.EffectiveMirrorHorizontal(true, 5, 5));
    }

    [Fact]
    public void IconPushStandsClearOfTheIconBumpsTheNeighbourAndSpringsBack()
    {
        // The icon is 64 px wide. The neighbour, 16 px to its right, is only 20 px wide.
        var icon = new DesktopIconRect(400, 720, 464, 790);
        var neighbour = new DesktopIconRect(480, 720, 500, 790); // too narrow to be pushed itself, but can be bumped
        // The work area is 1000 by 800 and the pet is at 100, 300, left of the target. The push
        // therefore goes right, with the pet facing right.
        var plan = IconPushPhysics.PlanPush([icon, new DesktopIconRect(100, 100, 164, 170), neighbour], 0, 0, 1000, 800, 100, 300, new Random(2))!.Value;
        Assert.Equal((icon, 1, true), (plan.Target, plan.PushDir, plan.FaceRight));
        Assert.True(plan.StandX <= icon.Left - 15);
        Assert.Equal(neighbour, plan.BumpedNeighbor);
        Assert.InRange(plan.SlideDistanceDip, 48, 108);

        // At 1.0 s the icon has reached the full slide distance and the sequence is still running.
        var mid = IconPushPhysics.Sample(1.0, plan.PushDir, plan.SlideDistanceDip, plan.MaxTiltDeg, plan.NeighborSlideDip);
        Assert.Equal((plan.SlideDistanceDip, false), (mid.OffsetX, mid.EndOfSequence));
        // Past TotalDurationSeconds the sequence ends. With an early return starting at 1.0 s, it
        // ends once EarlyReturnDurationSeconds have passed instead.
        Assert.True(IconPushPhysics.Sample(IconPushPhysics.TotalDurationSeconds + 0.01, 1, 80, 9, 0).EndOfSequence);
        Assert.True(IconPushPhysics.Sample(1.01 + IconPushPhysics.EarlyReturnDurationSeconds, 1, 80, 9, 0, earlyReturnStartSeconds: 1.0).EndOfSequence);
        // In a 150 px wide area the icon at x 400 lies outside, so no push is planned.
        Assert.Null(IconPushPhysics.PlanPush([icon], 0, 0, 150, 800, 100, 300, new Random(2)));
    }

    /// <summary>
    /// The slice runs from `from` to `to` with the playhead at `cur`. A physical request, or a
    /// system request while hidden, cuts immediately. In the air, a user request waits for the end
    /// (120) even when an exit at 40 exists. A playhead standing on an exit (30) cuts there. A
    /// short 0–18 slice finishes. At 30 the exits at 20 and 45 make it wait for 45. With 20 and
    /// 100, rewinding 10 frames beats going 70 ahead. With only 100 and 200 it fast-forwards to
    /// 100, and with no exits to the end.
    /// </summary>
    [Theory]
    [InlineData(InterruptLevel.Physical, false, false, 0, 120, 30, new int[0], InterruptAction.Immediate, null)]
    [InlineData(InterruptLevel.System, true, false, 0, 120, 30, new int[0], InterruptAction.Immediate, null)]
    [InlineData(InterruptLevel.User, false, true, 0, 120, 30, new[] { 40 }, InterruptAction.WaitUntil, 120)]
    [InlineData(InterruptLevel.User, false, false, 5, 5, 5, new int[0], InterruptAction.Immediate, 5)]
    [InlineData(InterruptLevel.User, false, false, 0, 120, 30, new[] { 30 }, InterruptAction.Immediate, 30)]
    [InlineData(InterruptLevel.User, false, false, 0, 18, 3, new int[0], InterruptAction.FinishSmall, 18)]
    [InlineData(InterruptLevel.User, false, false, 0, 120, 30, new[] { 20, 45 }, InterruptAction.WaitUntil, 45)]
    [InlineData(InterruptLevel.User, false, false, 0, 120, 30, new[] { 20, 100 }, InterruptAction.Rewind, 20)]
    [InlineData(InterruptLevel.User, false, false, 0, 120, 30, new[] { 100, 200 }, InterruptAction.FastForward, 100)]
    [InlineData(InterruptLevel.User, false, false, 0, 120, 30, new int[0], InterruptAction.FastForward, 120)]
    public void InterruptPlanChoosesTheQuickestCleanExit(InterruptLevel level, bool hidden, bool inAir, int from, int to, int cur,
        int[] exits, InterruptAction action, int? target)
    {
        var slice = new PlaybackSlice("clip", "main", cur, from, to, InAir: inAir);
        var d = InterruptPlanner.Plan(slice, exits, level, hidden);
        Assert.Equal((action, target), (d.Action, d.TargetFrame));
        // Only a fast-forward is checked for a playback rate, which must lie within the planner's
        // bounds.
        if (action == InterruptAction.FastForward) Assert.InRange(d.Rate, InterruptPlanner.MinFastForwardRate, InterruptPlanner.MaxFastForwardRate);
    }

    /// <summary>
    /// A physical request takes over a user one, but a user request cannot displace a physical one.
    /// An idle loop lets a user request replace ambient. Equal levels never take over, and system
    /// outranks user.
    /// </summary>
    [Theory]
    [InlineData(InterruptLevel.User, InterruptLevel.Physical, false, true)]
    [InlineData(InterruptLevel.Physical, InterruptLevel.User, false, false)]
    [InlineData(InterruptLevel.User, InterruptLevel.Ambient, true, true)]
    [InlineData(InterruptLevel.Ambient, InterruptLevel.Ambient, false, false)]
    [InlineData(InterruptLevel.System, InterruptLevel.User, false, true)]
    [InlineData(InterruptLevel.User, InterruptLevel.User, false, false)]
    public void OnlyAStrongerRequestTakesOverUnlessItIsPhysicalOrTheLoopIsIdle(InterruptLevel current, InterruptLevel incoming, bool idleLoop, bool takes)
    {
        Assert.Equal(takes, InterruptPlanner.CanInterrupt(current, incoming, idleLoop));
        // The effective level is the stronger of the two, by enum order.
        Assert.Equal(incoming > current ? incoming : current, InterruptPlanner.EffectiveLevel(current, incoming));
    }
}
