/*
 * Copies files with chosen extensions from the configured source folders into a new timestamped
 * snapshot folder under the destination, records the snapshot in history.json at the destination
 * root, and trims that history to the configured limit. ExecuteBackup drives the whole path: it
 * checks the configuration, picks a unique snapshot folder, gathers files through
 * CollectTargetFiles, copies them into the snapshot's data folder, and then writes snapshot.json,
 * updates history and prunes. History is the shared state. UpdateHistory puts new entries first,
 * so PruneOldSnapshots treats the tail of the list as the oldest snapshots, and every step reads
 * and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LantaRa.Models;

namespace LantaRa.Services
{
    /// <summary>
    /// Outcome of one backup run: a failure sets only IsSuccess and ErrorMessage, and a success
    /// sets every field except ErrorMessage.
    /// </summary>
    public class BackupResult
    {
        public bool IsSuccess { get; set; }
        public string? SnapshotId { get; set; }
        public int FilesCount { get; set; }
        public long TotalSizeBytes { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class BackupEngine
    {
        private readonly ConfigService _configService;
        /// <summary>
        /// Used for every read and write of snapshot.json and history.json, so property names are
        /// matched case-insensitively when history is read back.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public BackupEngine(ConfigService configService)
        {
            _configService = configService;
        }

        /// <summary>
        /// Runs the synchronous backup on a thread-pool thread so a UI caller is not blocked; an
        /// exception thrown inside it reaches the caller through the await.
        /// </summary>
        public async Task<BackupResult> ExecuteBackupAsync(BackupTriggerType triggerType, string? note = null)
        {
            return await Task.Run(() => ExecuteBackup(triggerType, note));
        }

        public BackupResult ExecuteBackup(BackupTriggerType triggerType, string? note = null)
        {
            var config = _configService.Config;
            var destRoot = config.DestinationDirectory;

            if (string.IsNullOrWhiteSpace(destRoot))
            {
                return new BackupResult { IsSuccess = false, ErrorMessage = "バックアップ先が設定されていません。" };
            }

            // Configured sources that do not exist are dropped without error, and the run fails
            // only when none remain.
            var activeSources = config.SourceDirectories.Where(Directory.Exists).ToList();
            if (activeSources.Count == 0)
            {
                return new BackupResult { IsSuccess = false, ErrorMessage = "バックアップ対象フォルダが存在しません。" };
            }

            // Example: at 14:03:07 UTC the folder is snapshots/<yyyy-MM-dd>/snapshot_140307, and
            // if that already exists the loop tries snapshot_140307_1, then snapshot_140307_2,
            // until a name is free.
            var now = DateTime.UtcNow;
            var datePart = now.ToString("yyyy-MM-dd");
            var timePart = $"snapshot_{now:HHmmss}";
            var snapshotId = timePart;
            int suffix = 1;

            while (Directory.Exists(Path.Combine(destRoot, "snapshots", datePart, snapshotId)))
            {
                snapshotId = $"{timePart}_{suffix++}";
            }

            // The Id always joins date and name with a forward slash, whatever the platform;
            // DeleteSnapshot and RestoreEngine turn it back into a path.
            var fullSnapshotId = $"{datePart}/{snapshotId}";
            var snapshotPath = Path.Combine(destRoot, "snapshots", datePart, snapshotId);
            var dataPath = Path.Combine(snapshotPath, "data");

            try
            {
                Directory.CreateDirectory(dataPath);
            }
            catch (Exception ex)
            {
                return new BackupResult { IsSuccess = false, ErrorMessage = $"保存先作成失敗: {ex.Message}" };
            }

            // Each file comes paired with the source root it was found under, which the copy loop
            // needs to build its relative path.
            var filesToCopy = CollectTargetFiles(activeSources, config.TargetExtensions, config.ShouldIncludeSubdirectories);
            if (filesToCopy.Count == 0)
            {
                return new BackupResult { IsSuccess = false, ErrorMessage = "対象ファイルが見つかりませんでした。" };
            }

            var relativeFilePaths = new List<string>();
            long totalSize = 0;

            try
            {
                foreach (var (sourceRoot, filePath) in filesToCopy)
                {
                    // Paths are relative to their own source root; a name that an earlier source
                    // already holds in data is kept under this source's folder name instead.
                    var relativeName = Path.GetRelativePath(sourceRoot, filePath);
                    var destFilePath = Path.Combine(dataPath, relativeName);
                    if (File.Exists(destFilePath))
                    {
                        // Example: sources C:\a\notes and D:\b\work both hold readme.md, so the
                        // first copy goes to data/readme.md and the second to data/work/readme.md.
                        // Trimming the separator keeps a root written with a trailing slash from
                        // giving an empty folder name.
                        relativeName = Path.Combine(Path.GetFileName(Path.TrimEndingDirectorySeparator(sourceRoot)), relativeName);
                        destFilePath = Path.Combine(dataPath, relativeName);
                    }
                    // Paths are stored with forward slashes so the history reads the same on any
                    // platform.
                    var safeRelativeName = relativeName.Replace('\\', '/');

                    var destDir = Path.GetDirectoryName(destFilePath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    File.Copy(filePath, destFilePath, overwrite: true);
                    // The size is read from the copy, so TotalSizeBytes counts what the snapshot
                    // actually holds.
                    var info = new FileInfo(destFilePath);
                    totalSize += info.Length;
                    relativeFilePaths.Add(safeRelativeName);
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be copied fails the backup, and the partial snapshot folder,
                // which never reaches history, is removed.
                try { Directory.Delete(snapshotPath, recursive: true); } catch { }
                return new BackupResult { IsSuccess = false, ErrorMessage = $"ファイルコピー失敗: {ex.Message}" };
            }

            var meta = new SnapshotMeta
            {
                Id = fullSnapshotId,
                CreatedAt = now,
                TriggerType = triggerType.GetDescription(),
                FilesCount = relativeFilePaths.Count,
                TotalSizeBytes = totalSize,
                RelativeFilePaths = relativeFilePaths,
                Note = note
            };

            // Order matters: the new entry must be in history before pruning, since pruning keeps
            // the first entries of the list. A safety snapshot does not prune, so the snapshot being
            // restored survives it; the next backup prunes as usual.
            SaveSnapshotMeta(snapshotPath, meta);
            UpdateHistory(destRoot, meta);
            if (triggerType != BackupTriggerType.PreRestoreSafety)
            {
                PruneOldSnapshots(destRoot, config.MaxSnapshotsLimit);
            }

            return new BackupResult
            {
                IsSuccess = true,
                SnapshotId = fullSnapshotId,
                FilesCount = meta.FilesCount,
                TotalSizeBytes = meta.TotalSizeBytes
            };
        }

        /// <summary>
        /// A missing file, a JSON null, or any read or parse error gives an empty list instead of
        /// an exception.
        /// </summary>
        public List<SnapshotMeta> LoadHistory(string destinationRoot)
        {
            var historyFile = Path.Combine(destinationRoot, "history.json");
            if (!File.Exists(historyFile)) return new List<SnapshotMeta>();
            try
            {
                var json = File.ReadAllText(historyFile);
                return JsonSerializer.Deserialize<List<SnapshotMeta>>(json, JsonOptions) ?? new List<SnapshotMeta>();
            }
            catch
            {
                return new List<SnapshotMeta>();
            }
        }

        /// <summary>
        /// Takes an Id in the "date/name" form used in history. Once the folder is gone, the date
        /// folder is removed too if nothing else is left in it. The Id is dropped from history even
        /// when its folder was already missing.
        /// </summary>
        public void DeleteSnapshot(string destinationRoot, string snapshotId)
        {
            var snapshotFolder = Path.Combine(destinationRoot, "snapshots", snapshotId.Replace('/', Path.DirectorySeparatorChar));
            if (Directory.Exists(snapshotFolder))
            {
                try { Directory.Delete(snapshotFolder, recursive: true); } catch { return; }
            }

            var parent = Path.GetDirectoryName(snapshotFolder);
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0)
            {
                try { Directory.Delete(parent, recursive: false); } catch { }
            }

            // The history entry is kept when the folder could not be deleted, so the snapshot
            // stays listed and the next delete or prune tries it again.
            var history = LoadHistory(destinationRoot);
            history.RemoveAll(x => x.Id == snapshotId);
            var historyFile = Path.Combine(destinationRoot, "history.json");
            var json = JsonSerializer.Serialize(history, JsonOptions);
            File.WriteAllText(historyFile, json);
        }

        private List<(string sourceRoot, string fullPath)> CollectTargetFiles(List<string> sourceDirs, List<string> extensions, bool includeSubDirs)
        {
            var result = new List<(string, string)>();
            // Example: configured entries "md" and ".MD" both normalise to one entry in this
            // case-insensitive set, so notes.Md matches. A file with no extension gives an empty
            // string and never matches.
            var normalizedExts = extensions.Select(ext => ext.StartsWith('.') ? ext : "." + ext).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Folders the process cannot open are skipped, so the rest of the source is still
            // backed up; hidden and system files are kept.
            var enumerationOptions = new EnumerationOptions { RecurseSubdirectories = includeSubDirs, IgnoreInaccessible = true, AttributesToSkip = 0 };

            foreach (var sourceDir in sourceDirs)
            {
                // If listing a source throws, that source adds no files and the loop goes on with
                // the next one.
                try
                {
                    foreach (var file in Directory.GetFiles(sourceDir, "*.*", enumerationOptions))
                    {
                        var ext = Path.GetExtension(file);
                        if (normalizedExts.Contains(ext))
                        {
                            result.Add((sourceDir, file));
                        }
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Written inside the snapshot folder beside data, so the metadata stays with the snapshot
        /// and is outside what a restore copies back.
        /// </summary>
        private void SaveSnapshotMeta(string snapshotPath, SnapshotMeta meta)
        {
            var metaFile = Path.Combine(snapshotPath, "snapshot.json");
            var json = JsonSerializer.Serialize(meta, JsonOptions);
            File.WriteAllText(metaFile, json);
        }

        /// <summary>
        /// Any older entry with the same Id is replaced and the new one goes to the front, so the
        /// history stays newest first.
        /// </summary>
        private void UpdateHistory(string destinationRoot, SnapshotMeta newMeta)
        {
            var history = LoadHistory(destinationRoot);
            history.RemoveAll(x => x.Id == newMeta.Id);
            history.Insert(0, newMeta);

            var historyFile = Path.Combine(destinationRoot, "history.json");
            var json = JsonSerializer.Serialize(history, JsonOptions);
            File.WriteAllText(historyFile, json);
        }

        /// <summary>
        /// A limit of zero or less turns pruning off. Example: with a limit of 30 and 32 entries,
        /// the last two are deleted through DeleteSnapshot, which rewrites history after each one.
        /// </summary>
        private void PruneOldSnapshots(string destinationRoot, int maxLimit)
        {
            if (maxLimit <= 0) return;
            var history = LoadHistory(destinationRoot);
            if (history.Count <= maxLimit) return;

            var toDelete = history.Skip(maxLimit).ToList();
            foreach (var item in toDelete)
            {
                DeleteSnapshot(destinationRoot, item.Id);
            }
        }
    }
}
