/*
 * Runs scheduled backups on a repeating timer whose period comes from the configured
 * BackupInterval text. UpdateSchedule rebuilds the timer and must be called again after that
 * setting changes, because the timer is created only there. ScheduleChanged reports the next
 * expected run time, or null when scheduling is off, and BackupCompleted carries each scheduled
 * result.
 */
using System.Timers;
using LantaRa.Models;

namespace LantaRa.Services;

public class SchedulerService : IDisposable
{
    private readonly BackupEngine _backupEngine;
    private readonly ConfigService _configService;
    private System.Timers.Timer? _timer;

    public DateTime? NextBackupTime { get; private set; }
    public event Action<BackupResult>? BackupCompleted;
    public event Action<DateTime?>? ScheduleChanged;

    public SchedulerService(BackupEngine backupEngine, ConfigService configService)
    {
        _backupEngine = backupEngine;
        _configService = configService;
        UpdateSchedule();
    }

    public void UpdateSchedule()
    {
        // The old timer is stopped and disposed first so that two timers never fire side by side
        // after a reschedule.
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;

        var interval = EnumExtensions.FromDescription(_configService.Config.BackupInterval, BackupInterval.Hours1);
        var span = GetTimeSpanFromInterval(interval);

        // Disabled, like any member with no period, leaves no timer running, and listeners receive
        // null.
        if (span is null)
        {
            NextBackupTime = null;
            ScheduleChanged?.Invoke(null);
            return;
        }

        NextBackupTime = DateTime.Now.Add(span.Value);
        ScheduleChanged?.Invoke(NextBackupTime);

        // AutoReset makes the timer keep firing at the same period without being restarted.
        _timer = new System.Timers.Timer(span.Value.TotalMilliseconds)
        {
            AutoReset = true
        };
        _timer.Elapsed += OnTimerElapsed;
        _timer.Start();
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so both events below fire off
    /// the UI thread.
    /// </summary>
    private async void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        var result = await _backupEngine.ExecuteBackupAsync(BackupTriggerType.Scheduled);

        // The interval is read again here, so a changed setting alters the reported next time even
        // though the running timer's period stays the same until UpdateSchedule runs.
        var interval = EnumExtensions.FromDescription(_configService.Config.BackupInterval, BackupInterval.Hours1);
        var span = GetTimeSpanFromInterval(interval);
        if (span is not null)
        {
            NextBackupTime = DateTime.Now.Add(span.Value);
            ScheduleChanged?.Invoke(NextBackupTime);
        }

        BackupCompleted?.Invoke(result);
    }

    private TimeSpan? GetTimeSpanFromInterval(BackupInterval interval)
    {
        return interval switch
        {
            BackupInterval.Minutes30 => TimeSpan.FromMinutes(30),
            BackupInterval.Hours1 => TimeSpan.FromHours(1),
            BackupInterval.Hours3 => TimeSpan.FromHours(3),
            BackupInterval.Hours6 => TimeSpan.FromHours(6),
            BackupInterval.Hours12 => TimeSpan.FromHours(12),
            BackupInterval.Hours24 => TimeSpan.FromHours(24),
            _ => null
        };
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }
}
