/*
 * FromDescription picks a member by description or by name, and returns the given default for
 * unknown text.
 */
using LantaRa.Models;

namespace LantaRa.Tests;

public class EnumExtensionsTests
{
    [Fact]
    public void FromDescriptionMatchesTheDescriptionThenTheNameElseGivesTheDefault()
    {
        Assert.Equal(NotificationMode.ErrorsOnly, EnumExtensions.FromDescription("失敗のみ通知", NotificationMode.All));
        Assert.Equal(NotificationMode.None, EnumExtensions.FromDescription("None", NotificationMode.All));
        Assert.Equal(BackupInterval.Hours1, EnumExtensions.FromDescription("毎分", BackupInterval.Hours1));
    }
}
