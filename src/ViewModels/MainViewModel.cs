/*
 * Builds the application's services and the four page view models, sharing one ConfigService and
 * one BackupEngine across them, and switches the visible page. Events between the pages keep them
 * in step: a dashboard backup reloads history, a history change reloads the dashboard, and saving
 * settings reloads both. Changing CurrentTab reloads the target page's data before making it
 * CurrentViewModel. Tray actions call into the same services and refresh the same views.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private readonly ConfigService _configService;
        private readonly BackupEngine _backupEngine;
        private readonly RestoreEngine _restoreEngine;
        private readonly TemplateService _templateService;
        private readonly StartupManager _startupManager;
        private readonly SchedulerService _schedulerService;

        private NavigationTab _currentTab;
        public NavigationTab CurrentTab
        {
            get => _currentTab;
            set
            {
                // OnTabChanged runs only when SetProperty returns true, so choosing the tab
                // already shown does not reload it.
                if (SetProperty(ref _currentTab, value))
                {
                    OnTabChanged();
                }
            }
        }

        private ViewModelBase _currentViewModel;
        public ViewModelBase CurrentViewModel
        {
            get => _currentViewModel;
            private set => SetProperty(ref _currentViewModel, value);
        }

        public DashboardViewModel DashboardVM { get; }
        public HistoryViewModel HistoryVM { get; }
        public TemplateViewModel TemplateVM { get; }
        public SettingsViewModel SettingsVM { get; }

        public ICommand SwitchTabCommand { get; }
        public ICommand QuickBackupCommand { get; }

        public TemplateService TemplateService => _templateService;
        public ConfigService ConfigService => _configService;
        public SchedulerService SchedulerService => _schedulerService;

        public MainViewModel()
        {
            // Construction follows the dependencies: each service is created after the ones it
            // takes as arguments.
            _configService = new ConfigService();
            _backupEngine = new BackupEngine(_configService);
            _restoreEngine = new RestoreEngine(_backupEngine, _configService);
            _templateService = new TemplateService(_configService.AppDataDirectory);
            _startupManager = new StartupManager();
            _schedulerService = new SchedulerService(_backupEngine, _configService);

            DashboardVM = new DashboardViewModel(_backupEngine, _configService, _schedulerService);
            HistoryVM = new HistoryViewModel(_backupEngine, _restoreEngine, _configService);
            TemplateVM = new TemplateViewModel(_templateService, _configService);
            SettingsVM = new SettingsViewModel(_configService, _startupManager, _schedulerService);

            // Set through the field, so no change notification is raised; the dashboard becomes
            // the starting page without going through OnTabChanged.
            _currentViewModel = DashboardVM;

            DashboardVM.BackupRequested += () => HistoryVM.RefreshHistory();
            HistoryVM.HistoryChanged += () => DashboardVM.RefreshData();
            SettingsVM.SettingsSaved += () =>
            {
                DashboardVM.RefreshData();
                HistoryVM.RefreshHistory();
            };

            SwitchTabCommand = new RelayCommand<NavigationTab>(tab => CurrentTab = tab);
            // Exposes the dashboard's own command instance, so both share the same backup logic
            // and can-execute state.
            QuickBackupCommand = DashboardVM.BackupNowCommand;
        }

        public async Task<BackupResult> ExecuteTrayBackupAsync()
        {
            // If the backup throws, the exception reaches the caller and neither view is
            // refreshed.
            var result = await _backupEngine.ExecuteBackupAsync(BackupTriggerType.Manual);
            DashboardVM.RefreshData();
            HistoryVM.RefreshHistory();
            return result;
        }

        public void ApplyTemplateFromTray(PromptTemplate template)
        {
            // Targets the first configured source folder. With no source folders it falls back to
            // a .gemini folder under the user profile.
            string targetDir = _configService.Config.SourceDirectories.FirstOrDefault() ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");
            _templateService.ApplyTemplate(template, targetDir);
        }

        private void OnTabChanged()
        {
            // Each case reloads its page before showing it, so the page reflects changes made
            // elsewhere; a value not listed leaves the current page unchanged.
            switch (CurrentTab)
            {
                case NavigationTab.Dashboard:
                    DashboardVM.RefreshData();
                    CurrentViewModel = DashboardVM;
                    break;
                case NavigationTab.History:
                    HistoryVM.RefreshHistory();
                    CurrentViewModel = HistoryVM;
                    break;
                case NavigationTab.Templates:
                    TemplateVM.RefreshTemplates();
                    CurrentViewModel = TemplateVM;
                    break;
                case NavigationTab.Settings:
                    SettingsVM.LoadSettings();
                    CurrentViewModel = SettingsVM;
                    break;
            }
        }
    }
}
