/*
 * Holds the user settings that are serialized to JSON under fixed camel-case names. The
 * enum-backed settings are stored as the Description text of the enum member rather than its name,
 * so the defaults are computed through GetDescription.
 */
using System.Text.Json.Serialization;

namespace LantaRa.Models;

public class AppConfig
{
    [JsonPropertyName("sourceDirectories")]
    public List<string> SourceDirectories { get; set; } = new();

    [JsonPropertyName("destinationDirectory")]
    public string DestinationDirectory { get; set; } = string.Empty;

    [JsonPropertyName("targetExtensions")]
    public List<string> TargetExtensions { get; set; } = new();

    [JsonPropertyName("backupInterval")]
    public string BackupInterval { get; set; } = Models.BackupInterval.Hours1.GetDescription();

    [JsonPropertyName("autoLaunchState")]
    public string AutoLaunchState { get; set; } = Models.AutoLaunchState.Disabled.GetDescription();

    [JsonPropertyName("notificationMode")]
    public string NotificationMode { get; set; } = Models.NotificationMode.All.GetDescription();

    [JsonPropertyName("maxSnapshotsLimit")]
    public int MaxSnapshotsLimit { get; set; } = 30;

    [JsonPropertyName("shouldIncludeSubdirectories")]
    public bool ShouldIncludeSubdirectories { get; set; } = true;

    [JsonPropertyName("startMinimizedOnStartup")]
    public bool StartMinimizedOnStartup { get; set; } = true;
}
