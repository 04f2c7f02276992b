/*
 * Tests WinL10n: the English fallback, unknown keys that come back as themselves, formatting,
 * language-tag normalization and right-to-left detection. LanguageOverride is static, so each test
 * that sets it restores null in a finally block to keep it from leaking into other tests.
 */
using FenvoLia.Core.L10n;

namespace FenvoLia.Core.Tests;

public class WinL10nTests
{
    [Fact]
    public void ShippedKeyFallsBackToEnglishAndUnknownKeyComesBackAsItself()
    {
        var english = WinL10n.Get("cat.mat.none", "en");
        Assert.False(string.IsNullOrWhiteSpace(english));
        Assert.NotEqual("cat.mat.none", english);
        // The Japanese lookup returns the same text as English.
        Assert.Equal(english, WinL10n.Get("cat.mat.none", "ja"));
        Assert.Equal("no.such.key", WinL10n.Get("no.such.key", "en"));
    }

    [Fact]
    public void FormatFillsTheResolvedLanguagesTextAndFormatForUsesInvariantNumbers()
    {
        WinL10n.LanguageOverride = "de-DE";
        try
        {
            // The override selects the language, and the text comes from that resolved language.
            Assert.Equal("5 min", WinL10n.Format("common.minShort", 5));
            // FormatFor writes 1.5 with a dot even for French, so its numbers are
            // culture-invariant.
            Assert.Equal("1.5/8 hrs", WinL10n.FormatFor("fr", "common.hrRatioFull", 1.5, 8));
        }
        finally { WinL10n.LanguageOverride = null; }
    }

    [Theory]
    [InlineData("zh-TW", "zh-Hant")]
    [InlineData("zh_hk", "zh-HK")]
    [InlineData("zh-Hant-HK", "zh-HK")]
    [InlineData("zh-Hans-HK", "zh-Hans")]
    [InlineData("zh-SG", "zh-Hans")]
    [InlineData("pt-PT", "pt-BR")]
    [InlineData("EN-us", "en")]
    [InlineData("ar", "ar")]
    [InlineData("xx-YY", "en")]
    [InlineData("--", "en")]
    [InlineData("  ", "en")]
    [InlineData(null, "en")]
    public void NormalizeLanguageTagMapsToASupportedLanguage(string? tag, string expected)
    {
        // The result is always one of SupportedLanguages. Underscores and any letter case are
        // accepted, zh-Hant-HK maps to zh-HK, zh-Hans-HK to zh-Hans, pt-PT to pt-BR, and unknown
        // tags, punctuation, whitespace or null map to en.
        Assert.Equal(expected, WinL10n.NormalizeLanguageTag(tag));
        Assert.Contains(expected, WinL10n.SupportedLanguages);
    }

    [Fact]
    public void OnlyArabicIsRightToLeftWhetherAskedOrResolvedFromTheOverride()
    {
        Assert.True(WinL10n.IsRightToLeft("ar-EG"));
        // Hebrew reports false here.
        Assert.False(WinL10n.IsRightToLeft("he"));
        WinL10n.LanguageOverride = "ar_SA";
        // With no argument the override is used, and ar_SA with an underscore still resolves to
        // Arabic.
        try { Assert.True(WinL10n.IsRightToLeft()); }
        finally { WinL10n.LanguageOverride = null; }
        Assert.False(WinL10n.IsRightToLeft("en"));
    }
}
