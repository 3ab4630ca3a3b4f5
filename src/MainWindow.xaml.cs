/*
 * Hosts the main view model and a tray icon that keeps the app running when the window is closed
 * or minimized. The tray context menu shows fixed text about the last and next backup, so it is
 * rebuilt after manual backups, scheduled backups and each time the window is reopened. Closing
 * only hides the window unless Exit was chosen from the tray menu; that path disposes the icon and
 * the scheduler. Scheduled backup results become balloon tips, filtered by the configured
 * notification mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using LantaRa.Models;
using LantaRa.Services;
using LantaRa.ViewModels;
using Application = System.Windows.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace LantaRa
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private NotifyIcon? _notifyIcon;
        /// <summary>
        /// Set only by the tray Exit item; OnWindowClosing reads it to choose between hiding the
        /// window and real teardown.
        /// </summary>
        private bool _isExplicitExit;

        public MainWindow()
        {
            InitializeComponent();

            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            Title = TemplateService.IsPersonalEdition
                ? "JalraTia Antigravity Backup (Personal Edition)"
                : "JalraTia Antigravity Backup";

            InitializeTrayIcon();

            // Subscribed here, not on Loaded, because a window started with --minimized is never
            // shown; the scheduler raises this on a timer thread, so the handler runs on this
            // window's dispatcher. On every run the dashboard handler and this one both fire.
            _viewModel.SchedulerService.BackupCompleted += result => Dispatcher.Invoke(() => OnSchedulerBackupCompleted(result));
            Closing += OnWindowClosing;
            StateChanged += OnWindowStateChanged;
        }

        private void InitializeTrayIcon()
        {
            _notifyIcon = new NotifyIcon
            {
                Text = "JalraTia Antigravity Backup",
                Visible = true,
                Icon = CreateAppIcon()
            };

            _notifyIcon.DoubleClick += (s, e) =>
            {
                ShowAndActivateWindow();
            };

            // The menu is built once here and rebuilt later by the handlers that change what it
            // displays.
            UpdateTrayContextMenu();
        }

        /// <summary>
        /// Replaces the whole menu rather than editing items, because the status labels hold text
        /// captured at build time.
        /// </summary>
        private void UpdateTrayContextMenu()
        {
            if (_notifyIcon == null) return;

            var menu = new ContextMenuStrip();

            var header = new System.Windows.Forms.ToolStripMenuItem("JalraTia Antigravity Backup")
            {
                Enabled = false,
                Font = new Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold)
            };
            menu.Items.Add(header);

            // Takes the newest snapshot's date, or a not-yet-run placeholder when the history is
            // empty.
            var lastSnap = _viewModel.DashboardVM.LatestSnapshot?.FormattedDate ?? "未実行";
            var lastInfoItem = new System.Windows.Forms.ToolStripMenuItem($"最終バックアップ: {lastSnap}") { Enabled = false };
            menu.Items.Add(lastInfoItem);

            var nextInfoItem = new System.Windows.Forms.ToolStripMenuItem($"次回予定: {_viewModel.DashboardVM.NextBackupText}") { Enabled = false };
            menu.Items.Add(nextInfoItem);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            // Awaits the view model's backup and then rebuilds the menu, so the last-backup label
            // reflects this run whether it succeeded or failed.
            var backupItem = new System.Windows.Forms.ToolStripMenuItem("⚡ 今すぐバックアップを実行", null, async (s, e) =>
            {
                var result = await _viewModel.ExecuteTrayBackupAsync();
                if (result.IsSuccess)
                {
                    ShowTrayNotification("バックアップ完了", $"バックアップが正常に完了しました ({result.FilesCount} 件)", ToolTipIcon.Info);
                }
                else
                {
                    ShowTrayNotification("バックアップ失敗", result.ErrorMessage ?? "バックアップに失敗しました。", ToolTipIcon.Error);
                }
                UpdateTrayContextMenu();
            });
            menu.Items.Add(backupItem);

            var templateMenu = new System.Windows.Forms.ToolStripMenuItem("✨ プロンプトテンプレートを適用");
            foreach (var tmpl in _viewModel.TemplateService.Templates)
            {
                // Each item's click handler captures its own template.
                var currentTemplate = tmpl;
                var tmplItem = new System.Windows.Forms.ToolStripMenuItem(currentTemplate.Title, null, (s, e) =>
                {
                    try
                    {
                        // Errors from applying a template surface as an error balloon instead of
                        // escaping the click handler.
                        _viewModel.ApplyTemplateFromTray(currentTemplate);
                        ShowTrayNotification("テンプレート適用完了", $"[{currentTemplate.Title}] を GEMINI.md に適用しました。", ToolTipIcon.Info);
                    }
                    catch (Exception ex)
                    {
                        ShowTrayNotification("適用エラー", ex.Message, ToolTipIcon.Error);
                    }
                });
                templateMenu.DropDownItems.Add(tmplItem);
            }
            menu.Items.Add(templateMenu);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            var openItem = new System.Windows.Forms.ToolStripMenuItem("📊 管理ダッシュボードを開く...", null, (s, e) =>
            {
                ShowAndActivateWindow();
            });
            menu.Items.Add(openItem);

            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            var exitItem = new System.Windows.Forms.ToolStripMenuItem("✕ 終了", null, (s, e) =>
            {
                // The flag must be set before Close, otherwise OnWindowClosing would cancel the
                // close and hide the window instead.
                _isExplicitExit = true;
                Close();
            });
            menu.Items.Add(exitItem);

            _notifyIcon.ContextMenuStrip = menu;
        }

        private void ShowAndActivateWindow()
        {
            // Show comes first because a minimized window was hidden by OnWindowStateChanged;
            // setting Normal then restores its size.
            Show();
            WindowState = WindowState.Normal;
            Activate();
            UpdateTrayContextMenu();
        }

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            // Minimizing hides the window entirely, leaving only the tray icon; a double-click or
            // the menu brings it back.
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Title-bar close and Alt+F4 are cancelled here, and the window hides while the app
            // stays resident.
            if (!_isExplicitExit)
            {
                e.Cancel = true;
                Hide();
                ShowTrayNotification("バックグラウンド常駐中", "JalraTia Antigravity Backup はタスクトレイで動作を継続します。", ToolTipIcon.Info);
            }
            else
            {
                // Disposing the icon removes it from the tray; disposing the scheduler stops
                // further timed backups before the process exits.
                _notifyIcon?.Dispose();
                _viewModel.SchedulerService.Dispose();
            }
        }

        private void OnSchedulerBackupCompleted(BackupResult result)
        {
            // Reads the mode from a config string and falls back to All when the text matches no
            // description or name.
            var mode = EnumExtensions.FromDescription(_viewModel.ConfigService.Config.NotificationMode, NotificationMode.All);
            // With None, nothing is shown and the menu is not rebuilt either.
            if (mode == NotificationMode.None) return;

            if (result.IsSuccess)
            {
                // Success balloons appear only under All; any other mode except None still reports
                // failures.
                if (mode == NotificationMode.All)
                {
                    ShowTrayNotification("定期バックアップ完了", $"スナップショットを正常に保存しました ({result.FilesCount} 件)", ToolTipIcon.Info);
                }
            }
            else
            {
                ShowTrayNotification("定期バックアップ失敗", result.ErrorMessage ?? "自動バックアップに失敗しました。", ToolTipIcon.Error);
            }
            UpdateTrayContextMenu();
        }

        private void ShowTrayNotification(string title, string text, ToolTipIcon icon)
        {
            // The balloon timeout is 3000 ms.
            _notifyIcon?.ShowBalloonTip(3000, title, text, icon);
        }

        /// <summary>
        /// Tries the icon file next to the executable first, then the pack resource. Any exception
        /// is swallowed and the stock application icon is used instead.
        /// </summary>
        private System.Drawing.Icon CreateAppIcon()
        {
            try
            {
                var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "app.ico");
                if (File.Exists(iconPath))
                {
                    return new System.Drawing.Icon(iconPath);
                }

                // ビルド時の埋め込みリソースからの抽出
                var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/app.ico"));
                if (resourceStream != null)
                {
                    return new System.Drawing.Icon(resourceStream.Stream);
                }
            }
            catch { }

            return System.Drawing.SystemIcons.Application;
        }
    }
}
