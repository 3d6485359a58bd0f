using System.Runtime.CompilerServices;
using BrariNia.ViewModels;

namespace BrariNia.Tests;

public class LoginTests
{
    [Fact]
    public void SmsCodeButtonFollowsSendingStateAndCountdown()
    {
        var login = (LoginViewModel)RuntimeHelpers.GetUninitializedObject(typeof(LoginViewModel));
        var changed = new List<string?>();
        login.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        login.IsSendingCode = true;
        login.CountdownText = "60";

        Assert.Equal(2, changed.Count(name => name == nameof(LoginViewModel.SmsCodeButtonText)));
        Assert.Equal("60", login.SmsCodeButtonText);
    }

    [Fact]
    public void SmsLoginOpensRegistrationOnlyForUnknownAccounts()
    {
        var login = (LoginViewModel)RuntimeHelpers.GetUninitializedObject(typeof(LoginViewModel));

        Assert.True(login.ShouldStartRegisterFromSmsLogin("PHONE_NOT_REGISTERED", "该手机号未注册"));
        Assert.False(login.ShouldStartRegisterFromSmsLogin("ACCOUNT_BANNED", "该账号已被封禁"));
        Assert.False(login.ShouldStartRegisterFromSmsLogin("ACCOUNT_DISABLED", "账号已禁用"));
    }
}
