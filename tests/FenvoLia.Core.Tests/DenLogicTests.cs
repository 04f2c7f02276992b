using FenvoLia.Core.Desk;
using FenvoLia.Core.Festival;
using FenvoLia.Core.Settings;

namespace FenvoLia.Core.Tests;

public class DenLogicTests
{
    [Fact]
    public void ThreeDodgesInTheConfiscatedStagesReachTheCatGrassOffer()
    {
        var first = LilyEasterEggPolicy.RegisterDodge(LilyEasterEggStage.ConfiscatedFirst, 0);
        Assert.Equal((LilyEasterEggStage.ConfiscatedFirst, 1, false), (first.NextStage, first.NextDodges, first.AdvancedToOfferCatGrass));
        var third = LilyEasterEggPolicy.RegisterDodge(LilyEasterEggStage.ConfiscatedSecond, 2);
        Assert.Equal((LilyEasterEggStage.OfferCatGrass, 0, true), (third.NextStage, third.NextDodges, third.AdvancedToOfferCatGrass));
        Assert.False(LilyEasterEggPolicy.RegisterDodge(LilyEasterEggStage.Initial, 1).DidDodge);
    }

    [Fact]
    public void NotForSaleTapsSkipToTheOfferOnlyAfterTheIdleFallback()
    {
        var early = LilyEasterEggPolicy.HandleNotForSaleTap(LilyEasterEggStage.ConfiscatedFirst, 3, 5);
        Assert.Equal((LilyEasterEggStage.ConfiscatedFirst, false), (early.NextStage, early.ShowGrabHint));
        var hint = LilyEasterEggPolicy.HandleNotForSaleTap(LilyEasterEggStage.ConfiscatedFirst, 10, 0);
        Assert.True(hint.ShowGrabHint);
        Assert.Equal(LilyEasterEggStage.OfferCatGrass, LilyEasterEggPolicy.HandleNotForSaleTap(LilyEasterEggStage.ConfiscatedFirst, 10, hint.NextFallbackTaps).NextStage);
    }

    [Fact]
    public void StoredLilyStageIsClampedAndOnlyTheClaimUnlocksCatGrass()
    {
        var prefs = new DesktopPreferences { LilyEasterEggStage = 99, LilyDodgeCount = 7 };
        prefs.Normalize();
        Assert.Equal(LilyEasterEggStage.Claimed, prefs.ParsedLilyEasterEggStage);
        Assert.Equal(0, prefs.LilyDodgeCount);
        Assert.True(prefs.CatGrassUnlocked);
        prefs.ParsedLilyEasterEggStage = LilyEasterEggStage.ConfiscatedSecond;
        Assert.False(prefs.CatGrassUnlocked);
        Assert.False(DesktopCatalog.IsPropUnlocked("catgrass", isPro: true, ["furn.mac.all"], catGrassUnlocked: false));
    }

    [Fact]
    public void PaidPropUnlocksOnlyThroughProOrAnOwnedItem()
    {
        Assert.False(DesktopCatalog.IsPropUnlocked("tree4", isPro: false, ["furn.mac.tree2"]));
        Assert.True(DesktopCatalog.IsPropUnlocked("tree4", isPro: true));
        Assert.True(DesktopCatalog.IsPropUnlocked("tree4", isPro: false, ["FURN.MAC.TREE4"]));
        Assert.True(DesktopCatalog.IsPropUnlocked("tree4", isPro: false, ["furn.mac.all"]));
    }

    [Fact]
    public void InitialFrameFallsBackToDefaultsAndFitsTheWorkArea()
    {
        Assert.Equal(new DenRect(110, 40, 980, 720), DesktopWindowLayout.ResolveInitialFrame(700, 900, 0, 0, 1200, 800));
        Assert.Equal(new DenRect(124, 124, 1232, 752), DesktopWindowLayout.ResolveInitialFrame(1400, 900, 100, 100, 1280, 800));
    }

    [Fact]
    public void MetricsWidenTilesWithTheWindowWithinTheirBounds()
    {
        var narrow = DesktopWindowLayout.ComputeMetrics(400, 300);
        Assert.Equal(DesktopWindowLayout.ComputeMetrics(760, 560), narrow);
        Assert.Equal((174d, 176d, 116d), (narrow.StageHeight, narrow.SidebarWidth, narrow.TileArtHeight));
        var wide = DesktopWindowLayout.ComputeMetrics(1360, 940);
        Assert.Equal((244d, 220d, 132d), (wide.StageHeight, wide.SidebarWidth, wide.TileArtHeight));
        Assert.InRange(wide.TileWidth, 142, 200);
        Assert.True(wide.TileWidth >= narrow.TileWidth);
    }

    [Theory]
    [InlineData(400, SettingsStickyHeaderMode.SingleRowRegular)]
    [InlineData(330, SettingsStickyHeaderMode.SingleRowCompact)]
    [InlineData(260, SettingsStickyHeaderMode.TwoRowRegular)]
    [InlineData(220, SettingsStickyHeaderMode.TwoRowCompact)]
    [InlineData(150, SettingsStickyHeaderMode.TwoRowCompactScrollable)]
    [InlineData(double.NaN, SettingsStickyHeaderMode.TwoRowCompactScrollable)]
    public void SettingsHeaderTakesTheRoomiestLayoutThatFits(double width, SettingsStickyHeaderMode mode)
        => Assert.Equal(mode, DesktopWindowLayout.ResolveSettingsHeaderMode(width, 100, 250, 200));

    [Theory]
    [InlineData(12, 3, FestivalSeason.None, FestivalWarmupPhase.BareTeaser)]
    [InlineData(12, 4, FestivalSeason.Christmas, FestivalWarmupPhase.BareTeaser)]
    [InlineData(12, 14, FestivalSeason.Christmas, FestivalWarmupPhase.InteractiveProps)]
    [InlineData(12, 18, FestivalSeason.Christmas, FestivalWarmupPhase.LiveFestival)]
    [InlineData(1, 25, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.AmbientDecor)]
    [InlineData(2, 14, FestivalSeason.ChineseNewYear, FestivalWarmupPhase.LiveFestival)]
    [InlineData(2, 15, FestivalSeason.None, FestivalWarmupPhase.BareTeaser)]
    public void FestivalCalendarWindows(int month, int day, FestivalSeason season, FestivalWarmupPhase phase)
        => Assert.Equal((season, phase), FestivalWarmupPolicy.NaturalSeasonAndPhase(month, day));

    [Fact]
    public void CoopProgressAndCodesRaiseButNeverLowerThePhase()
    {
        Assert.Equal(FestivalWarmupPhase.AmbientDecor, FestivalWarmupPolicy.ResolvedPhase(FestivalWarmupPhase.BareTeaser, 40, false));
        Assert.Equal(FestivalWarmupPhase.LiveFestival, FestivalWarmupPolicy.ResolvedPhase(FestivalWarmupPhase.BareTeaser, 100, false));
        Assert.Equal(FestivalWarmupPhase.InteractiveProps, FestivalWarmupPolicy.ResolvedPhase(FestivalWarmupPhase.BareTeaser, 0, true));
        Assert.Equal(FestivalWarmupPhase.LiveFestival, FestivalWarmupPolicy.ResolvedPhase(FestivalWarmupPhase.LiveFestival, 40, true));
        Assert.Equal(FestivalSeason.ChineseNewYear, FestivalWarmupPolicy.ValidateSecretCode("  juzi "));
        Assert.Null(FestivalWarmupPolicy.ValidateSecretCode("XMAS"));
    }
}
