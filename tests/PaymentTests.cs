/*
 * Drives the till's payment flow end to end against the backend. TillLogin logs in once per class
 * and turns off offline mode and receipt printing. The static Till helpers then chain the same
 * tasks the pay window uses: scan a barcode into OrderManager's single order, run PayTask and add
 * its payment, then run FinalPayTask and FinishOrderTask and clear the manager. Synced polls the
 * backend's order detail until the finished order arrives, and Stand posts form fields to the
 * backend directly for checks. The tests share OrderManager's one order and the global settings,
 * so each test starts with NewSale and restores in a finally block any setting it changes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using lorverel.@global;
using lorverel.module.coupon;
using lorverel.module.database.dbhelper;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.pay;
using lorverel.module.runnable.task.refund;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>Logs in online once for the class (shop 1001, staff 001), as the till does before it takes any payment.</summary>
public sealed class TillLogin
{
    /// <summary>
    /// xUnit builds this once for PaymentTests through IClassFixture, so the login runs before the
    /// first test of the class and is shared by all of them.
    /// </summary>
    public TillLogin()
    {
        var result = new LoginTask("1001", "001", "123456").Exec();
        // A failed login stops the fixture here with the server's message, rather than letting
        // every later task fail with its own error.
        Assert.True(result.IsSucceed, result.ErrMsg);
        // Set after the login so the tasks of every test go to the server instead of the offline
        // path.
        Global.sOfflineMode = false;
        // these tests print no receipts (PrintingTests does): FinishOrderTask queues none
        GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive = false;
    }
}

/// <summary>The till's steps as CashierFragment and PayWindow join them, on the OrderManager's one order.</summary>
public static class Till
{
    /// <summary>
    /// Barcodes of the seed goods; the tests below rely on Cola and Sprite at 3.00, Biscuit at 8.50
    /// with no discount allowed, and Chocolate at 58.00.
    /// </summary>
    public const string Cola = "6901234567890", Sprite = "6901234567891", Biscuit = "6901234567893", Chocolate = "6901234567894";
    /// <summary>
    /// One shared generator, so successive WxCode calls give different codes within a run.
    /// </summary>
    static readonly Random Rnd = new();

    /// <summary>An empty cart with a fresh order number.</summary>
    public static Order NewSale()
    {
        // Clearing first makes the next GetOrder hand out a new empty order with its own number.
        OrderManager.Get().Clear();
        // The returned order is the manager's live object, so lines and payments later added
        // through OrderManager show up on it.
        return OrderManager.Get().GetOrder();
    }

    /// <summary>Scan a barcode into the cart (FindProByCodeTask -> OrderPro -> OrderManager.addPro).</summary>
    public static OrderPro Scan(string code)
    {
        // The lookup is asserted before its list is indexed, so a failed lookup reports the task's
        // error message and not an index or null error.
        var found = new FindProByCodeTask(code).Exec();
        Assert.True(found.IsSucceed, found.ErrMsg);
        // Only the first product of the lookup is used, even if the code matches several.
        var pro = new OrderPro(found.Data.ProList[0]);
        OrderManager.Get().addPro(pro);
        return pro;
    }

    /// <summary>PayWindow.PrePay: PayTask, then the payment goes on the order.</summary>
    public static PayMethod Pay(Order order, string name, float price, float input = -1)
    {
        // An input below zero means the tendered amount equals the price; Pay(order, "现金支付", 64,
        // 70) tenders 70 for a payment of 64.
        var res = new PayTask(order, new PayMethod(name, price, input < 0 ? price : input)).Exec();
        Assert.True(res.IsSucceed, res.ErrMsg);
        // PayTask only returns the payment; putting it on the order is a separate step for the
        // caller, as in PrePay.
        OrderManager.Get().AddPay(res.Data);
        return res.Data;
    }

    /// <summary>PayWindow.PreFinishOrder: FinalPayTask, then FinishOrderTask, then the manager is cleared.</summary>
    public static string Finish(Order order)
    {
        // Finishing requires a fully paid order, so this checks it before any final charge is
        // made.
        Assert.True(order.isPayup());
        // FinalPayTask charges the lines still unpaid, such as shopping card lines and coupons,
        // and fails the whole finish if any is refused.
        var final = new FinalPayTask(order).Exec();
        Assert.True(final.IsSucceed, final.ErrMsg);
        // The number is read before Clear, because afterwards the manager holds a new order;
        // Synced and the DAO checks look the finished order up by this number.
        var no = order.getNo();
        var finish = new FinishOrderTask(order).Exec();
        Assert.True(finish.IsSucceed, finish.ErrMsg);
        // Clear leaves an empty cart with a new number, which CashSaleIsFinishedSyncedAndCleared
        // asserts.
        OrderManager.Get().Clear();
        return no;
    }

    /// <summary>
    /// The order as the backend keeps it (HISTORY_ORDER_DETAIL) once the asynchronous SYNC_ORDER arrived; the local copy
    /// stays in OfflineOrderDao here, as its removal waits for the UI thread.
    /// </summary>
    public static JsonNode Synced(string no)
    {
        // The local copy must already be stored, and its serialized content must hold the order
        // number.
        Assert.Contains(DaoManager.Get().OfflineOrderDao().QueryAll(), o => o.no == no && o.content.Contains(no));
        JsonNode res = null;
        // Polls every 200 ms for up to 15 s until errcode is "0"; the assignment inside the lambda
        // keeps the last response so the order can be read from it below.
        Assert.True(WaitFor(() => (string)(res = Stand("FastApi/historyOrderDetail", ("no", no)))["errcode"] == "0"), "订单未同步：" + no);
        return res["order"];
    }

    /// <summary>
    /// Throws if the order has no paymethod_list, so a missing list fails the test.
    /// </summary>
    public static IEnumerable<JsonNode> Pays(JsonNode order) => order["paymethod_list"].AsArray();

    /// <summary>Posts to the stand-in directly, as a page of the program does (checks only).</summary>
    public static JsonNode Stand(string path, params (string, string)[] form)
    {
        // A new client for each call, disposed when the method returns.
        using var http = new HttpClient();
        // Each tuple becomes one form field, so ("no", no) is sent as no=<number>.
        var body = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        // Blocks on the asynchronous post; the address is the Host of a newly built
        // StubServerFixture followed by the path.
        var res = http.PostAsync(new StubServerFixture().Host + "/" + path, body).GetAwaiter().GetResult();
        // The body is parsed as JSON, so a non-JSON answer throws instead of returning a node.
        return JsonNode.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Checks the condition every 200 ms until the deadline, then once more, so a condition that
    /// became true during the last sleep still counts.
    /// </summary>
    public static bool WaitFor(Func<bool> done, int ms = 15000)
    {
        // The sleep is the loop's step, so it runs only after a check that failed.
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(200))
            if (done()) return true;
        return done();
    }

    /// <summary>Runs body with the direct pay channel (payment gateway) signed in, as LoginWindow leaves it.</summary>
    public static void Gateway(Action body)
    {
        // The channel comes from Get and keeps its state between calls, which is why the finally
        // block resets what this method sets.
        var channel = DirectPayChannelUtils.Get();
        try
        {
            // Sets the IS_TQ_PAY flag in local data for the duration of the body.
            LocalData.Put("IS_TQ_PAY", "true");
            // LoginWindow.GetShopInfo after the gateway's QR login: signed in with the terminal number and key it gave
            (channel.IsSignSuccess, channel.deviceId, channel._BusinessSignIn) = (true, "SN-TEST", "TERMINAL-KEY-TEST");
            // Fills in the merchant, serial and firm numbers for shop 1001, as the login would
            // have done.
            channel.SetChannelInfo(new DirectPayChannelInfo { mno = "M1001", serialNo = "SN-TEST", firmNo = "333" }, "1001");
            // Checks that the signed-in state is visible through the getter before the body relies
            // on it.
            Assert.True(channel.GetIsSignSuccess());
            body();
        }
        finally
        {
            // Reset even when the body throws, so a failed gateway test does not leave later scan
            // payments on the gateway.
            LocalData.Put("IS_TQ_PAY", "");
            channel.IsSignSuccess = false;
        }
    }

    /// <summary>A WeChat payment code the stand-in has not seen yet (10-15 + 16 digits).</summary>
    public static string WxCode() => "13" + string.Concat(Enumerable.Range(0, 16).Select(_ => Rnd.Next(10)));

    /// <summary>
    /// Wraps the throttled Query and asserts success, so callers receive the Member directly.
    /// </summary>
    public static Member Member(string code)
    {
        var res = Query(code);
        Assert.True(res.IsSucceed, res.ErrMsg);
        return res.Data;
    }

    /// <summary>
    /// Start times of recent member queries, shared by all tests and guarded by locking on the
    /// queue itself.
    /// </summary>
    static readonly Queue<DateTime> sQueries = new();

    /// <summary>
    /// QueryMemberTask, kept under HttpRequester's limit of 6 calls to one URL in 5 s (a refused call restarts the
    /// window, so a refusal waits the window out once).
    /// </summary>
    public static lorverel.module.runnable.task.result.TaskResult<Member> Query(string code)
    {
        // The lock makes pruning, waiting and recording one step, so two threads cannot both see
        // room for a call.
        lock (sQueries)
        {
            while (sQueries.Count > 0 && DateTime.Now - sQueries.Peek() > TimeSpan.FromSeconds(5.2)) sQueries.Dequeue();
            // With 5 calls inside the window, sleeps until the oldest is 5.3 s old and drops it;
            // if the oldest was at t=0 and it is now t=2 s, the sleep is 3.3 s. This keeps these
            // calls one under the limit of 6.
            if (sQueries.Count >= 5) Thread.Sleep(TimeSpan.FromSeconds(5.3) - (DateTime.Now - sQueries.Dequeue()));
            // The call is recorded before it is made, so a slow call still counts from its start.
            sQueries.Enqueue(DateTime.Now);
        }
        // The task runs outside the lock, so only the bookkeeping is serialized, not the network
        // call.
        var res = new QueryMemberTask(code).Exec();
        // Only the too-frequent refusal is retried; any other result, success or failure, goes
        // back to the caller unchanged.
        if (res.ErrMsg != "请求次数太过频繁，请稍后再试") return res;
        // Waits one full window plus a margin before the single retry, whose result is returned
        // whatever it is.
        Thread.Sleep(5300);
        return new QueryMemberTask(code).Exec();
    }
}

/// <summary>
/// The pay window: cash, wallet and debt pay, scan-code pay (server and gateway) with its polling, cancel and manual
/// verify, shopping cards, coupons, whole-order discount, rounding off, removing payments, and finishing the order.
/// </summary>
[Collection("backend")]
public class PaymentTests : IClassFixture<TillLogin>
{
    /// <summary>
    /// xUnit builds a new instance for each test; offline mode is forced off again in case another
    /// test in the collection switched it on.
    /// </summary>
    public PaymentTests(TillLogin login)
    {
        Global.sOfflineMode = false;
    }

    // ---- scan, pay cash, finish, sync ----

    [Fact]
    public void CashSaleIsFinishedSyncedAndCleared()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        // The second scan of the same barcode raises the first line's quantity, which is why two
        // scans of Cola and one of Chocolate give 2 lines.
        Till.Scan(Till.Cola);
        Till.Scan(Till.Chocolate);
        Assert.Equal(2, order.pro_list.Count);
        // Two Colas at 3.00 plus one Chocolate at 58.00 make 64.00 unpaid.
        Assert.Equal(64f, order.getUnpaidPrice());
        // PayWindow keeps the change apart: 70 tendered for 64 records 64 paid and 6 change
        order.change_price = 6;
        // Only 64 of the 70 tendered counts as paid, so the order is paid up exactly and Finish
        // passes.
        Till.Pay(order, "现金支付", 64, 70);

        var no = Till.Finish(order);

        var synced = Till.Synced(no);
        // Type 0 marks an ordinary synced order, unlike the 1 of a direct gateway payment in the
        // gateway test.
        Assert.Equal(0, DaoManager.Get().OfflineOrderDao().QueryTypeByNo(no));
        Assert.Equal(("64.00", "6.00"), ((string)synced["price"], (string)synced["change_price"]));
        // Only lines of type 支付 are real payments; Single fails if cash appears twice or not at
        // all.
        var cash = Assert.Single(Till.Pays(synced), p => (string)p["type"] == "支付");
        Assert.Equal(("现金支付", 64.0), ((string)cash["name"], (double)cash["price"]));
        // The cart is empty again and carries a new number, proving Finish cleared the manager.
        Assert.Empty(OrderManager.Get().GetPros());
        Assert.NotEqual(no, OrderManager.Get().GetOrder().getNo());
    }

    [Fact]
    public void FinishedOrderCarriesTheShoppeCodeOfTheAmountPaid()
    {
        // The shop config list is changed in place, so the original code is kept and put back in
        // finally.
        var list = ShopConfigUtils.Get().GetShopConfigList();
        var old = list.shoppe_code;
        try
        {
            list.shoppe_code = "1234567";
            var order = Till.NewSale();
            Till.Scan(Till.Chocolate);
            Till.Pay(order, "现金支付", 58);

            // FinishOrderTask is run alone here, without FinalPayTask or a sync, since only the
            // code it puts on the order is checked.
            Assert.True(new FinishOrderTask(order).Exec().IsSucceed);

            // counter code + amount in fen (5 digits) + EAN-13 check digit
            Assert.Equal("1234567058009", order.shoppe_code);

            // 1160.00 needs 6 digits: no code rather than a longer one with a wrong check digit
            order = Till.NewSale();
            // Adding 19 makes 20 Chocolates at 58.00, which is 1160.00, too large for five digits
            // of fen.
            Till.Scan(Till.Chocolate).AddNum(19);
            Till.Pay(order, "现金支付", 1160);
            Assert.True(new FinishOrderTask(order).Exec().IsSucceed);
            // A null code counts as empty here.
            Assert.Empty(order.shoppe_code ?? "");
        }
        finally
        {
            list.shoppe_code = old;
            OrderManager.Get().Clear();
        }
    }

    // ---- scan the customer's code, pending then paid ----

    [Fact]
    public void ScanCodePayIsPendingThenPaid()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Sprite);
        var progress = new List<string>();
        string payNo = null;
        // The task gets the unpaid amount, a fresh payment code and the order number.
        var micro = new MicroPayTask(order.getUnpaidPrice(), Till.WxCode(), order.getNo(), false);
        // Collects every progress message; the first one shows the payment started out pending.
        micro.setListener((i, msg) => progress.Add(msg));
        // The callback hands over the pay number the server assigned, which is compared with the
        // returned payment below.
        micro.setPayNo(no => payNo = no);

        // The wrapper runs the scan pay for this order and returns the paid payment without adding
        // it to the order.
        var res = new MicroPayWrapperTask(order, "", micro).Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.Equal("用户正在支付...", progress.First());
        var pay = res.Data;
        Assert.True(pay.paid);
        Assert.Equal(("微信支付", 3f, payNo, order.getNo()), (pay.name, pay.price, pay.pay_no, pay.order_no));
        // The fee comes from the server's answer for this 3.00 payment.
        Assert.Equal(0.02f, pay.fee);
        OrderManager.Get().AddPay(pay);
        var synced = Till.Synced(Till.Finish(order));
        Assert.Contains(Till.Pays(synced), p => (string)p["pay_no"] == payNo && (string)p["name"] == "微信支付");
    }

    [Fact]
    public void GatewayScanPayIsPendingThenPaidAndSyncsAsOfflinePay() => Till.Gateway(() =>
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        var progress = new List<string>();
        // The extra argument selects the gateway channel that Gateway signed in.
        var micro = new MicroPayTask(58, Till.WxCode(), order.getNo(), false, null, "TQ");
        micro.setListener((i, msg) => progress.Add(msg));

        var res = micro.Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.Equal("用户正在支付...", progress.First());
        var pay = res.Data;
        // direct_payment 1 marks the payment as made through the gateway.
        Assert.Equal(("微信支付", 58f, 1, true), (pay.name, pay.price, pay.direct_payment, pay.paid));
        Assert.False(string.IsNullOrEmpty(pay.pay_no));
        OrderManager.Get().AddPay(pay);
        // a direct payment is flagged in OfflineOrderDao and goes through OFFLINE_PAY_SYNC_ORDER
        var no = Till.Finish(order);
        // A gateway payment stores the order with type 1, so it is synced through the path the
        // comment above names.
        Assert.Equal(1, DaoManager.Get().OfflineOrderDao().QueryTypeByNo(no));
        var synced = Till.Synced(no);
        Assert.Contains(Till.Pays(synced), p => (string)p["pay_no"] == pay.pay_no && (int)p["direct_payment"] == 1);
    });

    // ---- a scan payment the cashier confirmed by hand is synced for confirmation ----

    [Fact]
    public void ManuallyConfirmedScanPayIsSyncedForConfirmation()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        var code = Till.WxCode();
        // MicroPayDialog.ManuallyAffirm: the cashier saw the customer's paid page
        var pay = new PayMethod { name = Utils.GetPayMethodByAuthCode(code), auth_code = code, pay_no = "SP-MANUAL-" + code, order_no = order.getNo(), paid = true, price = 3 };
        // This flag on the order is what Finish copies into the local record checked below.
        order.isManuallyAffirm = true;
        OrderManager.Get().AddPay(pay);

        var no = Till.Finish(order);

        Assert.Contains(DaoManager.Get().OfflineOrderDao().QueryAll(), o => o.no == no && o.isManuallyAffirm);
        Assert.Contains(Till.Pays(Till.Synced(no)), p => (string)p["name"] == "微信支付" && (string)p["pay_no"] == pay.pay_no);
        // The backend lists the order among those waiting for confirmation.
        var waiting = Till.Stand("FastApi/getConfirmOrderList")["data"].AsArray();
        Assert.Contains(waiting, c => (string)c["order_no"] == no && (string)c["status"] == "待确认");
    }

    /// <summary>
    /// Covers an empty code, a zero amount and a code too short to be a valid payment code.
    /// </summary>
    [Theory]
    [InlineData("", 3f, "付款码不能为空")]
    [InlineData("134567890123456789", 0f, "错误的金额:0.00")]
    [InlineData("999999", 3f, "付款码无效，请让顾客刷新付款码")]
    public void ScanCodePayRefusesBadCodesAndAmounts(string code, float price, string error)
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);

        // The failure is expected from the wrapper itself, with no payment added to the order.
        var res = new MicroPayWrapperTask(order, "", new MicroPayTask(price, code, order.getNo(), false)).Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal(error, res.ErrMsg);
    }

    [Fact]
    public void ScanCodePayEndsUnpaidWhenReleasedOrTheCodeIsReused()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        var closed = new MicroPayTask(3, Till.WxCode(), order.getNo(), false);
        // Releasing before Exec makes the task end at once with the cancel message instead of
        // charging.
        closed.Release(); // the dialog was closed
        Assert.Equal("取消支付", closed.Exec().ErrMsg);

        var code = Till.WxCode();
        Assert.True(new MicroPayTask(3, code, order.getNo(), false).Exec().IsSucceed);
        // The same code used a second time is refused even though the first payment succeeded.
        var again = new MicroPayTask(3, code, order.getNo(), false).Exec();
        Assert.False(again.IsSucceed);
        Assert.Equal("付款码已使用，请让顾客刷新付款码", again.ErrMsg);
    }

    // ---- cancel a scan payment, verify a payment by its serial number ----

    [Fact]
    public void CancelledScanPayIsNeitherPaidNorVerifiable()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        string payNo = null;
        var micro = new MicroPayTask(3, Till.WxCode(), order.getNo(), false);
        // MicroPayDialog.CancelPay while the customer is still paying
        micro.setPayNo(no =>
        {
            payNo = no;
            Assert.Equal("已撤销", (string)Till.Stand("FastApi/cancelOrder", ("pay_no", no))["status"]);
        });

        var res = micro.Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal("交易已撤销", res.ErrMsg);
        // The query would keep polling a revoked payment; the listener releases it on the first
        // progress message, so it ends with the manual-cancel error.
        var query = new QueryPayOrderByFirstNoTask(payNo);
        query.setListener(msg => query.Release());
        Assert.Equal("手动取消查询", query.Exec().ErrMsg);
    }

    [Fact]
    public void PaymentMadeIsVerifiedByItsSerialNo()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Sprite);
        // first_no is the serial number that verification looks the payment up by.
        var paid = new MicroPayTask(3, Till.WxCode(), order.getNo(), false).Exec().Data;

        var res = new QueryPayOrderByFirstNoTask(paid.first_no).Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.Equal((paid.pay_no, "微信支付", 3f, true), (res.Data.pay_no, res.Data.name, res.Data.price, res.Data.paid));
        // An unknown serial number ends with a not-found message rather than a paid result.
        Assert.Equal("未查询到支付单", new QueryPayOrderByFirstNoTask("NOPAY000").Exec().ErrMsg);
    }

    // ---- wallet and debt pay, removing a payment line ----

    [Fact]
    public void WalletPayIsChargedAndRefundedWhenRemoved()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        order.LoginMember(Till.Member("V0001"));
        // Wallet values are trimmed to 2 decimals so float noise does not break the comparisons.
        var before = DecimalUtils.Trim(order.member.wallet, 2);
        var price = order.getUnpaidPrice();

        var pay = Till.Pay(order, "余额支付", price);

        Assert.Equal(("V0001", true), (pay.card_no, !string.IsNullOrEmpty(pay.pay_no)));
        // The charge is visible on the logged-in member and, next line, on a fresh query from the
        // server.
        Assert.Equal(before - price, DecimalUtils.Trim(order.member.wallet, 2), 2);
        Assert.Equal(before - price, DecimalUtils.Trim(Till.Member("V0001").wallet, 2), 2);

        // Removing a wallet payment takes the line off the order and returns the amount to the
        // wallet.
        var removed = new RefundByOrderTask(order, pay).Exec();

        Assert.True(removed.IsSucceed, removed.ErrMsg);
        Assert.DoesNotContain(pay, order.pay_list);
        Assert.Equal(before, DecimalUtils.Trim(order.member.wallet, 2), 2);
        Assert.Equal(before, DecimalUtils.Trim(Till.Member("V0001").wallet, 2), 2);
    }

    [Fact]
    public void MemberDebtIsRecordedOnTheServer()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        order.LoginMember(Till.Member("V0002"));

        var pay = Till.Pay(order, "会员挂账", 58);

        // Debt payments receive a server pay number starting with DP.
        Assert.StartsWith("DP", pay.pay_no);
        Assert.Equal(pay.pay_no, order.pay_list.Single(p => p.type == "支付").pay_no);
    }

    [Fact]
    public void MemberDebtLeavesTheWalletAsItIs()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        order.LoginMember(Till.Member("V0001"));
        var before = DecimalUtils.Trim(order.member.wallet, 2);

        Till.Pay(order, "会员挂账", 58);

        // Paying on account must not touch the wallet balance.
        Assert.Equal(before, DecimalUtils.Trim(order.member.wallet, 2), 2);
    }

    [Theory]
    [InlineData(null, "余额支付", "请先登录会员")]
    [InlineData("V0002", "余额支付", "余额不足，当前余额：0.00")]
    public void MemberPaysAreRefused(string vip, string name, string error)
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        // A null member number runs the case with no member logged in.
        if (vip != null) order.LoginMember(Till.Member(vip));

        var res = new PayTask(order, new PayMethod(name, 3, 3)).Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal(error, res.ErrMsg);
        // Other line types may be on the order; only payment lines must be absent.
        Assert.Empty(order.pay_list.Where(p => p.type == "支付"));
    }

    // ---- shopping card ----

    [Theory]
    [InlineData("9001", null, "88000001")]
    [InlineData("9009", QueryShoppingCardTask.ERROR_NOT_FOUND, "找不到或该购物卡未绑定")]
    public void ShoppingCardIsLookedUpById(string id, string errCode, string noOrError)
    {
        var res = new QueryShoppingCardTask(id).Exec();

        // A null error code marks the lookup that should succeed.
        if (errCode == null)
        {
            Assert.True(res.IsSucceed, res.ErrMsg);
            Assert.Equal(noOrError, res.Data.no);
            Assert.False(res.Data.isPreSaleStatus());
        }
        else
        {
            Assert.Equal((errCode, noOrError), (res.ErrCode, res.ErrMsg));
        }
    }

    [Fact]
    public void ShoppingCardShortOfBalanceIsTakenOffTheOrder()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        var card = new QueryShoppingCardTask("9001").Exec().Data;
        // ShoppingCardPayResultDialog adds the card lines unpaid; FinalPayTask charges them
        var line = new PayMethod("购物卡", 58, 0) { card_no = card.no, paid = false };
        OrderManager.Get().AddPay(line);
        // One over the card's gift amount guarantees the charge is short.
        var tooMuch = new PayMethod("购物卡赠送金", card.getGiftPrice() + 1, 0) { card_no = card.no, paid = false };
        // Added straight to the list, bypassing AddPay.
        order.pay_list.Add(tooMuch);

        // FinalPayTask charges the unpaid card lines and fails when one exceeds the card's
        // balance.
        var res = new FinalPayTask(order).Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal("购物卡余额不足：" + card.no, res.ErrMsg);
        // Both card lines are taken off the order after the refusal.
        Assert.DoesNotContain(line, order.pay_list);
        Assert.DoesNotContain(tooMuch, order.pay_list);
        // The card balance is unchanged, so no part of the order was charged.
        Assert.Equal(card.price, new QueryShoppingCardTask("9001").Exec().Data.price);
    }

    // ---- coupons ----

    [Fact]
    public void ScannedCouponIsVerifiedWhenTheOrderIsPaid()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        // CouponCodeDialog: QUERY_COUPON_BY_NO_CPT, CouponUtils.isEnable, then a voucher line
        var found = Till.Stand("api/CouponV2/getCouponByNoCpt", ("no", "C10002"), ("pay_price", "58"), ("order_no", order.getNo()));
        // The coupon is read from the result node of the backend's answer.
        var voucher = found["result"].Deserialize<Voucher>();
        Assert.True(CouponUtils.isEnable(voucher, order));
        // The third argument is passed as true only here; the batch test below uses the default.
        var coupon = PayMethod.newVoucherPaymethod(voucher, order.getNo(), true);
        OrderManager.Get().AddPay(coupon);
        // The 10.00 coupon leaves 58 - 10 = 48 to pay.
        Assert.Equal(48f, order.getUnpaidPrice());
        Till.Pay(order, "现金支付", 48);

        var synced = Till.Synced(Till.Finish(order));

        // The coupon line is marked paid by the finish, which verified it.
        Assert.True(coupon.paid);
        Assert.Contains(Till.Pays(synced), p => (bool)p["is_coupon"] && (string)p["card_no"] == "C10002" && (double)p["price"] == 10);
        // Querying the same coupon again is refused as already used.
        Assert.Equal("该券已使用", (string)Till.Stand("api/CouponV2/getCouponByNoCpt", ("no", "C10002"))["errmsg"]);
    }

    [Fact]
    public void MemberCouponsAreVerifiedInOneBatchAndAFailedOneIsNamed()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        var good = PayMethod.newVoucherPaymethod(new Voucher { id = "801", no = "C10001", name = "满30减5", price = "5" }, order.getNo());
        var bad = PayMethod.newVoucherPaymethod(new Voucher { id = "899", no = "C19999", name = "失效券", price = "1" }, order.getNo());
        // Both coupons are put on the list directly, unpaid, so FinalPayTask must verify them.
        order.pay_list.Add(good);
        order.pay_list.Add(bad);

        var res = new FinalPayTask(order).Exec();

        Assert.False(res.IsSucceed);
        // The failure message is the number of the coupon that was refused.
        Assert.Equal("C19999", res.ErrMsg);
        // The good coupon stays verified even though the batch failed.
        Assert.True(good.paid);
        Assert.False(bad.paid);
    }

    [Theory]
    [InlineData("status", "已使用", "该券已使用")]
    [InlineData("week_days", "other", "该券在当前时间不可用")]
    [InlineData("allow_other_discount", "否", "该券不与它优惠共享")]
    [InlineData("limit", "100", "不满足优惠门槛100元")]
    [InlineData("week_days", "today", null)]
    public void CouponRules(string field, string value, string error)
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        // The discount line makes a coupon that refuses other discounts fail.
        order.Discount(0.9f); // a 打折 line of 5.80 is on the order
        // Monday is 1 and Sunday 7
        var today = ((int)DateTime.Now.DayOfWeek + 6) % 7 + 1;
        // Unused, no threshold and no weekday limit: this base voucher passes until one field is
        // changed.
        var v = new Voucher { no = "X1", name = "券", price = "10", limit = "0", status = "未使用" };
        switch (field)
        {
            case "status": v.status = value; break;
            // "other" picks the next weekday: on a Sunday today is 7 and 7 % 7 + 1 gives 1.
            case "week_days": v.week_days = value == "today" ? today.ToString() : (today % 7 + 1).ToString(); break;
            case "allow_other_discount": v.allow_other_discount = value; break;
            case "limit": v.limit = value; break;
        }

        // Record.Exception returns null when the check passes, so a null expected error means the
        // coupon is usable.
        var ex = Record.Exception(() => CouponUtils.isEnable(v, order));

        Assert.Equal(error, ex?.Message);
    }

    [Fact]
    public void CouponIsCappedAtTheUnpaidAmountAndTheBestOneIsPicked()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola); // 3.00
        var big = new Voucher { no = "B", price = "20", limit = "0", status = "未使用" };
        var used = new Voucher { no = "U", price = "50", limit = "0", status = "已使用" };
        var small = new Voucher { no = "S", price = "2", limit = "0", status = "未使用" };

        // The used voucher is skipped, and the 20.00 voucher is picked and capped in place.
        var best = CouponUtils.GetBestOne(new List<Voucher> { small, used, big }, order);

        Assert.Same(big, best);
        // The picked voucher's own price was lowered to the 3.00 unpaid, so GetBestOne changes the
        // voucher it returns.
        Assert.Equal(3f, DecimalUtils.Trim(big.price, 2));
    }

    [Fact]
    public void CouponIsCappedAtTheGoodsOutsideItsSingleExcludedCategory()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);      // 3.00, category 111
        Till.Scan(Till.Chocolate); // 58.00, category 121
        var v = new Voucher { no = "E", price = "20", limit = "0", status = "未使用", except_cate_id = "121" };

        // Chocolate's category is excluded, so only Cola's 3.00 counts.
        Assert.True(CouponUtils.isEnable(v, order));

        Assert.Equal(3f, DecimalUtils.Trim(v.price, 2));
    }

    // ---- whole-order discount, rounding off ----

    [Fact]
    public void WholeOrderDiscountSkipsGoodsThatAllowNone()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate); // 58.00
        Till.Scan(Till.Biscuit);   // 8.50, allow_discount 否

        // The 10% comes off Chocolate only: 58 × 0.1 = 5.80, leaving 58 + 8.50 - 5.80 = 60.70.
        order.Discount(0.9f);

        Assert.Equal(5.8f, order.GetPayByName("打折").price, 2);
        Assert.Equal(60.7f, order.getUnpaidPrice(), 2);
    }

    [Theory]
    [InlineData(0, false, false, "现金支付", 57.9f, true)]   // 角: the fen go
    [InlineData(1, false, false, "", 57f, true)]            // 元: the jiao and fen go
    [InlineData(1, true, false, "", 58f, true)]             // 元, rounded: 57.95 becomes 58
    [InlineData(4, false, false, "", 50f, true)]            // 十元
    [InlineData(1, false, true, "刷码支付", 57.95f, false)]  // cash only
    [InlineData(-1, false, false, "", 57.95f, false)]       // off
    public void AutoEraseRoundsOffByTheUnit(int unit, bool round, bool onlyCash, string payName, float unpaid, bool erased)
    {
        var s = GlobalSetting.Get().CashierSetting;
        // All five erase settings are saved as one tuple and restored in finally.
        var old = (s.AutoEraseEnable, s.EraseUnit, s.EraseRound, s.EraseOnlyCash, s.EraseAfterDiscount);
        try
        {
            (s.AutoEraseEnable, s.EraseUnit, s.EraseRound, s.EraseOnlyCash, s.EraseAfterDiscount) = (true, unit, round, onlyCash, false);
            var order = Till.NewSale();
            Till.Scan(Till.Cola);
            Till.Scan(Till.Chocolate);
            // 3.00 × 0.95 = 2.85 and 58.00 × 0.95 = 55.10, so 57.95 is unpaid before rounding off.
            order.Discount(0.95f); // 2.85 + 55.10

            // AutoErase reports whether it added an erase line for the payment method named.
            Assert.Equal(erased, PayBsProxy.AutoErase(order, payName));

            Assert.Equal(unpaid, order.getUnpaidPrice(), 2);
            // An erase made by AutoErase carries is_auto; with no erase line the check reads
            // false.
            Assert.Equal(erased, order.GetPayByName("抹零")?.is_auto ?? false);
        }
        finally
        {
            (s.AutoEraseEnable, s.EraseUnit, s.EraseRound, s.EraseOnlyCash, s.EraseAfterDiscount) = old;
        }
    }

    [Fact]
    public void VoiceBroadcastStaysSilentWhenTheSettingIsOff()
    {
        var s = GlobalSetting.Get().CashierSetting;
        var old = s.IsVoiceBoradcast;
        try
        {
            s.IsVoiceBoradcast = false;
            // With the setting off the task still reports success, without speaking.
            var res = new VoiceBroadcastTask("请出示付款码").Exec();
            Assert.True(res.IsSucceed, res.ErrMsg);
        }
        finally
        {
            s.IsVoiceBoradcast = old;
        }
    }
}
