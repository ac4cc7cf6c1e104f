using System.Net.Http;
using System.Text.Json.Nodes;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.runnable.task;
using lorverel.module.shop;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>Logs in online once for the class, as the till does before the jobs below.</summary>
public sealed class FollowUpLogin
{
    public FollowUpLogin()
    {
        var result = new LoginTask("1001", "001", "123456").Exec();
        Assert.True(result.IsSucceed, result.ErrMsg);
        Assert.Equal(LoginTask.RESULT_OK, result.Data);
    }
}

/// <summary>Follow-up of the login and background jobs: offline login and the exception-order upload.</summary>
[Collection("backend")]
public class FollowUpTests : IClassFixture<FollowUpLogin>
{
    readonly StubServerFixture mServer;

    public FollowUpTests(StubServerFixture server, FollowUpLogin login) => mServer = server;

    // ---- offline login ----

    [Fact]
    public void OfflineLoginMakesItsStaffTheCurrentStaff()
    {
        // 002 has logged in online once; 001 logged in last
        Assert.Equal(LoginTask.RESULT_OK, new LoginTask("1001", "002", "888888").Exec().Data);
        Assert.Equal(LoginTask.RESULT_OK, new LoginTask("1001", "001", "123456").Exec().Data);
        try
        {
            var result = new OfflineLoginTask("1001", "002", "888888").Exec();

            Assert.True(result.IsSucceed, result.ErrMsg);
            // orders, hang-ups and logs take their staff from here
            Assert.Equal("002", ShopConfigUtils.Get().GetCurStaff()?.no);
        }
        finally
        {
            Assert.True(new OfflineLoginTask("1001", "001", "123456").Exec().IsSucceed);
        }
    }

    [Fact]
    public void OfflineLoginToAnotherShopWithoutItsDataSaysSo()
    {
        try
        {
            var result = new OfflineLoginTask("1002", "001", "123456").Exec();

            Assert.False(result.IsSucceed);
            Assert.Equal("没有当前店铺的离线数据", result.ErrMsg);
        }
        finally
        {
            Assert.True(new OfflineLoginTask("1001", "001", "123456").Exec().IsSucceed);
        }
    }

    // ---- exception orders ----

    [Fact]
    public void ExceptionUploadKeepsAPaymentOfTheSameOrderThatIsStillUnanswered()
    {
        var dao = DaoManager.Get().exceptionOrdersDao();
        dao.DeleteAll();
        var order = new Order();
        var paid = Enumerable.Range(0, 6).Select(_ => ScanPay(order.getNo())).ToList();
        var unanswered = ScanPay(order.getNo());
        foreach (var payNo in paid.Append(unanswered)) ExceptionOrdersUtils.SaveExceptionOrder(order, payNo);
        // the till refuses the 7th call of a URL within 5 s (counted afresh after 5 s): the 7th payment's query gets
        // no answer (as when the network drops), so it waits for the next poll while the six paid ones are uploaded
        Thread.Sleep(5500);

        ExceptionOrdersUtils.CheckExceptionOrderDao();

        var end = DateTime.Now.AddSeconds(10);
        while (dao.QueryAll().Any(o => paid.Contains(o.payNo)) && DateTime.Now < end) Thread.Sleep(100);
        var uploaded = Stand("FastApi/historyOrderDetail", ("no", order.getNo()))["order"]["paymethod_list"].AsArray();
        Assert.Equal(paid, uploaded.Select(p => (string)p["pay_no"]).Order());
        Assert.Equal(new[] { unanswered }, dao.QueryAll().Select(o => o.payNo));
        dao.DeleteAll();
    }

    /// <summary>A scan payment the stand-in keeps pending until it is queried (a WeChat payment code).</summary>
    string ScanPay(string orderNo) =>
        (string)Stand("FastApi/offlinePay", ("auth_code", "13" + Random.Shared.NextInt64(1000_0000_0000_0000, 9999_9999_9999_9999)),
            ("no", orderNo), ("price", "3.00"))["pay_no"];

    /// <summary>Asks the stand-in directly (setup and checks only).</summary>
    JsonNode Stand(string path, params (string, string)[] form)
    {
        using var http = new HttpClient();
        var body = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        var res = http.PostAsync(mServer.Host + "/" + path, body).GetAwaiter().GetResult();
        return JsonNode.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }
}
