/*
 * Tests the festival calendar policy and the overlay's snow physics. Season and warm-up phase come
 * from month and day alone, after which cooperative progress or a secret code can only lift the
 * phase. The physics simulator is driven through hundreds of frames with irregular time steps, and
 * its flakes, clumps and ornament are checked to stay in bounds and settle.
 */
using FenvoLia.Core.Festival;

namespace FenvoLia.Core.Tests;

public class FestivalTests
{
    [Theory]
    [InlineData(12, 3, FestivalSeason.None, FestivalWarmupPhase.BareTeaser)]
    [InlineData(12, 4, FestivalSeason.Christmas, FestivalWarmupPhase.BareTeaser)]
    [InlineData(12, 10, FestivalSeason.Christmas, FestivalWarmupPhase.AmbientDecor)]
    [InlineData(12, 17, FestivalSeason.Christmas, FestivalWarmupPhase.InteractiveProps)]
    [InlineData(12, 18, FestivalSeason.Christmas, FestivalWarmupPhase.LiveFestival)]
    [InlineData(12, 31, FestivalSeason.Christmas, FestivalWarmupPhase.LiveFestival)]
    [InlineData(1, 19, FestivalSeason.None, FestivalWarmupPhase.BareTeaser)]
    [InlineData(1, 20, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.BareTeaser)]
    [InlineData(1, 25, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.AmbientDecor)]
    [InlineData(1, 29, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.InteractiveProps)]
    [InlineData(2, 1, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.LiveFestival)]
    [InlineData(2, 14, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.LiveFestival)]
    [InlineData(2, 15, FestivalSeason.None, FestivalWarmupPhase.BareTeaser)]
    [InlineData(7, 4, FestivalSeason.None, FestivalWarmupPhase.BareTeaser)]
    public void CalendarDecidesSeasonAndPhase(int month, int day, FestivalSeason season, FestivalWarmupPhase phase)
    {
        Assert.Equal((season, phase), FestivalWarmupPolicy.NaturalSeasonAndPhase(month, day));
    }

    [Theory]
    [InlineData(FestivalWarmupPhase.BareTeaser, 39, false, FestivalWarmupPhase.BareTeaser)]
    [InlineData(FestivalWarmupPhase.BareTeaser, 40, false, FestivalWarmupPhase.AmbientDecor)]
    [InlineData(FestivalWarmupPhase.BareTeaser, 75, false, FestivalWarmupPhase.InteractiveProps)]
    [InlineData(FestivalWarmupPhase.AmbientDecor, 100, false, FestivalWarmupPhase.LiveFestival)]
    [InlineData(FestivalWarmupPhase.BareTeaser, 0, true, FestivalWarmupPhase.InteractiveProps)]
    [InlineData(FestivalWarmupPhase.LiveFestival, 0, true, FestivalWarmupPhase.LiveFestival)]
    public void CoopProgressAndCodesOnlyRaiseThePhase(FestivalWarmupPhase natural, int coop, bool code, FestivalWarmupPhase expected)
    {
        Assert.Equal(expected, FestivalWarmupPolicy.ResolvedPhase(natural, coop, code));
    }

    [Theory]
    [InlineData(" pinecone ", FestivalSeason.Christmas)]
    [InlineData("cny77", FestivalSeason.ChineseNewYear)]
    [InlineData("PINE CONE", null)]
    [InlineData(null, null)]
    public void SecretCodesIgnoreCaseAndSpaces(string? code, FestivalSeason? season)
    {
        Assert.Equal(season, FestivalWarmupPolicy.ValidateSecretCode(code));
    }

    [Fact]
    public void SnowAndClumpsStayInsideTheOverlayWhateverTheFrameTimes()
    {
        const double w = 400, h = 300, floor = 280;
        var sim = new FestivalPhysicsSimulator(w, h, 40);
        // A request for 50 clumps is capped at 36 per burst, and an impulse of 1000 is capped at
        // 240.
        sim.SpawnSnowClumps(200, 200, count: 50);
        Assert.Equal(36, sim.Clumps.Count); // capped per burst
        sim.ImpulseOrnament(1000);
        Assert.Equal(240, sim.OrnamentAngularVel);

        var maxClumpY = double.MinValue;
        for (var i = 0; i < 900; i++)
        {
            // Every 97th frame, starting with the first, takes a 5-second step instead of 1/60 s;
            // after frame 600 the upward glow is switched on.
            sim.Step(i % 97 == 0 ? 5.0 : 1 / 60.0, w, h, floor, upwardGlow: i > 600);
            Assert.All(sim.Flakes, f => Assert.InRange(f.X, -10, w + 10));
            Assert.All(sim.Flakes, f => Assert.InRange(f.Y, -8, h + 8));
            // maxClumpY starts at double.MinValue, so the later range check also requires that at
            // least one clump existed after some step.
            foreach (var c in sim.Clumps) maxClumpY = Math.Max(maxClumpY, c.Y);
        }
        Assert.Equal(40, sim.Flakes.Count);
        Assert.InRange(maxClumpY, 0, floor);
        Assert.Empty(sim.Clumps);          // clumps melt away
        Assert.Equal(0, sim.OrnamentAngleDeg); // the ornament comes to rest

        var before = sim.Flakes.Select(f => (f.X, f.Y)).ToList();
        // A 1-pixel-wide overlay and a negative time step both leave every flake where it was.
        sim.Step(1 / 60.0, 1, 300, floor);  // a collapsed overlay does nothing
        sim.Step(-1, w, h, floor);
        Assert.Equal(before, sim.Flakes.Select(f => (f.X, f.Y)));
    }
}
