/*
 * Exercises the library logic behind the playground's jobs. It covers the typing companion's paw
 * slots, web target picking for push and tab plays, and the session guard that ends a play when
 * geometry drifts. It also covers cancel policy by reason, row following on scroll, stepping down
 * rows, the follow-window and watch-writing triggers, audio reactions and merging text fragments
 * into lines. Stateful planners are built fresh in each test and fed explicit timestamps, and the
 * rest are static calls on literal rectangles with fixed-seed Random.
 */
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Tests;

/// <summary>The library logic the playground's jobs rest on, beyond what the general motion tests cover.</summary>
public class PlaygroundLogicTests
{
    /// <summary>
    /// Builds a text-line rect from left, top, right and bottom.
    /// </summary>
    private static WebElementRect Line(double l, double t, double r, double b) => new(l, t, r, b, WebElementKind.TextLine);

    [Fact]
    public void TypingPawsPlayOneAtATimeWithOneWaitingAndAStaleDoneIsIgnored()
    {
        var typing = new TypingCompanion();
        uint tick = 0;
        List<TypingEvent> Key(double t) => [.. typing.Tick(t, ++tick, 100, 100, false, false, 0, true, keyTickIsKeyboardOnly: true)];
        // Nine keys, 0.25 s apart from 0 to 2.0 s, are enough of a streak to send the companion
        // over.
        for (var i = 0; i <= 8; i++) Key(0.25 * i);
        Assert.Equal(TypingPhase.Approach, typing.Phase);
        typing.NotifyArrived(2.5);
        Assert.Equal([TypingEvent.PawsOn], Key(3.0));
        double t = 3.1;

        // The first stroke goes to the right paw and occupies the busy slot.
        Assert.Equal([TypingEvent.StrikeRight], Key(t));
        Assert.Equal((true, false), (typing.PawBusy, typing.PawQueued));
        // PawSeq identifies the stroke now playing, and a done notice must carry it to count.
        int first = typing.PawSeq;
        // A second stroke fills the single waiting slot and emits nothing until the first
        // finishes.
        Assert.Empty(Key(t + 0.05));
        Assert.True(typing.PawQueued);
        Assert.Empty(Key(t + 0.1)); // a third stroke while both slots are taken is dropped

        // A done notice with an older sequence number is ignored. The matching one starts the
        // queued stroke on the left paw and empties the queue.
        Assert.Empty(typing.NotifyPawDone(t + 0.15, first - 1));
        Assert.Equal([TypingEvent.StrikeLeft], typing.NotifyPawDone(t + 0.2, first));
        Assert.Equal((true, false), (typing.PawBusy, typing.PawQueued));
        // Finishing the last stroke leaves both paws idle.
        typing.NotifyPawDone(t + 0.3, typing.PawSeq);
        Assert.False(typing.PawBusy);
    }

    [Fact]
    public void PushPlanTakesTheWordAtTheEndOfTheNearestLineAndKeepsOffSecureInput()
    {
        // The pet stands at (620, 530), just below and right of the line spanning 500–520. The
        // line below it ends at 580.
        var lines = new[] { Line(100, 300, 600, 320), Line(100, 500, 600, 520), Line(100, 560, 580, 580) };
        var snap = new WebPageSnapshot(0, 0, 1000, 800, lines, new WebGeoPoint(620, 530), 100);
        var plan = WebElementTargetPicker.Plan(WebPlayKind.Push, snap, WebPlayConfig.Default, new WebPlayVariantPicker(), new Random(3))!;
        Assert.Equal((600.0, 500.0, 520.0), (plan.TargetRect.Right, plan.TargetRect.Top, plan.TargetRect.Bottom));
        // At scale 100 the word is 20 × 2.4 = 48 px wide, taken from the line's right end: 600 -
        // 48 = 552. Math.Max stops it reaching past the line's left edge.
        Assert.Equal(Math.Max(100, 600 - 20 * 2.4), plan.TargetRect.Left);
        // The pet perches on the chosen line's bottom edge.
        Assert.Equal(520, plan.PerchFoot.Y);
        Assert.Equal(lines[2], plan.SecondaryRect); // the line below is where the word lands
        // The same snapshot with secure input focused yields no plan.
        Assert.Null(WebElementTargetPicker.Plan(WebPlayKind.Push, snap with { IsSecureInputFocused = true },
            WebPlayConfig.Default, new WebPlayVariantPicker(), new Random(3)));
    }

