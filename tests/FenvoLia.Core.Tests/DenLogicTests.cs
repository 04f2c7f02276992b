using FenvoLia.Core.Desk;
using FenvoLia.Core.Settings;

namespace FenvoLia.Core.Tests;

public class DenLogicTests
{
    [Fact]
    public void StoredLilyStageIsClampedAndOnlyTheClaimUnlocksCatGrass()
    {
        // Stage 99 is out of range; Normalize clamps it to Claimed and resets the dodge count to
        // 0.
        var prefs = new DesktopPreferences { LilyEasterEggStage = 99, LilyDodgeCount = 7 };
        prefs.Normalize();
        Assert.Equal(LilyEasterEggStage.Claimed, prefs.ParsedLilyEasterEggStage);
        Assert.Equal(0, prefs.LilyDodgeCount);
        Assert.True(prefs.CatGrassUnlocked);
        prefs.ParsedLilyEasterEggStage = LilyEasterEggStage.ConfiscatedSecond;
        Assert.False(prefs.CatGrassUnlocked);
        // Cat grass stays locked without the claim, even with Pro and the all-furniture item.
        Assert.False(DesktopCatalog.IsPropUnlocked("catgrass", isPro: true, ["furn.mac.all"], catGrassUnlocked: false));
    }

    [Fact]
    public void PaidPropUnlocksOnlyThroughProOrAnOwnedItem()
    {
        Assert.False(DesktopCatalog.IsPropUnlocked("tree4", isPro: false, ["furn.mac.tree2"]));
        Assert.True(DesktopCatalog.IsPropUnlocked("tree4", isPro: true));
        // Owned item ids match without regard to case, and "furn.mac.all" unlocks any paid prop.
        Assert.True(DesktopCatalog.IsPropUnlocked("tree4", isPro: false, ["FURN.MAC.TREE4"]));
        Assert.True(DesktopCatalog.IsPropUnlocked("tree4", isPro: false, ["furn.mac.all"]));
    }

    [Fact]
    public void MetricsWidenTilesWithTheWindowWithinTheirBounds()
    {
        var narrow = DesktopWindowLayout.ComputeMetrics(400, 300);
        // A window below the minimum gets the same metrics as 760×560.
        Assert.Equal(DesktopWindowLayout.ComputeMetrics(760, 560), narrow);
        Assert.Equal((174d, 176d, 116d), (narrow.StageHeight, narrow.SidebarWidth, narrow.TileArtHeight));
        var wide = DesktopWindowLayout.ComputeMetrics(1360, 940);
        Assert.Equal((244d, 220d, 132d), (wide.StageHeight, wide.SidebarWidth, wide.TileArtHeight));
        Assert.InRange(wide.TileWidth, 142, 200);
        Assert.True(wide.TileWidth >= narrow.TileWidth);
    }

    /// <summary>
    /// NaN width falls through to the most compact, scrollable header.
    /// </summary>
    [Theory]
    [InlineData(400, SettingsStickyHeaderMode.SingleRowRegular)]
    [InlineData(330, SettingsStickyHeaderMode.SingleRowCompact)]
    [InlineData(260, SettingsStickyHeaderMode.TwoRowRegular)]
    [InlineData(220, SettingsStickyHeaderMode.TwoRowCompact)]
    [InlineData(150, SettingsStickyHeaderMode.TwoRowCompactScrollable)]
    [InlineData(double.NaN, SettingsStickyHeaderMode.TwoRowCompactScrollable)]
    public void SettingsHeaderTakesTheRoomiestLayoutThatFits(double width, SettingsStickyHeaderMode mode)
        => Assert.Equal(mode, DesktopWindowLayout.ResolveSettingsHeaderMode(width, 100, 250, 200));
}
