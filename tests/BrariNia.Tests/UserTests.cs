/*
 * Tests how User reads loosely typed server JSON and how its membership properties decide status.
 * It also covers AuthService's user update and its access checks. Expiry strings come from In,
 * relative to the local clock, so the results never depend on a fixed date.
 */
using System.Text.Json;
using BrariNia.Models;
using BrariNia.Services;

namespace BrariNia.Tests;

public class UserTests
{
    /// <summary>
    /// Produces local now plus the given days in the yyyy-MM-dd HH:mm:ss form the expiry fields
    /// hold. Negative days give a past time.
    /// </summary>
    private static string In(double days) => DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Deserialization uses default options, so any name mapping and lenient token reading must
    /// come from the User type itself.
    /// </summary>
    private static User Parse(string json) => JsonSerializer.Deserialize<User>(json)!;

    [Fact]
    public void ServerJson_ReadsNumbersAndFlagsInAnyForm()
    {
        // Numbers arrive as quoted strings, bare numbers or empty strings. An empty string becomes
        // 0 for ExportLaunchLimit but null for AdminId, and snake-case keys such as admin_id are
        // read too.
        var user = Parse("""
            {"id":"12","role":"-1","hasExportPass":"1","exportLaunchLimit":"","exportLaunchUsed":3,
             "exportLaunchRemaining":"7","admin_id":"","referrer_id":"4"}
            """);

        Assert.Equal(12, user.Id);
        Assert.Equal(-1, user.Role);
        Assert.True(user.HasExportPass);
        Assert.Equal(0, user.ExportLaunchLimit);
        Assert.Equal(3, user.ExportLaunchUsed);
        Assert.Equal(7, user.ExportLaunchRemaining);
        Assert.Null(user.AdminId);
        Assert.Equal(4, user.ReferrerId);
        // The strings "true" and "1" read as true, while "0" and null read as false.
        Assert.True(Parse("""{"hasExportPass":"true"}""").HasExportPass);
        Assert.False(Parse("""{"hasExportPass":"0"}""").HasExportPass);
        Assert.False(Parse("""{"hasExportPass":null}""").HasExportPass);
    }

    [Fact]
    public void ServerJson_StringsAndLongsAcceptOtherTokens()
    {
        // With this converter a JSON number lands in a string property as its text, so 99.5
        // becomes "99.5".
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new FlexibleStringConverter() } };
        Assert.Equal("99.5", JsonSerializer.Deserialize<MembershipPriceQuote>("""{"amount":99.5}""", options)!.Amount);

        // Under default options, UpdateInfo still reads the string "1" as true and "1048576" as a
        // number.
        var update = JsonSerializer.Deserialize<UpdateInfo>("""{"mandatory":"1","fileSize":"1048576"}""")!;
        Assert.True(update.Mandatory);
        Assert.Equal(1048576, update.FileSize);
    }

    /// <summary>
    /// The key names the membership kind, and the tests use "vip", "svip" and "export_msm".
    /// </summary>
    private static Dictionary<string, MembershipPauseState> Paused(string key) => new() { [key] = new MembershipPauseState { Paused = true } };

    [Fact]
    public void Vip_CountsOnlyUnpausedFutureExpiry()
    {
        // VIP counts only when its expiry is in the future and its pause entry is not set.
        Assert.True(new User { VipExpireTime = In(3) }.IsVipActive);
        Assert.False(new User { VipExpireTime = In(-1) }.IsVipActive);
        Assert.False(new User { VipExpireTime = In(3), MembershipPauses = Paused("vip") }.IsVipActive);
    }

    [Fact]
    public void Svip_ServerFlagOverridesExpiryDate()
    {
        // An explicit isSvip false overrides a future expiry, and isSvip true counts even with no
        // date.
        Assert.False(Parse($$"""{"svipExpireTime":"{{In(3)}}","isSvip":false}""").IsSvipActive);
        Assert.True(Parse("""{"isSvip":true}""").IsSvipActive);
        Assert.True(new User { SvipExpireTime = In(3) }.IsSvipActive);
        Assert.False(new User { SvipExpireTime = In(3), MembershipPauses = Paused("svip") }.IsSvipActive);
    }

    [Fact]
    public void Trial_UsesTrialExpiryElseVipExpiry()
    {
        // Both is_trial and isTrial are accepted, and the VIP expiry is used when no trial expiry
        // is given.
        Assert.True(Parse($$"""{"is_trial":true,"trialExpireTime":"{{In(1)}}"}""").IsTrialActive);
        Assert.True(Parse($$"""{"isTrial":true,"vipExpireTime":"{{In(1)}}"}""").IsTrialActive);
        // A past trial expiry wins over a future VIP expiry. Without the trial flag, a future
        // trial expiry alone is not enough.
        Assert.False(new User { IsTrial = true, TrialExpireTime = In(-1), VipExpireTime = In(1) }.IsTrialActive);
        Assert.False(new User { TrialExpireTime = In(1) }.IsTrialActive);
    }

    [Fact]
    public void ExportPassAndVideoDayPass_FollowTheirOwnRules()
    {
        Assert.True(new User { ExportPassExpire = In(2) }.IsExportPassActive);
        Assert.False(new User { ExportPassExpire = In(2), MembershipPauses = Paused("export_msm") }.IsExportPassActive);

        // An active day-pass flag with zero downloads remaining is inactive, while the flag alone
        // with no count is active.
        Assert.False(Parse("""{"video_day_pass_active":true,"video_day_pass_downloads_remaining":0}""").IsVideoDayPassActive);
        Assert.True(Parse("""{"videoDayPassActive":true}""").IsVideoDayPassActive);
        // A positive video balance is enough for processing, but zero trial downloads with nothing
        // else is not.
        Assert.True(Parse("""{"video_balance":1.5}""").CanUseVideoProcessing);
        Assert.False(Parse("""{"trial_downloads_remaining":0}""").CanUseVideoProcessing);
    }

    [Fact]
    public void ServerUpdate_TakesTheServersExportLaunchCountEvenAtZero()
    {
        var settings = new SettingsService();
        settings.SaveSession(new Session { LoginToken = "t", User = new User { Id = 5, ExportLaunchRemaining = 2 } });
        var auth = new AuthService(null!, settings);

        // A server value of 0 must replace the stored 2 rather than be taken as absent.
        auth.UpdateUser(new User { Id = 5, ExportLaunchRemaining = 0 });

        Assert.Equal(0, auth.CurrentUser!.ExportLaunchRemaining);
    }

    [Fact]
    public void MainClientAccess_NeedsAnyActiveMembership()
    {
        // An empty user has no access, and a single active export pass is enough. An expiry 30
        // days in the past still counts as membership history.
        Assert.False(AuthService.HasActiveMainClientAccess(new User()));
        Assert.True(AuthService.HasActiveMainClientAccess(new User { ExportPassExpire = In(1) }));
        Assert.True(AuthService.HasMembershipHistory(new User { VipExpireTime = In(-30) }));
    }
}