    [Fact]
    public void TabsPlanHopsAlongTheRowTowardTheActiveTab()
    {
        // Six 110 px tabs sit 120 px apart, with the one at index 4 active. The pet starts at x
        // 80, left of the row.
        var tabs = Enumerable.Range(0, 6).Select(i => new WebElementRect(100 + i * 120, 10, 210 + i * 120, 40,
            i == 4 ? WebElementKind.ActiveTab : WebElementKind.Tab)).ToList();
        var snap = new WebPageSnapshot(0, 0, 1000, 800, tabs, new WebGeoPoint(80, 600), 100);
        var plan = WebElementTargetPicker.Plan(WebPlayKind.Tabs, snap, WebPlayConfig.Default, new WebPlayVariantPicker(), new Random(1))!;
        // The waypoints run from the leftmost tab up to and including the active one.
        Assert.Equal(tabs.Take(5), plan.HopWaypoints);
        Assert.Equal(tabs[4], plan.TargetRect);
    }

    [Fact]
    public void SessionGuardEndsAPlayWhenTheWindowOrTargetMovesTooFar()
    {
        var win = new WebElementRect(0, 0, 1000, 800, WebElementKind.Window);
        var target = Line(200, 300, 400, 320);
        // A 10 px drift of the target keeps the play alive, but a 100 px drift or a 100 px window
        // shift ends it. Startle needs no target box, while a missing window always ends it.
        Assert.True(WebPlaySessionGuard.IsTargetStillValid(WebPlayKind.Push, target, target with { Top = 310, Bottom = 330 }, win, win, 100));
        Assert.False(WebPlaySessionGuard.IsTargetStillValid(WebPlayKind.Push, target, target with { Top = 400, Bottom = 420 }, win, win, 100));
        Assert.False(WebPlaySessionGuard.IsTargetStillValid(WebPlayKind.Push, target, target, win, win with { Left = 100, Right = 1100 }, 100));
        Assert.True(WebPlaySessionGuard.IsTargetStillValid(WebPlayKind.Startle, target, null, win, win, 100));
        Assert.False(WebPlaySessionGuard.IsTargetStillValid(WebPlayKind.Push, target, target, win, null, 100));
    }

    [Fact]
    public void SessionGuardEndsAWordShotWhenItsWholeLineIsProbedInsteadOfTheWord()
    {
        var win = new WebElementRect(0, 0, 1000, 800, WebElementKind.Window);
        // The line ends at 520, so the word is 48 px wide: 472 to 520.
        var line = Line(100, 500, 520, 520);
        var snap = new WebPageSnapshot(0, 0, 1000, 800, [line], new WebGeoPoint(540, 530), 100);
        var word = WebElementTargetPicker.Plan(WebPlayKind.Push, snap, WebPlayConfig.Default, new WebPlayVariantPicker(), new Random(3))!.TargetRect;
        Assert.Equal((472.0, 520.0), (word.Left, word.Right));
        // The whole line's box is far from the word's though nothing moved, so the probe reports the word.
        Assert.False(WebPlaySessionGuard.IsTargetStillValid(WebPlayKind.Push, word, line, win, win, 100));
    }

