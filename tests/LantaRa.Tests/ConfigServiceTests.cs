/*
 * Checks ConfigService in a temporary home. The first run writes a config file with the defaults,
 * a saved AppConfig is what a new ConfigService reads back, and a file that fails to parse falls
 * back to the defaults.
 */
using System.Text.Json;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.Tests;

[Collection(HomeCollection.Name)]
public class ConfigServiceTests : HomeTest
{
    [Fact]
    public void FirstRunWritesTheDefaults()
    {
        var config = new ConfigService();

        Assert.True(File.Exists(config.ConfigFilePath));
        // The default source is .gemini under the temporary HOME.
        Assert.Equal(new[] { Gemini }, config.Config.SourceDirectories);
        Assert.Equal(Path.Combine(Home, "Documents", "JalraTiaAntigraviti_Backups"), config.Config.DestinationDirectory);
        // Enum settings are stored as display text; the default interval is the hourly one.
        Assert.Equal("1時間ごと", config.Config.BackupInterval);
        Assert.Equal(30, config.Config.MaxSnapshotsLimit);
    }

    [Fact]
    public void SavedSettingsAreWhatTheNextRunReads()
    {
        var saved = new AppConfig
        {
            SourceDirectories = new List<string> { "/a", "/b" },
            DestinationDirectory = "/backups",
            TargetExtensions = new List<string> { "md" },
            BackupInterval = BackupInterval.Hours6.GetDescription(),
            AutoLaunchState = AutoLaunchState.Enabled.GetDescription(),
            NotificationMode = NotificationMode.None.GetDescription(),
            MaxSnapshotsLimit = 5,
            ShouldIncludeSubdirectories = false,
            StartMinimizedOnStartup = false
        };

        new ConfigService().SaveConfig(saved);

        // Comparing the JSON of both objects checks every serialized setting at once.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(new ConfigService().Config));
    }

    [Fact]
    public void CorruptConfigGivesTheDefaults()
    {
        var first = new ConfigService();
        // Truncated JSON makes the next load fail to parse.
        File.WriteAllText(first.ConfigFilePath, "{ \"maxSnapshotsLimit\": ");

        var config = new ConfigService();

        Assert.Equal(30, config.Config.MaxSnapshotsLimit);
        Assert.Equal(new[] { Gemini }, config.Config.SourceDirectories);
    }
}
