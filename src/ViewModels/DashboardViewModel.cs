/*
 * View model behind the dashboard. It reloads backup history from the destination directory to
 * show the five most recent snapshots, the snapshot count, the total size and the next scheduled
 * time. It runs manual backups, refreshes after scheduler events, and opens the backup and source
 * folders in the shell.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.ViewModels
{
    public class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// These service instances are shared with the rest of the app through the constructor
        /// rather than created here.
        /// </summary>
        private readonly BackupEngine _backupEngine;
        private readonly ConfigService _configService;
        private readonly SchedulerService _schedulerService;

        private SnapshotMeta? _latestSnapshot;
        private string _nextBackupText = "未設定";
        private int _totalSnapshotsCount;
        private string _totalSizeFormatted = "0 B";
        private bool _isBusy;
        private string _statusMessage = "準備完了";

        public SnapshotMeta? LatestSnapshot
        {
            get => _latestSnapshot;
            set => SetProperty(ref _latestSnapshot, value);
        }

        public string NextBackupText
        {
            get => _nextBackupText;
            set => SetProperty(ref _nextBackupText, value);
        }

        public int TotalSnapshotsCount
        {
            get => _totalSnapshotsCount;
            set => SetProperty(ref _totalSnapshotsCount, value);
        }

        public string TotalSizeFormatted
        {
            get => _totalSizeFormatted;
            set => SetProperty(ref _totalSizeFormatted, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ObservableCollection<SnapshotMeta> RecentSnapshots { get; } = new();

        public ICommand BackupNowCommand { get; }
        public ICommand OpenBackupFolderCommand { get; }
        public ICommand OpenGeminiFolderCommand { get; }

        /// <summary>
        /// Raised only after a successful manual backup, once RefreshData has already run.
        /// </summary>
        public event Action? BackupRequested;

        public DashboardViewModel(BackupEngine backupEngine, ConfigService configService, SchedulerService schedulerService)
        {
            _backupEngine = backupEngine;
            _configService = configService;
            _schedulerService = schedulerService;

            BackupNowCommand = new AsyncRelayCommand(ExecuteBackupNowAsync);
            OpenBackupFolderCommand = new RelayCommand(OpenBackupFolder);
            OpenGeminiFolderCommand = new RelayCommand(OpenGeminiFolder);

            // Scheduler events keep the next-run text and the statistics current without polling.
            _schedulerService.ScheduleChanged += OnScheduleChanged;
            _schedulerService.BackupCompleted += OnSchedulerBackupCompleted;

            RefreshData();
        }

        /// <summary>
        /// Treats the first history entry as the latest, so it expects LoadHistory to return
        /// entries newest first.
        /// </summary>
        public void RefreshData()
        {
            var history = _backupEngine.LoadHistory(_configService.Config.DestinationDirectory);

            // Clearing and re-adding updates the bound list in place; because it is bound, this
            // must run on the UI thread.
            RecentSnapshots.Clear();
            foreach (var snap in history.Take(5))
            {
                RecentSnapshots.Add(snap);
            }

            LatestSnapshot = history.FirstOrDefault();
            TotalSnapshotsCount = history.Count;
            // The total is summed over all history, not only the five entries shown.
            var totalBytes = history.Sum(x => x.TotalSizeBytes);
            TotalSizeFormatted = FormatBytes(totalBytes);

            UpdateNextBackupText(_schedulerService.NextBackupTime);
        }

        private async Task ExecuteBackupNowAsync()
        {
            // IsBusy is reset in finally, so an exception cannot leave the dashboard stuck in the
            // busy state.
            IsBusy = true;
            StatusMessage = "バックアップを実行中...";
            try
            {
                var result = await _backupEngine.ExecuteBackupAsync(BackupTriggerType.Manual);
                if (result.IsSuccess)
                {
                    StatusMessage = $"バックアップ完了 ({result.FilesCount} 件, {FormatBytes(result.TotalSizeBytes)})";
                    RefreshData();
                    BackupRequested?.Invoke();
                }
                else
                {
                    // A failed result leaves the existing statistics untouched, because
                    // RefreshData runs only on success.
                    StatusMessage = "バックアップ失敗: " + result.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "エラー: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OpenBackupFolder()
        {
            var dest = _configService.Config.DestinationDirectory;
            if (!Directory.Exists(dest))
            {
                // Creates the folder first so the shell has a real path to open.
                Directory.CreateDirectory(dest);
            }
            // UseShellExecute is needed for a folder path to open in Explorer instead of being
            // treated as an executable.
            Process.Start(new ProcessStartInfo { FileName = dest, UseShellExecute = true });
        }

        private void OpenGeminiFolder()
        {
            // Uses the first configured source directory, or else the .gemini folder under the
            // user profile when none is configured.
            var src = _configService.Config.SourceDirectories.FirstOrDefault() ??
                      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");
            if (!Directory.Exists(src))
            {
                Directory.CreateDirectory(src);
            }
            Process.Start(new ProcessStartInfo { FileName = src, UseShellExecute = true });
        }

        private void OnScheduleChanged(DateTime? nextTime)
        {
            UpdateNextBackupText(nextTime);
        }

        private void OnSchedulerBackupCompleted(BackupResult result)
        {
            // The scheduler raises this off the UI thread, so the work is marshalled to the
            // dispatcher because it touches the bound collection and properties.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                RefreshData();
                if (result.IsSuccess)
                {
                    StatusMessage = $"定期自動バックアップ完了 ({result.FilesCount} 件)";
                }
                else
                {
                    StatusMessage = "定期自動バックアップ失敗: " + result.ErrorMessage;
                }
            });
        }

        private void UpdateNextBackupText(DateTime? nextTime)
        {
            // A null time means no backup is scheduled, so the disabled label is shown.
            if (nextTime == null)
            {
                NextBackupText = "無効";
            }
            else
            {
                // Formats the time as year/month/day with a 24-hour clock.
                NextBackupText = nextTime.Value.ToString("yyyy/MM/dd HH:mm");
            }
        }

        /// <summary>
        /// Uses 1024-based steps: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5242880 gives "5.00
        /// MB". There is no larger unit, so 2 GiB shows as "2048.00 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F2} MB";
        }
    }
}