    /// <summary>
    /// Every reason resets the sequence and clears the overlay. Only a scruff or drop hard-stops
    /// the clip. Only a cleared selection also jumps away. User interaction neither stops the clip
    /// nor cuts it to its exit.
    /// </summary>
    [Theory]
    [InlineData(WebPlayInterruptReason.ScruffOrDrop, true, true, false, InterruptLevel.Physical)]
    [InlineData(WebPlayInterruptReason.UserWandOrCall, false, true, false, InterruptLevel.User)]
    [InlineData(WebPlayInterruptReason.SelectionCleared, false, true, true, InterruptLevel.User)]
    [InlineData(WebPlayInterruptReason.FullscreenOrMeeting, false, true, false, InterruptLevel.System)]
    [InlineData(WebPlayInterruptReason.UserInteraction, false, false, false, InterruptLevel.System)]
    public void CancellingAWebPlayStopsCutsOrJumpsAwayByReason(WebPlayInterruptReason reason, bool hardStop, bool toExit, bool jumpAway, InterruptLevel level)
    {
        var plan = WebPlayLifecyclePolicy.PlanCancel(true, reason, activeClipIsBusy: true);
        Assert.Equal((true, true, hardStop, toExit, jumpAway, level),
            (plan.ShouldResetInSequence, plan.ShouldClearOverlay, plan.ShouldHardStopClip, plan.ShouldInterruptClipToExit, plan.ShouldJumpAway, plan.InterruptLevel));
        // When the first argument is false, nothing is reset in sequence.
        Assert.False(WebPlayLifecyclePolicy.PlanCancel(false, reason, true).ShouldResetInSequence);
    }

    [Fact]
    public void ARowIsFollowedWhenThePageScrollsAndLostWhenItLeaves()
    {
        // The row sits at 400–420 and the page then scrolls it up by 20 px.
        var row = new UiSurfaceRect(100, 400, 500, 420, UiSurfaceKind.TextLine);
        var scrolled = row with { Top = 380, Bottom = 400 };
        // The candidate 20 px away is followed rather than the one at 600, and DeltaY reports the
        // -20 shift.
        var follow = UiRowPerchPlanner.ReconcileRowSurface(row, 300, [scrolled, row with { Top = 600, Bottom = 620 }], 0, 800, 100);
        Assert.Equal((UiRowReconcileKind.Follow, scrolled, -20.0), (follow.Kind, follow.Surface!.Value, follow.DeltaY));
        Assert.Equal(UiRowReconcileKind.Unchanged, UiRowPerchPlanner.ReconcileRowSurface(row, 300, [row], 0, 800, 100).Kind);
        // A row found only 150 px higher is treated as lost, not followed.
        Assert.Equal(UiRowReconcileKind.Lost, UiRowPerchPlanner.ReconcileRowSurface(row, 300, [row with { Top = 250, Bottom = 270 }], 0, 800, 100).Kind);

        // The first decision rests awake for a duration drawn between the given 20 and 40 s.
        var first = UiRowPerchPlanner.DecideNextRowAction(row, 300, 100, true, true, false, 0, 20, 40, 1, new Random(5));
        Assert.Equal(UiRowNextActionKind.RestAwake, first.Kind);
        Assert.InRange(first.DurationSeconds, 20, 40);
    }

    [Fact]
    public void ADescentStepsDownTheRowsAndEndsOnTheFloor()
    {
        // Three full-width rows, 150 px apart, at 300, 450 and 600.
        var rows = new[]
        {
            new UiSurfaceRect(100, 300, 700, 320, UiSurfaceKind.TextLine),
            new UiSurfaceRect(100, 450, 700, 470, UiSurfaceKind.TextLine),
            new UiSurfaceRect(100, 600, 700, 620, UiSurfaceKind.TextLine),
        };
        // The descent must take at least two steps and end at foot Y 800 with no surface under it.
        var steps = UiSteppingPlanner.PlanDescend(rows, 50, 150, 750, 400, 150, 800, 200, 600, 100, new Random(2))!;
        Assert.True(steps.Count >= 2);
        Assert.Equal((800.0, (UiSurfaceRect?)null), (steps[^1].LandingFootY, steps[^1].Surface));
        // Each landing is strictly lower on screen than the one before.
        Assert.All(steps.Zip(steps.Skip(1)), p => Assert.True(p.Second.LandingFootY > p.First.LandingFootY));
        // With 180 in place of 800, no descent is planned.
        Assert.Null(UiSteppingPlanner.PlanDescend(rows, 50, 150, 750, 400, 150, 180, 200, 600, 100, new Random(2)));
    }

