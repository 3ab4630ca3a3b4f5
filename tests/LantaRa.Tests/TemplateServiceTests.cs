/*
 * Checks TemplateService on the app data folder that ConfigService gives. It covers seeding
 * templates.json with each edition's presets, keeping added, updated and deleted templates for new
 * instances, writing GEMINI.md on apply, importing the present file, and falling back to the
 * defaults for a corrupt file.
 */
using System.Reflection;
using System.Text;
using LantaRa.Services;

namespace LantaRa.Tests;

[Collection(HomeCollection.Name)]
public class TemplateServiceTests : HomeTest
{
    [Fact]
    public void EachEditionSeedsItsOwnPresets()
    {
        var directory = new ConfigService().AppDataDirectory;
        var templateFile = Path.Combine(directory, "templates.json");

        var standard = new TemplateService(directory);
        // The constructor writes templates.json when none exists.
        Assert.True(File.Exists(templateFile));
        Assert.Equal(new[] { "コーディング特化モード", "標準システムプロンプト", "Webフロントエンド開発モード" }, standard.Templates.Select(t => t.Title));

        // The file is removed so that the next service seeds again, this time with the other
        // edition's presets.
        File.Delete(templateFile);
        TemplateService.EnablePersonalEditionRuntime();
        try
        {
            var personal = new TemplateService(directory);
            Assert.Equal(new[] { "和泉妃愛（ひよりん）モード", "コーディング特化モード", "標準システムプロンプト" }, personal.Templates.Select(t => t.Title));
        }
        finally
        {
            // The edition flag is process-wide and has no switch back; the other tests need the standard one.
            typeof(TemplateService).GetField("_runtimePersonalOverride", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
    }

    [Fact]
    public void AddedUpdatedAndDeletedTemplatesPersist()
    {
        var directory = new ConfigService().AppDataDirectory;
        var added = new Models.PromptTemplate { Title = "新規テンプレート", PromptContent = "# 新規" };
        // Every change is made in one instance and read in a new one, so each call must write to
        // disk.
        new TemplateService(directory).AddTemplate(added);

        var service = new TemplateService(directory);
        var stored = service.Templates.Single(t => t.Id == added.Id);
        stored.Title = "改名テスト";
        service.UpdateTemplate(stored);
        Assert.Equal("改名テスト", new TemplateService(directory).Templates.Single(t => t.Id == added.Id).Title);

        service.DeleteTemplate(added.Id);
        Assert.DoesNotContain(new TemplateService(directory).Templates, t => t.Id == added.Id);
    }

    [Fact]
    public void ApplyWritesTheTargetFileAsUtf8WithoutBom()
    {
        var config = new ConfigService();
        var service = new TemplateService(config.AppDataDirectory);
        var template = service.Templates[0];

        service.ApplyTemplate(template, config.Config.SourceDirectories[0]);

        // Encoding.UTF8.GetBytes returns no preamble, so equal bytes show the file has no BOM.
        Assert.Equal(Encoding.UTF8.GetBytes(template.PromptContent), File.ReadAllBytes(Path.Combine(Gemini, "GEMINI.md")));
    }

    [Fact]
    public void ImportAddsThePresentFileAsACustomTemplate()
    {
        var config = new ConfigService();
        var service = new TemplateService(config.AppDataDirectory);
        // Import returns null while the folder has no GEMINI.md.
        Assert.Null(service.ImportFromCurrent(Gemini));

        WriteSource("GEMINI.md", "# 現在の設定");
        var imported = service.ImportFromCurrent(Gemini)!;

        var stored = new TemplateService(config.AppDataDirectory).Templates.Single(t => t.Id == imported.Id);
        Assert.Equal("# 現在の設定", stored.PromptContent);
        Assert.Equal("カスタム", stored.Kind);
        Assert.False(stored.IsPresetTemplate);
    }

    [Fact]
    public void CorruptTemplateFileGivesTheDefaults()
    {
        var directory = new ConfigService().AppDataDirectory;
        File.WriteAllText(Path.Combine(directory, "templates.json"), "[{ \"title\": ");

        var service = new TemplateService(directory);

        // The fallback ids match CreateDefaultTemplates(false), the standard edition's presets, so
        // preset ids do not change between calls.
        Assert.Equal(TemplateService.CreateDefaultTemplates(false).Select(t => t.Id), service.Templates.Select(t => t.Id));
    }
}
