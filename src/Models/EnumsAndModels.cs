/*
 * Defines the enums whose Description texts are shown to the user and stored in JSON, plus the
 * snapshot metadata and prompt template records that are persisted. The records keep enum choices
 * as Description strings, so a renamed Description no longer matches older stored data.
 */
using System.Text.Json.Serialization;

namespace LantaRa.Models;

/// <summary>
/// Records what started a backup; SchedulerService passes Scheduled for timer-driven runs.
/// </summary>
public enum BackupTriggerType
{
    [System.ComponentModel.Description("手動")]
    Manual,

    [System.ComponentModel.Description("定期自動")]
    Scheduled,

    [System.ComponentModel.Description("復元前自動退避")]
    PreRestoreSafety
}

/// <summary>
/// SchedulerService maps each member except Disabled to a timer period, from 30 minutes up to 24
/// hours.
/// </summary>
public enum BackupInterval
{
    [System.ComponentModel.Description("無効")]
    Disabled,

    [System.ComponentModel.Description("30分ごと")]
    Minutes30,

    [System.ComponentModel.Description("1時間ごと")]
    Hours1,

    [System.ComponentModel.Description("3時間ごと")]
    Hours3,

    [System.ComponentModel.Description("6時間ごと")]
    Hours6,

    [System.ComponentModel.Description("12時間ごと")]
    Hours12,

    [System.ComponentModel.Description("24時間ごと")]
    Hours24
}

/// <summary>
/// StartupManager reports Enabled when its Run registry value exists.
/// </summary>
public enum AutoLaunchState
{
    [System.ComponentModel.Description("無効")]
    Disabled,

    [System.ComponentModel.Description("有効")]
    Enabled
}

public enum NotificationMode
{
    [System.ComponentModel.Description("すべて通知 (成功・失敗)")]
    All,

    [System.ComponentModel.Description("失敗のみ通知")]
    ErrorsOnly,

    [System.ComponentModel.Description("通知しない")]
    None
}

/// <summary>
/// Names a choice of which files a restore covers.
/// </summary>
public enum RestoreScope
{
    [System.ComponentModel.Description("すべてのファイル")]
    AllFiles,

    [System.ComponentModel.Description("Markdownのみ (.md)")]
    MarkdownOnly,

    [System.ComponentModel.Description("設定・データファイルのみ")]
    ConfigsOnly
}

public enum TemplateKind
{
    [System.ComponentModel.Description("キャラクター / 人格")]
    CharacterPersonality,

    [System.ComponentModel.Description("コーディング特化")]
    CodingSpecialized,

    [System.ComponentModel.Description("システム設定")]
    SystemPrompt,

    [System.ComponentModel.Description("カスタム")]
    Custom
}

/// <summary>
/// Describes one stored backup snapshot; the members marked JsonIgnore are computed for display and
/// are never written to JSON.
/// </summary>
public class SnapshotMeta
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("triggerType")]
    public string TriggerType { get; set; } = Models.BackupTriggerType.Manual.GetDescription();

    [JsonPropertyName("filesCount")]
    public int FilesCount { get; set; }

    [JsonPropertyName("totalSizeBytes")]
    public long TotalSizeBytes { get; set; }

    [JsonPropertyName("relativeFilePaths")]
    public List<string> RelativeFilePaths { get; set; } = new();

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonIgnore]
    public string FormattedDate => CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

    [JsonIgnore]
    public string FormattedSize => TotalSizeBytes < 1024
        ? $"{TotalSizeBytes} B"
        : TotalSizeBytes < 1024 * 1024
            ? $"{TotalSizeBytes / 1024.0:F1} KB"
            : $"{TotalSizeBytes / (1024.0 * 1024.0):F2} MB";
}

/// <summary>
/// A prompt template kept in templates.json; Kind holds the description text of a TemplateKind.
/// </summary>
public class PromptTemplate
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("descriptionText")]
    public string DescriptionText { get; set; } = string.Empty;

    [JsonPropertyName("promptContent")]
    public string PromptContent { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = Models.TemplateKind.Custom.GetDescription();

    [JsonPropertyName("targetFileName")]
    public string TargetFileName { get; set; } = "GEMINI.md";

    [JsonPropertyName("isPresetTemplate")]
    public bool IsPresetTemplate { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
