/*
 * Runs BackupEngine end to end in a temporary home, where a fresh ConfigService defaults the
 * source to .gemini and the destination to a folder under Documents. The tests check which files a
 * backup copies into the snapshot's data folder, the snapshot.json metadata, and the id that maps
 * to a date/snapshot_time folder under destination/snapshots. They also cover history order, error
 * messages, pruning past the limit, and deletion. Each test reads back through SnapshotFolder and
 * LoadHistory, so they depend on how the engine lays out folders.
 */
using System.Text.Json;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.Tests;

/// <summary>
/// HOME is process-wide, so this class joins the collection that runs serially with the other
/// HomeTest classes.
/// </summary>
[Collection(HomeCollection.Name)]
public class BackupEngineTests : HomeTest
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BackupCopiesTheListedExtensionsAndRecordsTheSnapshot(bool includeSubdirectories)
    {
        // Two Markdown names differ only in case, the .log file has no listed extension, and the
        // nested file is there to test ShouldIncludeSubdirectories.
        WriteSource("GEMINI.md", "# a");
        WriteSource("UPPER.MD", "# b");
        WriteSource("settings.json", "{}");
        WriteSource("notes.log", "x");
        WriteSource("sub/deep.md", "# c");
        var config = new ConfigService();
        // One extension has no dot and the other is upper case, yet UPPER.MD and settings.json are
        // expected, so matching ignores the dot and letter case.
        config.Config.TargetExtensions = new List<string> { "md", ".JSON" };
        config.Config.ShouldIncludeSubdirectories = includeSubdirectories;
        var engine = new BackupEngine(config);

        var result = engine.ExecuteBackup(BackupTriggerType.Manual);

        Assert.True(result.IsSuccess);
        var expected = new List<string> { "GEMINI.md", "UPPER.MD", "settings.json" };
        // The nested file is expected only when subdirectories are included; otherwise only the
        // three top-level files are copied.
        if (includeSubdirectories) expected.Add("sub/deep.md");
        var folder = SnapshotFolder(config, result.SnapshotId!);
        var data = Path.Combine(folder, "data");
        // Backslashes become slashes so the relative paths compare the same on Windows and Unix.
        var copied = Directory.GetFiles(data, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(data, f).Replace('\\', '/'));
        Assert.Equal(expected.Order(), copied.Order());
        // snapshot.json sits next to the data folder and lists the same relative paths that were
        // copied.
        var meta = JsonSerializer.Deserialize<SnapshotMeta>(File.ReadAllText(Path.Combine(folder, "snapshot.json")))!;
        Assert.Equal(expected.Order(), meta.RelativeFilePaths.Order());
        // The history entry shows the Manual trigger by its display text, not by its enum name.
        Assert.Equal("手動", engine.LoadHistory(config.Config.DestinationDirectory).Single(s => s.Id == result.SnapshotId).TriggerType);
    }

    [Fact]
    public void BackupInATakenSecondGetsASuffixAndGoesFirstInHistory()
    {
        WriteSource("GEMINI.md", "# a");
        var config = new ConfigService();
        var engine = new BackupEngine(config);
        var first = engine.ExecuteBackup(BackupTriggerType.Manual);

        // Taking the folders of the coming seconds makes the next backup land in a taken second.
        var now = DateTime.UtcNow;
        // Ten seconds of folders leave room for the time that passes between the first backup and
        // the second.
        for (var i = 0; i < 10; i++)
        {
            var time = now.AddSeconds(i);
            Directory.CreateDirectory(SnapshotFolder(config, $"{time:yyyy-MM-dd}/snapshot_{time:HHmmss}"));
        }
        var second = engine.ExecuteBackup(BackupTriggerType.Manual);

        // The taken second gets an "_1" suffix rather than moving to a free second. History still
        // lists the newer snapshot first.
        Assert.EndsWith("_1", second.SnapshotId);
        Assert.Equal(new[] { second.SnapshotId, first.SnapshotId }, engine.LoadHistory(config.Config.DestinationDirectory).Select(s => s.Id));
    }

    [Fact]
    public void BackupReportsAMissingSourceNoMatchingFileAndABlankDestination()
    {
        var config = new ConfigService();
        var engine = new BackupEngine(config);

        // The default source folder does not exist yet.
        Assert.Equal("バックアップ対象フォルダが存在しません。", engine.ExecuteBackup(BackupTriggerType.Manual).ErrorMessage);

        // A .log file is not in the default extensions, so the source exists but nothing matches.
        // A failed run adds no history entry.
        WriteSource("notes.log", "x");
        Assert.Equal("対象ファイルが見つかりませんでした。", engine.ExecuteBackup(BackupTriggerType.Manual).ErrorMessage);
        Assert.Empty(engine.LoadHistory(config.Config.DestinationDirectory));

        // A destination of only whitespace counts as unset.
        config.Config.DestinationDirectory = " ";
        Assert.Equal("バックアップ先が設定されていません。", engine.ExecuteBackup(BackupTriggerType.Manual).ErrorMessage);
    }

    [Fact]
    public void BackupKeepsBothFilesWhenTwoSourcesHoldTheSameName()
    {
        WriteSource("GEMINI.md", "# a");
        // A second source folder holds a file with the same name. Contents are compared rather
        // than names, since the two copies must sit at different paths.
        var other = Path.Combine(Home, "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "GEMINI.md"), "# b");
        var config = new ConfigService();
        config.Config.SourceDirectories.Add(other);

        var result = new BackupEngine(config).ExecuteBackup(BackupTriggerType.Manual);

        var data = Path.Combine(SnapshotFolder(config, result.SnapshotId!), "data");
        // Both same-named files count toward FilesCount.
        Assert.Equal(2, result.FilesCount);
        Assert.Equal(new[] { "# a", "# b" }, Directory.GetFiles(data, "*", SearchOption.AllDirectories).Select(File.ReadAllText).Order());
    }

    [Fact]
    public void BackupSkipsAFolderItCannotOpenAndFailsCleanlyOnAFileItCannotCopy()
    {
        WriteSource("GEMINI.md", "# a");
        WriteSource("locked/deep.md", "# b");
        var locked = Path.Combine(Gemini, "locked");
        var config = new ConfigService();
        var engine = new BackupEngine(config);

        // Root opens any folder, so the locked folder shows its fault only to other users.
        File.SetUnixFileMode(locked, UnixFileMode.None);
        try
        {
            // The backup still succeeds when one subfolder cannot be listed.
            Assert.True(engine.ExecuteBackup(BackupTriggerType.Manual).IsSuccess);
        }
        finally
        {
            // Permissions are given back in finally so that Dispose can delete the temporary home.
            File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // A link whose file is gone is listed but cannot be copied.
        File.CreateSymbolicLink(Path.Combine(Gemini, "gone.md"), Path.Combine(Home, "missing.md"));
        var failed = engine.ExecuteBackup(BackupTriggerType.Manual);

        // The copy failure is reported with a fixed prefix followed by the error detail.
        Assert.StartsWith("ファイルコピー失敗: ", failed.ErrorMessage);
        // After the failure only the first snapshot remains, both in history and as a folder on
        // disk, so the failed run leaves no partial snapshot.
        Assert.Single(engine.LoadHistory(config.Config.DestinationDirectory));
        Assert.Single(Directory.GetDirectories(Path.Combine(config.Config.DestinationDirectory, "snapshots"), "snapshot_*", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData(2, 2)]
    [InlineData(0, 3)]
    public void BackupPrunesTheOldestSnapshotsPastTheLimit(int limit, int kept)
    {
        WriteSource("GEMINI.md", "# a");
        var config = new ConfigService();
        config.Config.MaxSnapshotsLimit = limit;
        var engine = new BackupEngine(config);

        // Three quick backups can fall in the same second; the suffix rule keeps their ids
        // distinct.
        var ids = Enumerable.Range(0, 3).Select(_ => engine.ExecuteBackup(BackupTriggerType.Manual).SnapshotId!).ToList();

        // With limit 2 the two newest are kept. With limit 0 all three are kept, so zero means no
        // limit.
        var newestFirst = Enumerable.Reverse(ids).Take(kept);
        Assert.Equal(newestFirst, engine.LoadHistory(config.Config.DestinationDirectory).Select(s => s.Id));
        // Pruning removes the folders of pruned snapshots as well as their history entries.
        Assert.Equal(ids.Select(id => newestFirst.Contains(id)), ids.Select(id => Directory.Exists(SnapshotFolder(config, id))));
    }

    [Fact]
    public void DeleteRemovesTheSnapshotItsEmptiedDateFolderAndItsHistoryEntry()
    {
        WriteSource("GEMINI.md", "# a");
        var config = new ConfigService();
        var engine = new BackupEngine(config);
        var id = engine.ExecuteBackup(BackupTriggerType.Manual).SnapshotId!;

        engine.DeleteSnapshot(config.Config.DestinationDirectory, id);

        // The parent date folder is gone because the deleted snapshot was its only one.
        Assert.False(Directory.Exists(Path.GetDirectoryName(SnapshotFolder(config, id))));
        Assert.Empty(engine.LoadHistory(config.Config.DestinationDirectory));
    }
}
