using System.IO.Compression;
using System.Security.Cryptography;
using FenvoLia.Core.Avatar;
using FenvoLia.Core.Clips;

namespace FenvoLia.Core.Tests;

public class AvatarTests
{
    /// <summary>
    /// Builds a zip of text entries and returns its path, byte length and lowercase hex SHA-256,
    /// the three values InstallZip checks the download against.
    /// </summary>
    private static (string Path, long Bytes, string Sha) Zip(TempDir dir, string name, params (string Entry, string Text)[] entries)
    {
        var path = dir[name];
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (entry, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        return (path, new FileInfo(path).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant());
    }

    private const string Clips = """{"version":1,"sitPx":40,"clips":[]}""";

    [Fact]
    public void AvatarPackInstallsFromAZipAndBecomesTheSkinsClipFolder()
    {
        using var dir = new TempDir();
        var (zip, bytes, sha) = Zip(dir, "pack.zip", ("clips.json", Clips), ("frames/0001.png", "png"));
        var store = new AvatarPackStore(dir["data"]);
        store.InstallZip("water-slime", 1, "Slime", zip, bytes, sha, nowMs: 5);
        var (zip2, bytes2, sha2) = Zip(dir, "pack2.zip", ("clips.json", Clips), ("thumb.png", "png"));
        // Installing version 2 over version 1 replaces the record, so a fresh store over the same
        // folder reads back exactly one entry.
        var rec = store.InstallZip("water-slime", 2, "Slime", zip2, bytes2, sha2, nowMs: 6);

        Assert.Equal(new InstalledWindowsAvatar("water-slime", 2, "Slime", 6), Assert.Single(new AvatarPackStore(dir["data"]).LoadInstalled()));
        var packDir = store.PackVersionDir("water-slime", 2);
        // A "custom." skin id maps to the pack's current version folder.
        Assert.Equal(packDir, store.ClipsDirectoryForSkin("custom.water-slime"));
        Assert.True(File.Exists(Path.Combine(packDir, "thumb.png")));
        Assert.Equal(new ResolvedSkinClips("custom.water-slime", "custom.water-slime", packDir, false),
            SkinClipResolver.Resolve("custom.water-slime", dir["clips"], store));

        store.RemoveLocal("water-slime");
        Assert.Empty(store.LoadInstalled());
        // Once the pack is removed, the same skin id resolves to the fallback.
        Assert.True(SkinClipResolver.Resolve("custom.water-slime", dir["clips"], store).IsFallback);
    }

    [Fact]
    public void AvatarPackRefusesBadIdsTamperedDownloadsAndPathsOutOfItsFolder()
    {
        using var dir = new TempDir();
        var store = new AvatarPackStore(dir["data"]);
        var (zip, bytes, sha) = Zip(dir, "ok.zip", ("clips.json", Clips));
        Assert.Throws<ArgumentException>(() => store.InstallZip("..", 1, "x", zip, bytes, sha));
        // A length one byte off is rejected before anything is unpacked.
        Assert.Throws<InvalidDataException>(() => store.InstallZip("cat", 1, "x", zip, bytes + 1, sha));
        Assert.Throws<InvalidDataException>(() => store.InstallZip("cat", 1, "x", zip, bytes, sha.ToUpperInvariant()));

        // An entry whose path climbs out with "../" must fail the whole install and leave nothing
        // outside the pack folder.
        var (evil, evilBytes, evilSha) = Zip(dir, "evil.zip", ("clips.json", Clips), ("../../escaped.txt", "boo"));
        Assert.Throws<InvalidDataException>(() => store.InstallZip("cat", 1, "x", evil, evilBytes, evilSha));
        Assert.False(File.Exists(dir["data/escaped.txt"]));
        Assert.False(File.Exists(dir["data/Avatars/escaped.txt"]));
        Assert.Empty(store.LoadInstalled());
        Assert.Empty(Directory.GetDirectories(dir["data/Avatars/cat"])); // staging was cleaned up
    }

    [Fact]
    public void SkinPackInstallsUnderItsSanitizedKeyAndNeedsAClipIndex()
    {
        using var dir = new TempDir();
        var store = new SkinPackStore(dir["data"]);
        var (zip, bytes, sha) = Zip(dir, "skin.zip", ("clips.json", Clips), ("a/walk.snugclip", "x"));
        // The id "Cat.Toto" is stored under the folder "cat_toto", and a byte count of 0 is
        // accepted here.
        store.InstallZip("Cat.Toto", 2, zip, 0, $" {sha.ToUpperInvariant()} ", nowMs: 9);

        var packDir = Path.Combine(dir["data"], "Skins", "cat_toto", "v2");
        // Lookup by the lower-case id finds the same folder.
        Assert.Equal(packDir, store.ClipsDirectoryForSkin("cat.toto"));
        Assert.True(File.Exists(Path.Combine(packDir, "a", "walk.snugclip")));
        Assert.Equal(new InstalledSkinPack("Cat.Toto", 2, 9), Assert.Single(new SkinPackStore(dir["data"]).LoadInstalled()));
        Assert.Equal(packDir, SkinClipResolver.Resolve("Cat.Toto", dir["clips"], skinPacks: store).ClipsDirectory);

        var (noIndex, nb, nsha) = Zip(dir, "bad.zip", ("a/walk.snugclip", "x"));
        Assert.Equal("clips_json_missing", Assert.Throws<InvalidDataException>(() => store.InstallZip("cat.toto", 3, noIndex, nb, nsha)).Message);
        Assert.Throws<InvalidDataException>(() => store.InstallZip("cat.toto", 3, zip, bytes, new string('0', 64)));
        // An id of only spaces and slashes has no usable characters and is refused.
        Assert.Throws<ArgumentException>(() => store.InstallZip(" /// ", 3, zip, bytes, sha));
        Assert.Equal(2, Assert.Single(store.LoadInstalled()).Version);
        // The failed installs leave no version 3 or staging folder behind; only v2 remains.
        Assert.Equal(["v2"], Directory.GetDirectories(Path.Combine(dir["data"], "Skins", "cat_toto")).Select(Path.GetFileName));
    }
}
