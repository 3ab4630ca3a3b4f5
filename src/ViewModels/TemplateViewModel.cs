/*
 * Backs a WPF template editor. It lists prompt templates from TemplateService, copies the selected
 * one into the editable Edit* properties, and writes those back on save. Every change goes through
 * the service and then RefreshTemplates, which reloads the list and selects the first entry, so
 * commands that must keep a particular template selected find it again by Id. Apply and import
 * work against the first configured source folder and show their confirmation and result dialogs
 * directly from here.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.ViewModels
{
    public class TemplateViewModel : ViewModelBase
    {
        private readonly TemplateService _templateService;
        private readonly ConfigService _configService;

        /// <summary>
        /// RefreshTemplates fills this one collection in place rather than replacing it, so the
        /// view's binding keeps pointing at the same list.
        /// </summary>
        public ObservableCollection<PromptTemplate> Templates { get; } = new();

        private PromptTemplate? _selectedTemplate;
        public PromptTemplate? SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                // Details reload only when the selection actually changes, because SetProperty
                // returns false for an equal value.
                if (SetProperty(ref _selectedTemplate, value))
                {
                    LoadSelectedTemplateDetails();
                }
            }
        }

        private string _editTitle = string.Empty;
        public string EditTitle { get => _editTitle; set => SetProperty(ref _editTitle, value); }

        private string _editDescription = string.Empty;
        public string EditDescription { get => _editDescription; set => SetProperty(ref _editDescription, value); }

        private string _editContent = string.Empty;
        public string EditContent { get => _editContent; set => SetProperty(ref _editContent, value); }

        /// <summary>
        /// Holds the kind's description string, the same form used by PromptTemplate.Kind and by
        /// the entries of AvailableKinds.
        /// </summary>
        private string _editKind = TemplateKind.CharacterPersonality.GetDescription();
        public string EditKind { get => _editKind; set => SetProperty(ref _editKind, value); }

        private string _editFileName = "GEMINI.md";
        public string EditFileName { get => _editFileName; set => SetProperty(ref _editFileName, value); }

        public ObservableCollection<string> AvailableKinds { get; } = new()
        {
            TemplateKind.CharacterPersonality.GetDescription(),
            TemplateKind.CodingSpecialized.GetDescription(),
            TemplateKind.SystemPrompt.GetDescription(),
            TemplateKind.Custom.GetDescription()
        };

        private string _statusMessage = "テンプレートを選択してください。";
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public ICommand CreateNewCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand ImportCurrentCommand { get; }

        public TemplateViewModel(TemplateService templateService, ConfigService configService)
        {
            _templateService = templateService;
            _configService = configService;

            // The second argument is each command's condition: Save needs a non-blank title,
            // Delete and Apply need a selection, and Create and Import pass null.
            CreateNewCommand = new RelayCommand(CreateNewTemplate, null);
            SaveCommand = new RelayCommand(SaveCurrentTemplate, () => !string.IsNullOrWhiteSpace(EditTitle));
            DeleteCommand = new RelayCommand(DeleteCurrentTemplate, () => SelectedTemplate != null);
            ApplyCommand = new RelayCommand(ApplySelectedTemplate, () => SelectedTemplate != null);
            ImportCurrentCommand = new RelayCommand(ImportFromCurrentFile, null);

            RefreshTemplates();
        }

        public void RefreshTemplates()
        {
            _templateService.LoadTemplates();
            Templates.Clear();
            foreach (var t in _templateService.Templates)
            {
                Templates.Add(t);
            }

            // Setting the selection reloads the edit fields from it, which discards unsaved edits;
            // an empty list sets null, which clears them.
            SelectedTemplate = Templates.FirstOrDefault();
        }

        private void LoadSelectedTemplateDetails()
        {
            // With nothing selected, the editor resets to a blank Custom template aimed at the
            // default file name.
            if (SelectedTemplate is null)
            {
                EditTitle = string.Empty;
                EditDescription = string.Empty;
                EditContent = string.Empty;
                EditKind = TemplateKind.Custom.GetDescription();
                EditFileName = "GEMINI.md";
                return;
            }

            EditTitle = SelectedTemplate.Title;
            EditDescription = SelectedTemplate.DescriptionText;
            EditContent = SelectedTemplate.PromptContent;
            EditKind = SelectedTemplate.Kind;
            EditFileName = SelectedTemplate.TargetFileName;
        }

        private void CreateNewTemplate()
        {
            var newTemplate = new PromptTemplate
            {
                Title = "新規テンプレート",
                DescriptionText = "新しいプロンプトテンプレートの説明です。",
                PromptContent = "# 新規プロンプト\n\nここにプロンプトを入力してください。",
                Kind = TemplateKind.Custom.GetDescription(),
                TargetFileName = "GEMINI.md",
                IsPresetTemplate = false
            };

            _templateService.AddTemplate(newTemplate);
            RefreshTemplates();
            // If the Id is not found after the reload, this sets null and the editor is cleared.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == newTemplate.Id);
            StatusMessage = "新規テンプレートを作成しました。";
        }

        private void SaveCurrentTemplate()
        {
            // The edits are copied onto the selected instance itself before UpdateTemplate, so
            // Save does nothing without a selection even though its condition checks only the
            // title.
            if (SelectedTemplate is null) return;

            SelectedTemplate.Title = EditTitle;
            SelectedTemplate.DescriptionText = EditDescription;
            SelectedTemplate.PromptContent = EditContent;
            SelectedTemplate.Kind = EditKind;
            SelectedTemplate.TargetFileName = EditFileName;

            var savedId = SelectedTemplate.Id;
            _templateService.UpdateTemplate(SelectedTemplate);
            RefreshTemplates();
            // Reselect by Id, because the refresh replaced the saved instance and selected the first.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == savedId);
            StatusMessage = $"テンプレート [{EditTitle}] を保存しました。";
        }

        private void DeleteCurrentTemplate()
        {
            if (SelectedTemplate is null) return;

            var result = MessageBox.Show($"テンプレート [{SelectedTemplate.Title}] を削除しますか？",
                "削除確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // After deletion the refresh selects the first remaining template, or none if the
                // list is now empty.
                _templateService.DeleteTemplate(SelectedTemplate.Id);
                RefreshTemplates();
                StatusMessage = "テンプレートを削除しました。";
            }
        }

        private void ApplySelectedTemplate()
        {
            if (SelectedTemplate is null) return;

            var sourceRoot = _configService.Config.SourceDirectories.FirstOrDefault() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");
            var targetPath = Path.Combine(sourceRoot, SelectedTemplate.TargetFileName);

            var result = MessageBox.Show($"テンプレート [{SelectedTemplate.Title}] を\n[{targetPath}]\nに上書き適用しますか？",
                "適用確認", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _templateService.ApplyTemplate(SelectedTemplate, sourceRoot);
                    StatusMessage = $"[{SelectedTemplate.Title}] を適用しました！";
                    MessageBox.Show($"テンプレート [{SelectedTemplate.Title}] を正常に適用しました！", "適用完了", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // A failure from ApplyTemplate is shown in the status line and in a dialog
                    // instead of propagating.
                    StatusMessage = $"適用失敗: {ex.Message}";
                    MessageBox.Show($"適用中にエラーが発生しました:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ImportFromCurrentFile()
        {
            var sourceRoot = _configService.Config.SourceDirectories.FirstOrDefault() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini");
            // A null result is read as the default file not existing under the source root, and
            // the dialog shows that full path.
            var imported = _templateService.ImportFromCurrent(sourceRoot, "GEMINI.md");

            if (imported is null)
            {
                MessageBox.Show($"対象ファイル [{Path.Combine(sourceRoot, "GEMINI.md")}] が見つかりませんでした。", "取込不可", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshTemplates();
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == imported.Id);
            StatusMessage = "現在の GEMINI.md をテンプレートとして取り込みました。";
        }
    }
}
