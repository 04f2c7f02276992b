/*
 * Tests the reminder logic. NudgePlanner decides which nudge, stretch or bedtime, to show from
 * presence, hiding, pauses and preferences. SedentaryTracker turns a stream of 10-second idle
 * samples into events such as SedentaryReached, UserLeft and IdleBreakStand. The planner tests
 * call SedentaryReached by hand and then poll Next, so they show the order the planner needs:
 * first a reach is recorded, then Next delivers it at most once. Persistence, clamped preferences
 * and newer-wins remote sync are checked through Save/Load, ApplyLocalPreferences and ApplyRemote.
 */
using FenvoLia.Core.Idle;
using FenvoLia.Core.Presence;
using FenvoLia.Core.Reminders;

namespace FenvoLia.Core.Tests;

public class RemindersTests
{
    /// <summary>
    /// Local kind keeps the planner's local-clock decisions, such as the next-morning pause end,
    /// tied to this value. At midday Next returns Stretch rather than Bedtime, so only stretch
    /// nudges are in play.
    /// </summary>
    private static readonly DateTime Noon = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Local);

    [Fact]
    public void StretchNudgeComesDueOnceAndWaitsWhileThePetIsHidden()
    {
        var planner = new NudgePlanner();
        // Nothing has been reached yet, so nothing is pending and Next returns null even with the
        // pet present and in use.
        Assert.Null(planner.Next(Noon, petHere: true, hidden: false, seriouslyUsing: true));
        planner.SedentaryReached(Noon);
        // While hidden, the pending stretch is held, not dropped: the next visible poll below
        // still delivers it.
        Assert.Null(planner.Next(Noon, petHere: true, hidden: true, seriouslyUsing: true));
        Assert.Equal(Nudge.Stretch, planner.Next(Noon, petHere: true, hidden: false, seriouslyUsing: true));
        // Delivering the nudge consumes it, so a second poll gets null.
        Assert.Null(planner.Next(Noon, petHere: true, hidden: false, seriouslyUsing: true));
        // The first argument is in seconds (40 * 60 = 2400 already sat), and the answer comes back
        // in minutes.
        Assert.Equal(10, planner.MinutesUntilStretch(40 * 60, Noon));

        planner.SedentaryReached(Noon);
        planner.SedentaryReset(); // moving before the nudge lands cancels it
        Assert.Null(planner.Next(Noon, true, false, true));
    }

    [Fact]
    public void NoNudgeWhilePausedOrDisabledAndPauseUntilTomorrowEndsAtTheSleepWindowEnd()
    {
        var planner = new NudgePlanner();
        planner.SedentaryReached(Noon);
        // Pausing drops the stretch that has already been reached as well as blocking new ones, as
        // the checks below show.
        planner.PauseFor(TimeSpan.FromMinutes(30), Noon);
        Assert.True(planner.SuppressSedentary(Noon));
        Assert.Null(planner.Next(Noon.AddMinutes(1), true, false, true));
        planner.SedentaryReached(Noon.AddMinutes(2)); // ignored while paused
        Assert.Null(planner.Next(Noon.AddMinutes(31), true, false, true)); // the pending one was dropped
        // While paused there is no countdown at all: null, even with zero seconds sat.
        Assert.Null(planner.MinutesUntilStretch(0, Noon.AddMinutes(1)));

        planner.PauseUntilTomorrow(Noon);
        // A pause until tomorrow ends at 05:00 the next day, the same point as the 5 * 60
        // sleep-window end used in the preferences below.
        Assert.Equal(Noon.Date.AddDays(1).AddHours(5), planner.PausedUntil);
        planner.Resume();
        // With the first flag false, a reached stretch yields no nudge.
        planner.ApplyLocalPreferences(false, 50, 23 * 60, 5 * 60, 2000, 1);
        planner.SedentaryReached(Noon);
        Assert.Null(planner.Next(Noon, true, false, true));
    }

    [Fact]
    public void BedtimeNudgeFiresOncePerNightEvenAcrossARestart()
    {
        using var dir = new TempDir();
        var night = new DateTime(2025, 3, 10, 23, 30, 0, DateTimeKind.Local);
        var planner = new NudgePlanner();
        // At 23:30 the bedtime nudge needs seriouslyUsing; without it Next stays null.
        Assert.Null(planner.Next(night, true, false, seriouslyUsing: false));
        planner.SedentaryReached(night);
        // In the night the bedtime nudge outranks the pending stretch and is returned instead of
        // it.
        Assert.Equal(Nudge.Bedtime, planner.Next(night, true, false, seriouslyUsing: true));
        Assert.Null(planner.Next(night, true, false, true)); // the pending stretch was swallowed
        // Saving keeps the fact that tonight's bedtime nudge has fired, so a fresh planner loaded
        // from the file does not repeat it.
        planner.Save(dir["planner.json"]);

        var restarted = new NudgePlanner();
        Assert.True(restarted.Load(dir["planner.json"], night));
        // 01:30 still belongs to the night that began at 23:30, so the loaded planner does not
        // fire again.
        Assert.Null(restarted.Next(night.AddHours(2), true, false, true));
        // One day later is a new night, so the bedtime nudge fires again.
        Assert.Equal(Nudge.Bedtime, restarted.Next(night.AddDays(1), true, false, true));
        // Sedentary nudges are suppressed during the night, not only while paused.
        Assert.True(restarted.SuppressSedentary(night));
        // A missing file makes Load return false rather than throw.
        Assert.False(restarted.Load(dir["missing.json"], night));
    }

    [Fact]
    public void PreferencesClampAndTheNewerOfLocalAndRemoteWins()
    {
        var planner = new NudgePlanner();
        // Every value is clamped: 5 minutes rises to the 15-minute floor, -3 to 0, 2000 to 1439
        // (the last minute of a day), and 99_999 ml to MaxDrinkGoalMl.
        var local = planner.ApplyLocalPreferences(true, 5, -3, 2000, 99_999, nowMs: 1000);
        Assert.Equal(new SyncedReminderPreferences(true, 15, 0, 1439, false, 1000), local);
        Assert.Equal(NudgePlanner.MaxDrinkGoalMl, planner.DrinkGoalMl);

        // The remote ModifiedAt of 999 is older than the local 1000, so the remote preferences are
        // ignored and 15 stays.
        planner.ApplyRemote(null, new SyncedReminderPreferences(SedentaryMinutes: 90, ModifiedAt: 999), Noon);
        Assert.Equal(15, planner.SedentaryMinutes);
        // ModifiedAt 1001 is newer, so the remote preferences win. The first argument is a pause
        // end in Unix milliseconds one hour after noon, which leaves the planner paused.
        planner.ApplyRemote(new DateTimeOffset(Noon.AddHours(1)).ToUnixTimeMilliseconds(),
            new SyncedReminderPreferences(SedentaryMinutes: 90, ModifiedAt: 1001), Noon);
        Assert.Equal(90, planner.SedentaryMinutes);
        Assert.True(planner.IsPaused(Noon));
        // A pause end of 0 lies in the past, so the pause is cleared.
        planner.ApplyRemote(0, null, Noon);
        Assert.False(planner.IsPaused(Noon));
    }

    /// <summary>
    /// Sends one 10-second sample per step, so 1200 seconds means 120 ticks, and gathers every
    /// event emitted along the way.
    /// </summary>
    private static List<IdleEvent> Sit(SedentaryTracker tracker, double seconds, int? target = 20, bool asleep = false,
        double? idle = 0, bool screen = true)
    {
        var events = new List<IdleEvent>();
        for (double t = 0; t < seconds; t += 10)
            events.AddRange(tracker.Tick(new IdleSample(10, idle, screen, false, target, asleep)));
        return events;
    }

    [Theory]
    [InlineData(20, 1190, false)]
    [InlineData(20, 1200, true)]
    [InlineData(5, 890, false)] // targets below 15 minutes count as 15
    [InlineData(5, 900, true)]
    public void SedentaryNudgeArrivesAfterTheSetMinutes(int target, int seconds, bool reached)
    {
        var tracker = new SedentaryTracker();
        // The cut-off is exact: 20 minutes means 1200 seconds, so 1190 misses and 1200 hits; a
        // target of 5 is raised to 15, giving 900 seconds.
        Assert.Equal(reached, Sit(tracker, seconds, target).Contains(IdleEvent.SedentaryReached));
    }

    [Fact]
    public void NoSedentaryNudgeWhileAsleepAwayOrWithoutATarget()
    {
        // An hour asleep, or an hour with no target, emits no event at all.
        Assert.Empty(Sit(new SedentaryTracker(), 3600, asleep: true));
        Assert.Empty(Sit(new SedentaryTracker(), 3600, target: null));

        var tracker = new SedentaryTracker();
        Sit(tracker, 1000);
        // A sample reporting 300 idle seconds counts as leaving and yields only UserLeft.
        Assert.Equal([IdleEvent.UserLeft], Sit(tracker, 10, idle: 300));
        Assert.Equal(0, tracker.SedentarySeconds); // away resets sitting time
        // A return after being away is reported as ReturnedFromPause. 1100 seconds stays below the
        // 1200-second target, so no SedentaryReached joins it.
        Assert.Equal([IdleEvent.ReturnedFromPause], Sit(tracker, 1100));
    }

    [Fact]
    public void LeavingTheScreenAfterTheNudgeCountsAsAStandBreak()
    {
        var tracker = new SedentaryTracker();
        Assert.Contains(IdleEvent.SedentaryReached, Sit(tracker, 1200));
        // Once the nudge has fired, the first minute with the screen off yields UserLeft alone.
        Assert.Equal(IdleEvent.UserLeft, Assert.Single(Sit(tracker, 60, screen: false)));
        // A further minute off the screen is counted as a stand break.
        Assert.Equal([IdleEvent.IdleBreakStand], Sit(tracker, 60, screen: false));
        Assert.False(tracker.IsSeriouslyUsing);
        Sit(tracker, 120);
        // Two minutes of use are enough to count as serious use again.
        Assert.True(tracker.IsSeriouslyUsing);
    }
}
