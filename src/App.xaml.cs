/*
 * Allows only one running instance by way of a named system-wide mutex, then builds the main
 * window. The --personal flag enables the personal edition before the window exists, and
 * --minimized starts the window hidden in the tray. On exit the mutex is released only if this
 * process acquired it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using LantaRa.Services;

namespace LantaRa
{
    public partial class App : Application
    {
        private static Mutex? _mutex;
        private static bool _ownsMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // ミューテックスによる単一起動制限
            bool isNewInstance;
            // With initiallyOwned set to true, this process owns the mutex only if it created it,
            // so a running instance makes isNewInstance false.
            _mutex = new Mutex(true, @"Global\LantaRa_SingleInstanceMutex", out isNewInstance);
            _ownsMutex = isNewInstance;

            if (!isNewInstance)
            {
                MessageBox.Show(
                    "JalraTia Antigravity Backup は既に実行中です。\nタスクトレイのアイコンをご確認ください。",
                    "起動確認",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Returns before base.OnStartup, so a second instance never creates a window.
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // エディションモードの検査 (--personal)
            if (e.Args.Any(arg => arg.Equals("--personal", StringComparison.OrdinalIgnoreCase)))
            {
                // Must run before MainWindow is constructed, because its constructor reads
                // IsPersonalEdition to choose the title.
                TemplateService.EnablePersonalEditionRuntime();
            }

            // メインウィンドウの生成と表示
            var mainWindow = new MainWindow();
            this.MainWindow = mainWindow;

            // 起動引数に --minimized がある場合は最小化して起動
            if (e.Args.Any(arg => arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
            {
                mainWindow.WindowState = WindowState.Minimized;
                mainWindow.Hide();
            }
            else
            {
                mainWindow.Show();
                mainWindow.Activate();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_ownsMutex)
            {
                // ReleaseMutex throws on a thread that does not own the mutex, hence the guard.
                _mutex?.ReleaseMutex();
            }
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
