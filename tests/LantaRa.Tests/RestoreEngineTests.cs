/*
 * Checks RestoreEngine together with BackupEngine in a temporary home. A restore first takes a
 * safety snapshot of the current files, then copies the snapshot's files back to the source,
 * limited by the scope. Unknown ids and empty scopes are reported as failures.
 */
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.Tests;

[Collection(HomeCollection.Name)]
public class RestoreEngineTests : HomeTest
{
    [Fact]
    public void RestoreTakesASafetySnapshotThenCopiesTheFilesBack()
    {
        WriteSource("GEMINI.md", "old");
        WriteSource("sub/settings.json", "{}");
        var config = new ConfigService();
        var backup = new BackupEngine(config);
        var restore = new RestoreEngine(backup, config);
        var id = backup.ExecuteBackup(BackupTriggerType.Manual).SnapshotId!;
        // One file is changed and one is deleted after the backup, so the restore must overwrite
        // the first and recreate the second in its subfolder.
        WriteSource("GEMINI.md", "new");
        File.Delete(Path.Combine(Gemini, "sub", "settings.json"));

        var result = restore.RestoreSnapshot(id, RestoreScope.AllFiles);

        Assert.True(result.IsSuccess);
        Assert.Equal(2, result.RestoredFilesCount);
        Assert.Equal("old", ReadSource("GEMINI.md"));
        Assert.Equal("{}", ReadSource("sub/settings.json"));
        // The safety snapshot is the newest, so it heads the history.
        var safety = backup.LoadHistory(config.Config.DestinationDirectory).First();
        Assert.Equal(result.SafetySnapshotId, safety.Id);
        Assert.Equal("復元前自動退避", safety.TriggerType);
        // The safety snapshot holds the content from before the restore ("new"), not the restored
        // "old".
        Assert.Equal("new", File.ReadAllText(Path.Combine(SnapshotFolder(config, safety.Id), "data", "GEMINI.md")));
    }

    [Theory]
    [InlineData(RestoreScope.MarkdownOnly, "GEMINI.md", "settings.json")]
    [InlineData(RestoreScope.ConfigsOnly, "settings.json", "GEMINI.md")]
    public void RestoreCopiesOnlyTheFilesOfItsScope(RestoreScope scope, string restored, string untouched)
    {
        WriteSource("GEMINI.md", "old");
        WriteSource("settings.json", "old");
        var config = new ConfigService();
        var backup = new BackupEngine(config);
        var id = backup.ExecuteBackup(BackupTriggerType.Manual).SnapshotId!;
        WriteSource("GEMINI.md", "new");
        WriteSource("settings.json", "new");

        var result = new RestoreEngine(backup, config).RestoreSnapshot(id, scope);

        Assert.Equal(1, result.RestoredFilesCount);
        Assert.Equal("old", ReadSource(restored));
        Assert.Equal("new", ReadSource(untouched));
    }

    [Fact]
    public void RestoreReportsAnUnknownSnapshotAndAnEmptyScope()
    {
        WriteSource("GEMINI.md", "old");
        var config = new ConfigService();
        var backup = new BackupEngine(config);
        var restore = new RestoreEngine(backup, config);
        var id = backup.ExecuteBackup(BackupTriggerType.Manual).SnapshotId!;

        // For an id that was never made, the restore stops before taking a safety snapshot, so
        // history still has one entry.
        var unknown = restore.RestoreSnapshot("2000-01-01/snapshot_000000", RestoreScope.AllFiles);
        Assert.False(unknown.IsSuccess);
        Assert.Equal("スナップショットのデータフォルダが存在しません。", unknown.ErrorMessage);
        Assert.Single(backup.LoadHistory(config.Config.DestinationDirectory));

        // The snapshot holds only GEMINI.md, so ConfigsOnly matches nothing. A safety snapshot was
        // still taken before that check.
        var empty = restore.RestoreSnapshot(id, RestoreScope.ConfigsOnly);
        Assert.False(empty.IsSuccess);
        Assert.Equal("指定されたスコープに該当するファイルがスナップショット内にありませんでした。", empty.ErrorMessage);
        Assert.NotNull(empty.SafetySnapshotId);
    }

    [Fact]
    public void RestoringTheOldestSnapshotOfAFullHistoryKeepsIt()
    {
        WriteSource("GEMINI.md", "oldest");
        var config = new ConfigService();
        // With a limit of 3 and three backups, the safety snapshot would push the oldest one out
        // by pruning.
        config.Config.MaxSnapshotsLimit = 3;
        var backup = new BackupEngine(config);
        var oldest = backup.ExecuteBackup(BackupTriggerType.Manual).SnapshotId!;
        WriteSource("GEMINI.md", "newer");
        backup.ExecuteBackup(BackupTriggerType.Manual);
        backup.ExecuteBackup(BackupTriggerType.Manual);

        var result = new RestoreEngine(backup, config).RestoreSnapshot(oldest, RestoreScope.AllFiles);

        Assert.True(result.IsSuccess);
        Assert.Equal("oldest", ReadSource("GEMINI.md"));
        // The snapshot being restored survives the pruning that the safety snapshot triggers.
        Assert.Contains(backup.LoadHistory(config.Config.DestinationDirectory), s => s.Id == oldest);
    }
}