    [Fact]
    public void FollowWindowWaitsForAWorkedInWindowAndNotTheOneSheIsOn()
    {
        var planner = new FollowWindowPlanner();
        // Observe passes window id 7 with user input present and eligibility true. The optional
        // argument names the window the pet is on.
        bool Observe(double t, long? on = null) => planner.Observe(t, 7, 800, 100, on, userInputDetected: true, eligible: true, 60, 600);
        // Thirty samples over 0–58 s are not yet enough.
        for (var t = 0; t < 60; t += 2) Assert.False(Observe(t));
        // At 61 s the pet is on window 7 itself, so no trigger fires.
        Assert.False(Observe(61, on: 7));
        Assert.True(Observe(62));
        // Committing the trigger starts a cooldown, so the next observation is false again.
        planner.CommitTriggered(62);
        Assert.False(Observe(64));
    }

    [Fact]
    public void WatchWritingComesOnceAfterAPauseAndStandsBesideTheCaret()
    {
        var planner = new WatchWritingPlanner();
        // Typing at 0 and a pause at 10 s fire nothing. The trigger fires at 21 s, and only once,
        // since 22 s gives false.
        Assert.False(planner.Observe(0, true, true));
        Assert.False(planner.Observe(10, false, true));
        Assert.True(planner.Observe(21, false, true));
        Assert.False(planner.Observe(22, false, true));
        // The caret spans x 400–402 and y 300–320. The spot is its centre, 401, plus 78 px, with
        // the foot on the caret's bottom, facing left.
        var spot = WatchWritingPlanner.ComputeWatchSpot(400, 300, 402, 320, 0, 1000, 100)!.Value;
        Assert.Equal((401 + 78, 320.0, false), (spot.StandX, spot.StandFootY, spot.FaceRight));
        // With no input to inspect (null), the caret is skipped as if it were a password.
        Assert.True(WatchWritingPlanner.ShouldSkipCaretForPassword(null));
    }

    [Fact]
    public void ALoudSpikeOverQuietStartlesOnceThenCoolsDown()
    {
        var planner = new AudioReactionPlanner();
        // Twenty quiet samples at level 0.02 set a low baseline before the spike.
        for (var i = 0; i < 20; i++) planner.Sample(0.02, i * 0.1, 0.1);
        Assert.Equal(AudioReactionKind.StartleSpike, planner.Sample(0.9, 2.0, 0.1).Kind);
        // A second equal spike a second later is held off by the cooldown.
        Assert.NotEqual(AudioReactionKind.StartleSpike, planner.Sample(0.9, 3.0, 0.1).Kind);
        // Sixty steady samples at 0.3, from 4.0 to 9.9 s, settle into a rhythm sway.
        var sway = Enumerable.Range(0, 60).Select(i => planner.Sample(0.3, 4 + i * 0.1, 0.1)).ToList()[^1];
        Assert.Equal(AudioReactionKind.RhythmSway, sway.Kind);
        Assert.InRange(Math.Abs(sway.SwayTiltDegrees), 0, AudioReactionPlanner.MaxMusicTiltDegrees);
    }

    [Fact]
    public void TextFragmentsOnOneRowJoinUnlessTheGapIsWide()
    {
        // The first two fragments are 10 px apart and merge into 100–300, their tops and bottoms
        // widening to 100–119. The one at 500 is 200 px away and stays separate, as does the lower
        // row at 140.
        var merged = WebTextLineMerger.Merge([Line(100, 100, 200, 118), Line(210, 101, 300, 119), Line(500, 100, 600, 118), Line(100, 140, 300, 158)], 100);
        Assert.Equal([Line(100, 100, 300, 119), Line(500, 100, 600, 118), Line(100, 140, 300, 158)], merged);
    }
}
