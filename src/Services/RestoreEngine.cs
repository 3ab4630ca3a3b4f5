/*
 * Copies files from a stored snapshot back into the first configured source folder, after first
 * taking a safety snapshot through BackupEngine. RestoreSnapshot locates the snapshot's data
 * folder from its Id, runs the safety backup, narrows the files by RestoreScope, and copies each
 * one to the same relative path under the source root, overwriting what is there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LantaRa.Models;

namespace LantaRa.Services
{
    /// <summary>
    /// ErrorMessage is set only on failure, while SafetySnapshotId can be filled on both outcomes.
    /// </summary>
    public class RestoreResult
    {
        public bool IsSuccess { get; set; }
        public int RestoredFilesCount { get; set; }
        public string? SafetySnapshotId { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class RestoreEngine
    {
        private readonly BackupEngine _backupEngine;
        private readonly ConfigService _configService;

        public RestoreEngine(BackupEngine backupEngine, ConfigService configService)
        {
            _backupEngine = backupEngine;
            _configService = configService;
        }

        public async Task<RestoreResult> RestoreSnapshotAsync(string snapshotId, RestoreScope scope)
        {
            return await Task.Run(() => RestoreSnapshot(snapshotId, scope));
        }

        public RestoreResult RestoreSnapshot(string snapshotId, RestoreScope scope)
        {
            var config = _configService.Config;
            var destRoot = config.DestinationDirectory;
            // An empty source list falls back to a fixed folder under the user profile.
            var sourceRoot = config.SourceDirectories.FirstOrDefault() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");

            // Example: the Id "<date>/snapshot_140307" maps to snapshots/<date>/snapshot_140307,
            // using the platform's separator.
            var snapshotFolder = Path.Combine(destRoot, "snapshots", snapshotId.Replace('/', Path.DirectorySeparatorChar));
            var dataPath = Path.Combine(snapshotFolder, "data");

            if (!Directory.Exists(dataPath))
            {
                return new RestoreResult { IsSuccess = false, ErrorMessage = "スナップショットのデータフォルダが存在しません。" };
            }

            // The safety backup runs before anything is overwritten and prunes nothing, so this
            // snapshot is still there to read; its failure does not stop the restore, and its Id
            // is then null.
            var safetyResult = _backupEngine.ExecuteBackup(BackupTriggerType.PreRestoreSafety, $"復元前自動退避 ({snapshotId})");

            int restoredCount = 0;
            var allFiles = Directory.GetFiles(dataPath, "*.*", SearchOption.AllDirectories);

            // The safety snapshot is taken even when the scope then matches nothing, and its Id is
            // still returned with the failure.
            var filteredFiles = FilterFilesByScope(allFiles, scope);
            if (filteredFiles.Count == 0)
            {
                return new RestoreResult { IsSuccess = false, ErrorMessage = "指定されたスコープに該当するファイルがスナップショット内にありませんでした。", SafetySnapshotId = safetyResult.SnapshotId };
            }

            foreach (var srcFilePath in filteredFiles)
            {
                // Example: data/notes/a.md is restored to <source root>/notes/a.md; a file that
                // the backup placed under a source-name folder lands in that subfolder of the
                // first source.
                var relativePath = Path.GetRelativePath(dataPath, srcFilePath);
                var destFilePath = Path.Combine(sourceRoot, relativePath);

                var destDir = Path.GetDirectoryName(destFilePath);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Copy errors are not caught here, so an exception reaches the caller and files
                // already copied stay restored.
                File.Copy(srcFilePath, destFilePath, overwrite: true);
                restoredCount++;
            }

            return new RestoreResult
            {
                IsSuccess = true,
                RestoredFilesCount = restoredCount,
                SafetySnapshotId = safetyResult.SnapshotId
            };
        }

        private List<string> FilterFilesByScope(string[] files, RestoreScope scope)
        {
            // ConfigsOnly means every file that is not .md, and any other scope value restores all
            // files.
            if (scope == RestoreScope.AllFiles) return files.ToList();
            if (scope == RestoreScope.MarkdownOnly) return files.Where(f => Path.GetExtension(f).Equals(".md", StringComparison.OrdinalIgnoreCase)).ToList();
            if (scope == RestoreScope.ConfigsOnly) return files.Where(f => !Path.GetExtension(f).Equals(".md", StringComparison.OrdinalIgnoreCase)).ToList();
            return files.ToList();
        }
    }
}
