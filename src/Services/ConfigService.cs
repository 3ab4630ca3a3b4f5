/*
 * Holds the application's configuration, kept as config.json in a folder under the user's roaming
 * application data, and loads it once at construction. Other services read Config at the start of
 * each run, and SaveConfig both replaces it and writes it to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LantaRa.Models;

namespace LantaRa.Services
{
    public class ConfigService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public string AppDataDirectory { get; }
        public string ConfigFilePath { get; }
        public AppConfig Config { get; private set; }

        public ConfigService()
        {
            var roamingDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AppDataDirectory = Path.Combine(roamingDir, "JalraTiaAntigraviti_Backup");
            ConfigFilePath = Path.Combine(AppDataDirectory, "config.json");

            Config = LoadOrCreateConfig();
        }

        /// <summary>
        /// Creates the app folder when it is missing. A missing file is replaced by defaults that
        /// are written to disk. An unreadable or invalid file falls back to defaults in memory only
        /// and stays on disk until the next SaveConfig. This method does not set Config; the
        /// constructor does that.
        /// </summary>
        public AppConfig LoadOrCreateConfig()
        {
            if (!Directory.Exists(AppDataDirectory))
            {
                Directory.CreateDirectory(AppDataDirectory);
            }

            if (!File.Exists(ConfigFilePath))
            {
                var defaultConfig = CreateDefaultConfig();
                SaveConfig(defaultConfig);
                return defaultConfig;
            }

            try
            {
                var json = File.ReadAllText(ConfigFilePath);
                return JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? CreateDefaultConfig();
            }
            catch
            {
                return CreateDefaultConfig();
            }
        }

        public void SaveConfig(AppConfig config)
        {
            // Config is replaced before the write, so the in-memory settings change even if
            // writing the file throws.
            Config = config;
            var json = JsonSerializer.Serialize(config, JsonOptions);
            File.WriteAllText(ConfigFilePath, json);
        }

        private AppConfig CreateDefaultConfig()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Extensions are listed without dots, and BackupEngine adds the dot when matching; the
            // enum-based settings are stored as their description strings.
            return new AppConfig
            {
                SourceDirectories = new List<string> { Path.Combine(userProfile, ".gemini") },
                DestinationDirectory = Path.Combine(myDocs, "JalraTiaAntigraviti_Backups"),
                TargetExtensions = new List<string> { "md", "json", "pbtxt", "yaml", "yml", "txt", "proto", "pb" },
                BackupInterval = BackupInterval.Hours1.GetDescription(),
                AutoLaunchState = AutoLaunchState.Disabled.GetDescription(),
                NotificationMode = NotificationMode.All.GetDescription(),
                MaxSnapshotsLimit = 30,
                ShouldIncludeSubdirectories = true
            };
        }
    }
}
