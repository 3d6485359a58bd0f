using System.Runtime.CompilerServices;
using BrariNia.ViewModels;

namespace BrariNia.Tests;

public class ShellTests
{
    [Theory]
    [InlineData("VideoAudioChange", "vip")]
    [InlineData("LiveController", "svip")]
    [InlineData("VideoProcess", "video_day_small")]
    [InlineData("Dashboard", null)]
    public void RenewFocusesThePlanThePageNeeds(string navId, string? plan) =>
        Assert.Equal(plan, ShellViewModel.MapNavTagToRenewProduct(navId));

    [Fact]
    public void RemainingTimeReadsDaysHoursOrExpiry()
    {
        // GetUninitializedObject skips the constructor, so FormatSimpleRemaining must work with no
        // constructor-set state.
        var shell = (ShellViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ShellViewModel));
        Assert.Equal("未开通", shell.FormatSimpleRemaining(null));
        Assert.Equal("期限已到", shell.FormatSimpleRemaining(DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss")));
        // The extra 5 minutes keep the result at 2 days 3 hours even if the clock moves before the
        // check. The minutes themselves are never shown.
        Assert.Equal("2天3时", shell.FormatSimpleRemaining(DateTime.Now.AddDays(2).AddHours(3).AddMinutes(5).ToString("yyyy-MM-dd HH:mm:ss")));
    }

    [Fact]
    public void DashboardBackendStatusFollowsALanguageSwitch()
    {
        // ApplyLanguage is also checked with no constructor run. The status set in one language
        // must be re-read in the other.
        var dashboard = (DashboardViewModel)RuntimeHelpers.GetUninitializedObject(typeof(DashboardViewModel));
        dashboard.BackendStatus = "连接正常";

        dashboard.ApplyLanguage(true);

        Assert.Equal("مۇلازىمەت نورمال ئىشلەۋاتىدۇ", dashboard.BackendServiceReadyText);
    }
}
