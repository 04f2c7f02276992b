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
        Assert.Equal(english, WinL10n.Get("cat.mat.none", "ja"));
        Assert.Equal("no.such.key", WinL10n.Get("no.such.key", "en"));
    }
}
