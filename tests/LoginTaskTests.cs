using lorverel.module.database.dbhelper;
using lorverel.module.runnable.task;
using lorverel.module.shop;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>Log in online: LoginTask against the stand-in (shop 1001, staff 001 / 123456 in its seed).</summary>
[Collection("backend")]
public class LoginTaskTests
{
    [Fact]
    public void LogsInWithShopStaffAndPassword()
    {
        var result = new LoginTask("1001", "001", "123456").Exec();

        Assert.True(result.IsSucceed, result.Exception?.ToString() ?? result.ErrMsg);
        Assert.Equal(LoginTask.RESULT_OK, result.Data);
        Assert.Equal("1001", ShopConfigUtils.Get().GetShopId());
        Assert.NotEmpty(LocalData.Get("TOKEN", ""));
        // the offline login data keeps the password's MD5 only
        Assert.All(DaoManager.Get().LocalStaffInfoDao().QueryAll("1001"), info => Assert.Equal("", info.psw));
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        var result = new LoginTask("1001", "001", "654321").Exec();

        Assert.False(result.IsSucceed);
        Assert.Equal("密码错误", result.ErrMsg);
    }
}
