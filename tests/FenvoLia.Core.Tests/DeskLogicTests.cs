/*
 * Exercises the plain logic under the desk pet's tally and screen watchers: a per-day activity
 * tally that merges local and relayed events and survives a save and reload, a progress-bar
 * tracker fed timed samples, a taskbar patrol planner that picks alerting buttons, and an icon
 * ladder planner. Each test builds its objects directly from fixed coordinates and times, so the
 * expected numbers can be read off the inputs.
 */
using FenvoLia.Core.Motion;
using FenvoLia.Core.Reminders;

namespace FenvoLia.Core.Tests;

/// <summary>The library logic the desk companion, its tally and its watchers rest on.</summary>
public class DeskLogicTests
{
    [Fact]
    public void TallyCountsAnEchoedDrinkOnceOneStandPerHourAndKeepsOnlyTodayOnDisk()
    {
        // Noon of the local current day in Unix milliseconds; subtracting 86,400,000 ms gives
        // yesterday's noon, which puts the "old" row outside today.
        var noon = new DateTimeOffset(DateTime.Today.AddHours(12)).ToUnixTimeMilliseconds();
        var t = new TodayTally();
        t.AddLocalDrink("d1", noon, 250);
        // Row d1 repeats the id of the local drink, so its 250 ml counts once; d2 adds 300 for
        // 550, and yesterday's 500 ml is left out. The 4 passed with the rows becomes Cursor.
        t.Add(new[]
        {
            new PetEventRow(1, "d1", TodayTally.Drank, "pc", noon, new PetEventPayloadDto(250)),
            new PetEventRow(2, "d2", TodayTally.Drank, "phone", noon + 1000, new PetEventPayloadDto(300)),
            new PetEventRow(3, "s1", TodayTally.Stretched, "phone", noon),
            new PetEventRow(4, "old", TodayTally.Drank, "phone", noon - 86_400_000, new PetEventPayloadDto(500)),
        }, 4);
        Assert.True(t.AddLocalStandHourIfAbsent(noon));
        // One minute later is the same hour, so the second stand is refused.
        Assert.False(t.AddLocalStandHourIfAbsent(noon + 60_000));
        Assert.Equal((1, 1, 2), t.Today(noon));
        Assert.Equal(550, t.TodayWaterMl(noon));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            t.Save(path, noon);
            var back = new TodayTally();
            Assert.True(back.Load(path, noon));
            Assert.Equal(4, back.Cursor);
            Assert.Equal((1, 1, 2), back.Today(noon));
            Assert.Equal((0, 0, 0), back.Today(noon + 86_400_000));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ProgressBarIsLiveOnceItMovesThenTheTrackerApproachesAndCelebratesOnce()
    {
        var t = new ProgressBarTracker();
        // The first sample for handle 7 only records 0.30; six time units later 0.32 counts as
        // live because the value moved.
        Assert.False(t.IsLiveProgress(7, 0.30, 0));
        Assert.True(t.IsLiveProgress(7, 0.32, 6));
        var bar = new ProgressBarSample(100, 500, 400, 10, 0.5, 7);
        var first = t.Step(bar, 1000, 100, 0);
        Assert.Equal(ProgressBarAction.Approach, first.Action);
        Assert.Equal(335, first.TargetX, 6);
        Assert.Equal(ProgressBarAction.CelebrateComplete, t.Step(bar with { NormalizedValue = 1 }, 335, 100, 1).Action);
        Assert.Equal(ProgressBarAction.None, t.Step(bar with { NormalizedValue = 1 }, 335, 100, 2).Action);
    }

    [Fact]
    public void ProgressBarThatStallsOrVanishesIsGivenUp()
    {
        var t = new ProgressBarTracker();
        var bar = new ProgressBarSample(100, 500, 400, 10, 0.5, 7);
        t.Step(bar, 335, 100, 0);
        // The value is unchanged from time 0 to 13, so the bar is abandoned; a null sample gives
        // the same result.
        Assert.Equal(ProgressBarAction.GiveUp, t.Step(bar, 335, 100, 13).Action);
        Assert.Equal(ProgressBarAction.GiveUp, t.Step(null, 335, 100, 14).Action);
    }

    [Fact]
    public void TaskbarPatrolPicksTheNearestAlertingButtonAndSkipsOneJustVisited()
    {
        var planner = new TaskbarPatrolPlanner();
        var buttons = new[]
        {
            new TaskbarButtonRect("a", 100, 1000, 140, 1040, true),
            new TaskbarButtonRect("b", 600, 1000, 640, 1040, true),
            new TaskbarButtonRect("c", 480, 1000, 520, 1040, false),
        };
        // From x 500, b (centre 620) is 120 away against 380 for a (centre 120), so b wins; c is
        // nearer still but is not alerting.
        var plan = planner.SelectTarget(buttons, 0, 1920, 500, 100, 0)!.Value;
        Assert.Equal("b", plan.Target.Key);
        Assert.Equal(595, plan.StandX, 6);
        Assert.True(plan.FaceRight);
        planner.MarkVisited("b", 0);
        Assert.Equal("a", planner.SelectTarget(buttons, 0, 1920, 500, 100, 10)!.Value.Target.Key);
    }

    [Fact]
    public void IconLadderClimbsStaircaseIconsInOrder()
    {
        var icons = new[]
        {
            new DesktopIconRect(400, 600, 464, 664),
            new DesktopIconRect(200, 900, 264, 964),
            new DesktopIconRect(300, 750, 364, 814),
        };
        var plan = IconSteppingPlanner.PlanIconLadder(icons, 0, 0, 1920, 1000, 100, 150, new Random(1));
        Assert.NotNull(plan);
        // Icons are climbed from the lowest up; each landing foot sits 4 px below the icon's top
        // (900 → 904) and each landing x is its centre ((200 + 264) / 2 = 232).
        Assert.Equal(new[] { 904.0, 754.0, 604.0 }, plan.Select(s => s.LandingFootY));
        Assert.Equal(new[] { 232.0, 332.0, 432.0 }, plan.Select(s => s.LandingX));
    }
}
