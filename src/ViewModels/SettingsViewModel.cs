/*
 * Edits the application configuration through form properties that are kept separate from the
 * stored config. LoadSettings copies the current config, plus the auto-launch state from
 * StartupManager, into those properties. It runs in the constructor and again whenever
 * MainViewModel switches to the Settings tab, which discards unsaved edits. Choice fields hold the
 * display descriptions of enum values, as listed in the Available collections. SaveSettings
 * validates the form, builds a new AppConfig, saves it, applies auto-launch, reloads the schedule
 * and raises SettingsSaved; nothing is written before then.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using LantaRa.Models;
using LantaRa.Services;
using MessageBox = System.Windows.MessageBox;

namespace LantaRa.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        private readonly ConfigService _configService;
        private readonly StartupManager _startupManager;
        private readonly SchedulerService _schedulerService;

        /// <summary>
        /// Edited in place by the add and remove commands and copied into the new config on save.
        /// </summary>
        public ObservableCollection<string> SourceDirectories { get; } = new ObservableCollection<string>();

        private string _destinationDirectory = string.Empty;
        public string DestinationDirectory
        {
            get => _destinationDirectory;
            set => SetProperty(ref _destinationDirectory, value);
        }

        private string _targetExtensions = string.Empty;
        public string TargetExtensions
        {
            get => _targetExtensions;
            set => SetProperty(ref _targetExtensions, value);
        }

        /// <summary>
        /// Field initializers are only placeholders: LoadSettings, called from the constructor,
        /// overwrites this and every other form value from the config.
        /// </summary>
        private string _selectedInterval = BackupInterval.Hours1.GetDescription();
        public string SelectedInterval
        {
            get => _selectedInterval;
            set => SetProperty(ref _selectedInterval, value);
        }

        /// <summary>
        /// Descriptions of the interval choices. SelectedInterval holds one of these strings and is
        /// saved to the config unchanged.
        /// </summary>
        public ObservableCollection<string> AvailableIntervals { get; } = new ObservableCollection<string>
        {
            BackupInterval.Disabled.GetDescription(),
            BackupInterval.Minutes30.GetDescription(),
            BackupInterval.Hours1.GetDescription(),
            BackupInterval.Hours3.GetDescription(),
            BackupInterval.Hours6.GetDescription(),
            BackupInterval.Hours12.GetDescription(),
            BackupInterval.Hours24.GetDescription()
        };

        private string _selectedAutoLaunch = AutoLaunchState.Disabled.GetDescription();
        public string SelectedAutoLaunch
        {
            get => _selectedAutoLaunch;
            set => SetProperty(ref _selectedAutoLaunch, value);
        }

        public ObservableCollection<string> AvailableAutoLaunchOptions { get; } = new ObservableCollection<string>
        {
            AutoLaunchState.Disabled.GetDescription(),
            AutoLaunchState.Enabled.GetDescription()
        };

        private string _selectedNotification = NotificationMode.All.GetDescription();
        public string SelectedNotification
        {
            get => _selectedNotification;
            set => SetProperty(ref _selectedNotification, value);
        }

        public ObservableCollection<string> AvailableNotificationModes { get; } = new ObservableCollection<string>
        {
            NotificationMode.All.GetDescription(),
            NotificationMode.ErrorsOnly.GetDescription(),
            NotificationMode.None.GetDescription()
        };

        private int _maxSnapshotsLimit = 30;
        public int MaxSnapshotsLimit
        {
            get => _maxSnapshotsLimit;
            set => SetProperty(ref _maxSnapshotsLimit, value);
        }

        private bool _shouldIncludeSubdirectories = true;
        public bool ShouldIncludeSubdirectories
        {
            get => _shouldIncludeSubdirectories;
            set => SetProperty(ref _shouldIncludeSubdirectories, value);
        }

        private bool _startMinimizedOnStartup = true;
        public bool StartMinimizedOnStartup
        {
            get => _startMinimizedOnStartup;
            set => SetProperty(ref _startMinimizedOnStartup, value);
        }

        private string _statusMessage = "設定を変更して保存できます。";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ICommand BrowseDestinationCommand { get; }
        public ICommand AddSourceDirectoryCommand { get; }
        public ICommand RemoveSourceDirectoryCommand { get; }
        public ICommand SaveSettingsCommand { get; }

        public event System.Action SettingsSaved;

        public SettingsViewModel(ConfigService configService, StartupManager startupManager, SchedulerService schedulerService)
        {
            _configService = configService;
            _startupManager = startupManager;
            _schedulerService = schedulerService;

            BrowseDestinationCommand = new RelayCommand(BrowseDestination);
            AddSourceDirectoryCommand = new RelayCommand(AddSourceDirectory);
            RemoveSourceDirectoryCommand = new RelayCommand<string>(RemoveSourceDirectory);
            SaveSettingsCommand = new RelayCommand(SaveSettings);

            LoadSettings();
        }

        public void LoadSettings()
        {
            var config = _configService.Config;
            SourceDirectories.Clear();
            foreach (var dir in config.SourceDirectories)
            {
                SourceDirectories.Add(dir);
            }

            DestinationDirectory = config.DestinationDirectory;
            // Joined with a comma and a space. SaveSettings splits on commas, spaces and
            // semicolons, so the text round-trips.
            TargetExtensions = string.Join(", ", config.TargetExtensions);
            // The config stores the interval and notification mode as description strings, so they
            // are copied straight into the selections.
            SelectedInterval = config.BackupInterval;
            SelectedNotification = config.NotificationMode;
            MaxSnapshotsLimit = config.MaxSnapshotsLimit;
            ShouldIncludeSubdirectories = config.ShouldIncludeSubdirectories;
            StartMinimizedOnStartup = config.StartMinimizedOnStartup;

            // Auto-launch is taken from StartupManager's GetLaunchState rather than from the
            // stored config value.
            var state = _startupManager.GetLaunchState();
            SelectedAutoLaunch = state.GetDescription();
        }

        private void BrowseDestination()
        {
            // The current destination is preselected only when that folder exists; cancelling the
            // dialog keeps the old value.
            using var dialog = new FolderBrowserDialog
            {
                Description = "バックアップ保存先フォルダを選択してください",
                UseDescriptionForTitle = true,
                SelectedPath = System.IO.Directory.Exists(DestinationDirectory) ? DestinationDirectory : string.Empty
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DestinationDirectory = dialog.SelectedPath;
            }
        }

        private void AddSourceDirectory()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "バックアップ対象フォルダを選択してください",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Duplicates are skipped by an exact, case-sensitive string match against the
                // listed paths.
                if (!SourceDirectories.Contains(dialog.SelectedPath))
                {
                    SourceDirectories.Add(dialog.SelectedPath);
                }
            }
        }

        private void RemoveSourceDirectory(string dir)
        {
            // A null or empty argument is ignored, and removing a path that is not in the list has
            // no effect.
            if (!string.IsNullOrEmpty(dir))
            {
                SourceDirectories.Remove(dir);
            }
        }

        private void SaveSettings()
        {
            // Both checks stop before anything is written, so invalid input causes no config save,
            // no startup change and no schedule reload.
            if (string.IsNullOrWhiteSpace(DestinationDirectory))
            {
                MessageBox.Show("バックアップ保存先フォルダを指定してください。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (SourceDirectories.Count == 0)
            {
                MessageBox.Show("バックアップ対象フォルダを1つ以上指定してください。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Normalizes the extension text. For example, ".txt, md;TXT" splits into ".txt", "md"
            // and "TXT", and losing the leading dots gives "txt", "md" and "TXT". Case-insensitive
            // Distinct then keeps the first of txt and TXT, leaving txt and md. Empty text yields
            // an empty list, which is saved as is.
            var exts = TargetExtensions
                .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().TrimStart('.'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A fresh AppConfig is built from the form. The source list is a copy made by ToList,
            // so later edits to SourceDirectories do not change the saved object.
            var config = new AppConfig
            {
                SourceDirectories = SourceDirectories.ToList(),
                DestinationDirectory = DestinationDirectory,
                TargetExtensions = exts,
                BackupInterval = SelectedInterval,
                AutoLaunchState = SelectedAutoLaunch,
                NotificationMode = SelectedNotification,
                MaxSnapshotsLimit = MaxSnapshotsLimit,
                ShouldIncludeSubdirectories = ShouldIncludeSubdirectories,
                StartMinimizedOnStartup = StartMinimizedOnStartup
            };

            _configService.SaveConfig(config);

            // The description is mapped back to the enum, with Disabled as the fallback passed in,
            // and applied together with the start-minimized flag.
            var autoLaunchStateEnum = EnumExtensions.FromDescription(SelectedAutoLaunch, AutoLaunchState.Disabled);
            _startupManager.SetLaunchState(autoLaunchStateEnum, StartMinimizedOnStartup);

            // スケジューラーの動的リロード
            _schedulerService.UpdateSchedule();

            StatusMessage = "設定を保存しました。";
            MessageBox.Show("設定を保存しました！", "保存完了", MessageBoxButton.OK, MessageBoxImage.Information);
            // Raised last, after saving, startup registration and the schedule reload;
            // MainViewModel responds by refreshing the dashboard and history.
            SettingsSaved?.Invoke();
        }
    }
}
