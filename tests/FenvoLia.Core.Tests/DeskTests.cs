/*
 * Checks the desktop settings model and its pure helpers: preferences that clamp and normalise bad
 * values across a save and load, the staged easter egg driven by dodges and taps, sound gating and
 * 16-bit PCM volume scaling, and sizing and placement for the den and onboarding windows.
 * Preferences go through a temporary directory and a fresh Load, so assertions see what came back
 * off disk; the other helpers are static and take plain numbers.
 */
using System.Buffers.Binary;
using FenvoLia.Core.Desk;

namespace FenvoLia.Core.Tests;

public class DeskTests
{
    [Fact]
    public void PreferencesSaveAndLoadBackNormalized()
    {
        using var dir = new TempDir();
        var path = dir["prefs/desktop.json"];
        var prefs = new DesktopPreferences
        {
            TreeId = "tree3", MatId = "none", WandId = "wand9", AccessoryIds = ["yarn", "yarn", "rocket", "box"],
            Language = "ZH-tw", SoundVolume = 3, DenWidth = 1200, DenHeight = 700, LocalSkinId = "custom.slime",
            PassThroughMode = true, LilyEasterEggStage = 1, LilyDodgeCount = 9,
        };
        prefs.Save(path);
        var loaded = DesktopPreferences.Load(path);

        // wand9 comes back as wand3, while "none" is kept as a mat id.
        Assert.Equal(("tree3", "none", "wand3"), (loaded.TreeId, loaded.MatId, loaded.WandId));
        // The duplicate yarn collapses and rocket is dropped, leaving first-seen order.
        Assert.Equal(["yarn", "box"], loaded.AccessoryIds);
        // The language code's case is normalised and mapped to its script form, and the volume of
        // 3 is clamped to 1.0.
        Assert.Equal(("zh-Hant", 1.0, "custom.slime"), (loaded.Language, loaded.SoundVolume, loaded.LocalSkinId));
        Assert.Equal(((double?)null, (double?)null, 2), (loaded.DenWidth, loaded.DenHeight, loaded.DenSizeVersion)); // 700 high: an old small window
        // After a new size is set and saved, the width survives but the 950 height still reads
        // back as null.
        loaded.DenWidth = 1300; loaded.DenHeight = 950;
        loaded.Save(path);
        Assert.Equal((1300.0, (double?)null), (DesktopPreferences.Load(path).DenWidth, DesktopPreferences.Load(path).DenHeight));
        Assert.True(loaded.PassThroughMode);
        // These checks read the first loaded object: stage 1 parses to ConfiscatedFirst and the
        // stored dodge count of 9 comes back as 2.
        Assert.Equal((LilyEasterEggStage.ConfiscatedFirst, 2), (loaded.ParsedLilyEasterEggStage, loaded.LilyDodgeCount));

        // Truncated JSON makes Load fall back to defaults instead of throwing.
        File.WriteAllText(path, "{ \"treeId\": ");
        var fresh = DesktopPreferences.Load(path);
        Assert.Equal(("tree1", "mat2", "system", "builtin.77art"), (fresh.TreeId, fresh.MatId, fresh.Language, fresh.LocalSkinId));
    }

    [Fact]
    public void LilyEggMovesThroughItsStagesByDodgesOrTheAntiStuckTap()
    {
        var stage = LilyEasterEggPolicy.StageAfterBeat1(LilyEasterEggStage.Initial);
        Assert.Equal(LilyEasterEggStage.ConfiscatedFirst, stage);
        // From ConfiscatedFirst with no earlier dodges a dodge only raises the count to 1; with 2
        // already counted the next one advances to OfferCatGrass and resets the count to 0. Once
        // Claimed, a dodge changes nothing.
        Assert.Equal(new LilyDodgeStepResult(stage, 1, false, true), LilyEasterEggPolicy.RegisterDodge(stage, 0));
        Assert.Equal(new LilyDodgeStepResult(LilyEasterEggStage.OfferCatGrass, 0, true, true), LilyEasterEggPolicy.RegisterDodge(stage, 2));
        Assert.Equal(new LilyDodgeStepResult(LilyEasterEggStage.Claimed, 0, false, false), LilyEasterEggPolicy.RegisterDodge(LilyEasterEggStage.Claimed, 2));

        // Only the last two arguments vary: (9, 0) keeps the stage with count 1, (10, 0) also sets
        // the third flag, and (10, 1) moves to OfferCatGrass with count 0 and the fourth flag set.
        Assert.Equal(new LilyNotForSaleTapResult(stage, 1, false, false), LilyEasterEggPolicy.HandleNotForSaleTap(stage, 9, 0));
        Assert.Equal(new LilyNotForSaleTapResult(stage, 1, true, false), LilyEasterEggPolicy.HandleNotForSaleTap(stage, 10, 0));
        Assert.Equal(new LilyNotForSaleTapResult(LilyEasterEggStage.OfferCatGrass, 0, false, true), LilyEasterEggPolicy.HandleNotForSaleTap(stage, 10, 1));

        Assert.Equal(LilyEasterEggStage.Claimed, LilyEasterEggPolicy.Advance(LilyEasterEggPolicy.Advance(LilyEasterEggStage.ConfiscatedSecond)));
        // A stage number past the last one clamps to Claimed.
        Assert.Equal(LilyEasterEggStage.Claimed, LilyEasterEggPolicy.Clamp(42));
        Assert.True(new DesktopPreferences { ParsedLilyEasterEggStage = LilyEasterEggStage.Claimed }.CatGrassUnlocked);
        Assert.False(LilyEasterEggPolicy.CanAcceptDodge(stage, LilyEasterEggStage.OfferCatGrass, false, false));
    }

