/*
 * Checks SchedulerService. UpdateSchedule reads the saved interval, clears or sets NextBackupTime,
 * and raises ScheduleChanged with the new value. A timer tick runs a backup recorded with the
 * scheduled trigger and raises BackupCompleted with its result.
 */
using System.Reflection;
using LantaRa.Models;
using LantaRa.Services;

namespace LantaRa.Tests;

[Collection(HomeCollection.Name)]
public class SchedulerServiceTests : HomeTest
{
    [Fact]
    public void DisabledIntervalStopsTheScheduleAndAnotherSetsTheNextTime()
    {
        var config = new ConfigService();
        using var scheduler = new SchedulerService(new BackupEngine(config), config);
        var changes = new List<DateTime?>();
        scheduler.ScheduleChanged += changes.Add;

        // The scheduler reads the interval from ConfigService when UpdateSchedule is called, so
        // each setting is saved first.
        config.SaveConfig(new AppConfig { BackupInterval = BackupInterval.Disabled.GetDescription() });
        scheduler.UpdateSchedule();
        Assert.Null(scheduler.NextBackupTime);

        var before = DateTime.Now;
        config.SaveConfig(new AppConfig { BackupInterval = BackupInterval.Hours3.GetDescription() });
        scheduler.UpdateSchedule();
        // The next time is the update moment plus three hours, so it lies between the times taken
        // before and after the call.
        Assert.InRange(scheduler.NextBackupTime!.Value, before.AddHours(3), DateTime.Now.AddHours(3));
        // ScheduleChanged fires once per update and carries the value that NextBackupTime now
        // holds.
        Assert.Equal(new DateTime?[] { null, scheduler.NextBackupTime }, changes);
    }

    [Fact]
    public async Task ScheduledRunBacksUpAndReportsTheResult()
    {
        WriteSource("GEMINI.md", "# a");
        var config = new ConfigService();
        var engine = new BackupEngine(config);
        using var scheduler = new SchedulerService(engine, config);
        // BackupCompleted may be raised on another thread, so the test waits on a
        // TaskCompletionSource.
        var completed = new TaskCompletionSource<BackupResult>();
        scheduler.BackupCompleted += completed.SetResult;

        // The shortest interval is 30 minutes, so the timer's Elapsed handler is called directly.
        typeof(SchedulerService).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(scheduler, new object?[] { null, null });
        // The timeout makes a missing event fail the test instead of hanging it.
        var result = await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(result.IsSuccess);
        Assert.Equal("定期自動", engine.LoadHistory(config.Config.DestinationDirectory).Single().TriggerType);
    }
}
