/*
 * Tests LegacyDataMigration.MigrateIfNeeded, which copies an old data folder into the new one
 * once. It skips files that already exist, leaves out installer leftovers such as the updater,
 * logs, Clips and packages, and writes a marker file so later calls report AlreadyDone. Each test
 * works in its own TempDir.
 */
using static FenvoLia.Core.Storage.LegacyDataMigration;

namespace FenvoLia.Core.Tests;

public class StorageTests
{
    /// <summary>
    /// Creates the parent folders first, since WriteAllText needs them to exist.
    /// </summary>
    private static void Put(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void OldDataIsCopiedOnceWithoutOverwritingOrCarryingInstallerLeftovers()
    {
        using var dir = new TempDir();
        string legacy = dir["old"], data = dir["new"];
        Put(Path.Combine(legacy, "desktop.json"), "old prefs");
        Put(Path.Combine(legacy, "planner.json"), "planner");
        Put(Path.Combine(legacy, "fish", "outbox.json"), "facts");
        Put(Path.Combine(legacy, "fish", "deep", "note.log"), "kept inside subfolders");
        Put(Path.Combine(legacy, "Update.exe"), "x");
        Put(Path.Combine(legacy, "app.log"), "x");
        Put(Path.Combine(legacy, "Clips", "walk.snugclip"), "x");
        Put(Path.Combine(legacy, "packages", "a.nupkg"), "x");
        // This file already exists in the new folder and must survive the migration.
        Put(Path.Combine(data, "desktop.json"), "new prefs");

        var first = MigrateIfNeeded(legacy, data);
        // Three files are copied: planner.json, fish/outbox.json and fish/deep/note.log.
        // desktop.json already existed and the four leftovers are excluded. Errors is compared
        // with itself, so only the result and the count are really checked.
        Assert.Equal(new Outcome(MigrationResult.Migrated, 3, first.Errors), first);
        Assert.Empty(first.Errors);
        Assert.Equal("new prefs", File.ReadAllText(Path.Combine(data, "desktop.json")));
        Assert.Equal("facts", File.ReadAllText(Path.Combine(data, "fish", "outbox.json")));
        Assert.True(File.Exists(Path.Combine(data, "fish", "deep", "note.log")));
        Assert.False(File.Exists(Path.Combine(data, "Update.exe")));
        Assert.False(File.Exists(Path.Combine(data, "app.log")));
        Assert.False(Directory.Exists(Path.Combine(data, "Clips")));
        Assert.False(Directory.Exists(Path.Combine(data, "packages")));
        Assert.True(File.Exists(Path.Combine(data, MarkerFileName)));

        // Once the marker exists, new legacy files and edited copies are both left untouched.
        Put(Path.Combine(legacy, "later.json"), "x");
        File.WriteAllText(Path.Combine(data, "planner.json"), "edited");
        var second = MigrateIfNeeded(legacy, data);
        Assert.Equal((MigrationResult.AlreadyDone, 0), (second.Result, second.CopiedFiles));
        Assert.False(File.Exists(Path.Combine(data, "later.json")));
        Assert.Equal("edited", File.ReadAllText(Path.Combine(data, "planner.json")));
    }

    [Fact]
    public void NoOldFolderLeavesAMarkerAndTheSameFolderIsNotMigrated()
    {
        using var dir = new TempDir();
        // Even with no old folder, the marker is written, so the second call reports AlreadyDone.
        Assert.Equal(MigrationResult.NothingToMigrate, MigrateIfNeeded(dir["missing"], dir["data"]).Result);
        Assert.True(File.Exists(Path.Combine(dir["data"], MarkerFileName)));
        Assert.Equal(MigrationResult.AlreadyDone, MigrateIfNeeded(dir["missing"], dir["data"]).Result);
        // A path that differs only by a trailing slash counts as the same folder: the call reports
        // AlreadyDone and creates nothing.
        Assert.Equal(MigrationResult.AlreadyDone, MigrateIfNeeded(dir["same"], dir["same"] + "/").Result);
        Assert.False(Directory.Exists(dir["same"]));
    }
}