    [Theory]
    [InlineData(true, 0.5, false, false, false, false, true)]
    [InlineData(false, 0.5, false, false, false, false, false)]
    [InlineData(true, 0.004, false, false, false, false, false)]
    [InlineData(true, double.NaN, false, false, false, false, true)]
    [InlineData(true, 0.5, true, false, false, false, false)]
    [InlineData(true, 0.5, false, true, false, false, false)]
    [InlineData(true, 0.5, false, false, true, false, false)]
    [InlineData(true, 0.5, false, false, false, true, false)]
    public void SoundPlaysOnlyWhenOnAudibleAndNobodyIsBusyOrAsleep(bool on, double volume, bool fullscreen, bool quiet, bool asleep, bool locked, bool plays)
    {
        Assert.Equal(plays, SoundPolicy.ShouldPlay(on, volume, fullscreen, quiet, asleep, locked));
    }

    /// <summary>
    /// Builds a minimal 44-byte WAV: RIFF tag at 0, "WAVEfmt " at 8, fmt size 16 at 16, format tag
    /// at 20, 16 bits per sample at 34, "data" at 36 and its byte length at 40, then little-endian
    /// 16-bit samples; the RIFF size, channel count and rates stay zero.
    /// </summary>
    private static byte[] Wav(ushort format, params short[] samples)
    {
        var wav = new byte[44 + samples.Length * 2];
        "RIFF"u8.CopyTo(wav); "WAVEfmt "u8.CopyTo(wav.AsSpan(8)); "data"u8.CopyTo(wav.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(wav.AsSpan(20), format);
        BinaryPrimitives.WriteUInt16LittleEndian(wav.AsSpan(34), 16);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), samples.Length * 2);
        for (var i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + 2 * i), samples[i]);
        return wav;
    }

    [Fact]
    public void VolumeScalesPcm16SamplesAndLeavesOtherAudioAlone()
    {
        // Format 1 is integer PCM: at 0.5, 1000 → 500, -32768 → -16384 and 3 → 2 (1.5 lands on 2);
        // format 3, floating point in WAV, comes back byte for byte.
        var scaled = SoundPolicy.ScalePcm16Wav(Wav(1, 1000, -32768, 3), 0.5);
        Assert.Equal(Wav(1, 500, -16384, 2), scaled);
        var floatWav = Wav(3, 1000);
        Assert.Equal(floatWav, SoundPolicy.ScalePcm16Wav(floatWav, 0.5));
        Assert.Equal("stretch.wav", SoundPolicy.FileNameFor(SoundCueKind.Stretch));
    }

    [Fact]
    public void DenWindowFitsTheWorkAreaAndZoomToggles()
    {
        // An oversized request is cut to the work area less 48 on each axis (1280 → 1232, 800 →
        // 752).
        Assert.Equal((1232.0, 752.0), DesktopWindowLayout.ClampSize(1400, 900, 1280, 800));
        Assert.Equal((760.0, 560.0), DesktopWindowLayout.ClampSize(100, 100, 600, 400)); // never below the minimum, never throws
        Assert.Equal(new DenRect(250, 140, 980, 720), DesktopWindowLayout.ResolveInitialFrame(500, 900, 10, 20, 1460, 960));
        // Zooming centres a 1360 × 940 frame: (1920 − 1360) / 2 = 280 and (1040 − 940) / 2 = 50.
        var zoomed = DesktopWindowLayout.ToggleZoomFrame(980, 720, 0, 0, 1920, 1040);
        Assert.Equal(new DenRect(280, 50, 1360, 940), zoomed);
        // A width within 5 of the zoomed size still counts as zoomed, so the toggle goes back to
        // 980 × 720, centred at (1920 − 980) / 2 = 470 and (1040 − 720) / 2 = 160.
        Assert.Equal(new DenRect(470, 160, 980, 720), DesktopWindowLayout.ToggleZoomFrame(zoomed.Width - 5, zoomed.Height, 0, 0, 1920, 1040));
        Assert.Equal(new DenResponsiveMetrics(240, 220, 132, 157), DesktopWindowLayout.ComputeMetrics(1280, 800));
    }

    [Theory]
    [InlineData(1920, 1040, 0, 0, 780, 680, 570, 222)]
    [InlineData(700, 640, 100, 50, 636, 576, 132, 98)] // the 54% anchor is held inside the margin
    [InlineData(600, 500, 0, 0, 620, 560, -10, 0)]
    public void OnboardingWindowIsCentredAndAnchoredJustBelowTheMiddle(double w, double h, double left, double top,
        double winW, double winH, double x, double y)
    {
        var (width, height) = OnboardingWindowPlacement.ResolveWindowSize(w, h);
        Assert.Equal((winW, winH), (width, height));
        Assert.Equal(new WindowOrigin(x, y), OnboardingWindowPlacement.Origin(width, height, left, top, w, h));
    }
}
