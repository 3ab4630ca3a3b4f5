/*
 * Lists the backup snapshots found in the configured destination folder and lets the user restore
 * or delete the selected one. RefreshHistory rebuilds the Snapshots collection from BackupEngine
 * and tries to keep the current selection. Restore and delete both ask for Yes/No confirmation and
 * act on SelectedSnapshot, then call RefreshHistory and raise HistoryChanged. IsBusy is set around
 * the awaited restore, and both commands test it together with a non-null selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.ViewModels
{
    public class HistoryViewModel : ViewModelBase
    {
        private readonly BackupEngine _backupEngine;
        private readonly RestoreEngine _restoreEngine;
        private readonly ConfigService _configService;

        /// <summary>
        /// Holds the snapshots in the order LoadHistory returns them. The collection is cleared and
        /// refilled in place and never replaced, so bindings to this instance stay valid.
        /// </summary>
        public ObservableCollection<SnapshotMeta> Snapshots { get; } = new ObservableCollection<SnapshotMeta>();

        private SnapshotMeta _selectedSnapshot;
        public SnapshotMeta SelectedSnapshot
        {
            get => _selectedSnapshot;
            set => SetProperty(ref _selectedSnapshot, value);
        }

        private RestoreScope _selectedScope;
        public RestoreScope SelectedScope
        {
            get => _selectedScope;
            set => SetProperty(ref _selectedScope, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        private string _statusMessage = "履歴を選択してください。";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public ICommand RefreshCommand { get; }
        public ICommand RestoreCommand { get; }
        public ICommand DeleteCommand { get; }

        /// <summary>
        /// Raised after a successful restore or a delete so other views can reload; MainViewModel
        /// uses it to refresh the dashboard.
        /// </summary>
        public event System.Action HistoryChanged;

        public HistoryViewModel(BackupEngine backupEngine, RestoreEngine restoreEngine, ConfigService configService)
        {
            _backupEngine = backupEngine;
            _restoreEngine = restoreEngine;
            _configService = configService;

            RefreshCommand = new RelayCommand(RefreshHistory);
            // Both commands are enabled only while a snapshot is selected and no restore is in
            // progress.
            RestoreCommand = new AsyncRelayCommand(ExecuteRestoreAsync, () => SelectedSnapshot != null && !IsBusy);
            DeleteCommand = new RelayCommand(ExecuteDelete, () => SelectedSnapshot != null && !IsBusy);

            RefreshHistory();
        }

        public void RefreshHistory()
        {
            var history = _backupEngine.LoadHistory(_configService.Config.DestinationDirectory);
            // The Id is captured before Clear, and reselection below matches by Id, so it does not
            // depend on LoadHistory returning the same object instances as before.
            var currentSelectedId = SelectedSnapshot?.Id;
            
            Snapshots.Clear();
            foreach (var s in history)
            {
                Snapshots.Add(s);
            }

            if (currentSelectedId != null)
            {
                SelectedSnapshot = Snapshots.FirstOrDefault(x => x.Id == currentSelectedId);
            }

            // Falls back to the first snapshot when nothing was selected or the old Id is gone,
            // for example after a delete. With an empty history it stays null, which disables both
            // commands.
            if (SelectedSnapshot == null)
            {
                SelectedSnapshot = Snapshots.FirstOrDefault();
            }
        }

        private async Task ExecuteRestoreAsync()
        {
            if (SelectedSnapshot == null) return;

            var confirm = MessageBox.Show(
                $"スナップショット [{SelectedSnapshot.FormattedDate}] を復元しますか？\n\n※復元前に現在の設定が自動で安全退避されます。",
                "復元の確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // Set only after the user confirms, so cancelling leaves the busy state untouched; the
            // finally block clears it on every later path.
            IsBusy = true;
            StatusMessage = "復元中 (安全退避スナップショット作成中)...";

            try
            {
                // The Id and scope are read before the await, so the restore targets the snapshot
                // that was selected when the command ran.
                var result = await _restoreEngine.RestoreSnapshotAsync(SelectedSnapshot.Id, SelectedScope);
                if (result.IsSuccess)
                {
                    StatusMessage = $"復元完了 ({result.RestoredFilesCount} 件)。退避スナップショット作成済: {result.SafetySnapshotId}";
                    MessageBox.Show(
                        $"設定の復元が完了しました！\n復元ファイル数: {result.RestoredFilesCount} 件\n\n念のため復元前の状態をスナップショット [{result.SafetySnapshotId}] に退避しました。",
                        "復元完了",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    
                    // Reloading here also brings into the list the snapshot whose Id the result
                    // reports as SafetySnapshotId.
                    RefreshHistory();
                    HistoryChanged?.Invoke();
                }
                else
                {
                    StatusMessage = $"復元失敗: {result.ErrorMessage}";
                    MessageBox.Show($"復元に失敗しました:\n{result.ErrorMessage}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the restore are reported the same way as a failed result, in the
                // status text and an error dialog.
                StatusMessage = $"エラー: {ex.Message}";
                MessageBox.Show($"エラーが発生しました:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ExecuteDelete()
        {
            if (SelectedSnapshot == null) return;

            var confirm = MessageBox.Show(
                $"スナップショット [{SelectedSnapshot.FormattedDate}] を削除してもよろしいですか？",
                "削除の確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            // After deletion the old Id is gone, so RefreshHistory selects the first remaining
            // snapshot, or none when the list becomes empty.
            _backupEngine.DeleteSnapshot(_configService.Config.DestinationDirectory, SelectedSnapshot.Id);
            RefreshHistory();
            HistoryChanged?.Invoke();
            StatusMessage = "スナップショットを削除しました。";
        }
    }
}
