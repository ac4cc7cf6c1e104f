using System.Reflection;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.pay;
using lorverel.module.runnable.task.refund;
using lorverel.module.setting;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// The program's own requests (HttpRequester.PostSync with ApiClient's address, both internal) as the order and report
/// pages send them: the pages themselves are WPF.
/// </summary>
static class ReportApi
{
    static readonly Assembly Program = typeof(LocalData).Assembly;

    public static T Post<T>(string api, params (string Key, string Value)[] args) where T : new()
    {
        var client = Program.GetType("lorverel.net.ApiClient");
        var url = (string)(client.GetProperty(api)?.GetValue(null) ?? client.GetField(api).GetValue(null));
        var map = new Map<string, string>();
        foreach (var (k, v) in args) map.Put(k, v);
        var post = Program.GetType("lorverel.net.HttpRequester.HttpRequester").GetMethods()
            .First(m => m.Name == "PostSync" && m.GetParameters()[1].ParameterType == typeof(Map<string, string>));
        return (T)post.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { url, map, 10, "" });
    }

    /// <summary>Uploads a finished sale the way FinishOrderTask does (SyncOrderModel with its print data).</summary>
    public static string Sync(Order order, bool confirm = false)
    {
        order.finish_time = order.create_time = DateUtils.getTimeStampSeconds().ToString();
        var model = new SyncOrderModel(order);
        model.SetPrintData(JsonUtils.ToJson(TicketFormatV2.Format(order, Printer.getInnerPrinter())));
        var args = new List<(string, string)> { ("order_list", JsonUtils.ToJson(new List<SyncOrderModel> { model })) };
        if (confirm) args.Add(("sync_type", "confirm"));
        var res = Post<BaseResult>("SYNC_ORDER", args.ToArray());
        Assert.True(res.IsSucceed(), res.getErrMsg());
        return order.getNo();
    }

    public static OnlineOrder Detail(string no)
    {
        var res = Post<OrderDetailResult>("HISTORY_ORDER_DETAIL", ("no", no));
        Assert.True(res.IsSucceed(), res.getErrMsg());
        return res.order;
    }

    /// <summary>The REFUND request of OrderRefundDialog.OnClickReFund: the chosen goods and how the money goes back.</summary>
    public static RefundResult Refund(OnlineOrder order, List<RefundGoods> goods, List<RefundPay> pays) =>
        Post<RefundResult>("REFUND", ("no", order.no),
            ("prolist", JsonUtils.ToJson(goods.Select(g => new {
                amount = g.refundNum, g.original_price, g.price, name = g.Name, g.proid, g.unit_name, g.bar_code, id = g.Id, style_id = g.sku_no ?? "" }))),
            ("pay", JsonUtils.ToJson(pays.Where(p => p.refund_price > 0).Select(p => new { p.name, price = p.refund_price, p.type }))));
}

/// <summary>
/// Sales list, order detail and reprint, refund, void, orders awaiting payment, abandon payment (RefundByOrderTask),
/// store overview, handover report, hand over and log out, handover history and reprint, borrowed rights.
/// </summary>
[Collection("backend")]
public class OrderReportTests
{
    [Fact]
    public void SalesListAndReprintShowTheSyncedOrder()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        var no = ReportApi.Sync(NetPrinter.CashSale());

        // PipeliningFragment.LoadOrderList: today's range and the typed order number
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var search = new List<List<string>> { new() { "finish_time", "between", $"{today} 00:00:00,{today} 23:59:59" }, new() { "no", "like", $"%{no}%" } };
        var list = ReportApi.Post<OrderListResult>("GET_ORDER_LIST", ("_page", "1"), ("_search", JsonUtils.ToJson(search)));
        var row = Assert.Single(list.result.list.data);
        Assert.Equal("14.50", row.price);
        Assert.Equal("现金支付", row.pay_method);
        Assert.Equal("销售单", row.getOrderType());

        // OrderDetailDialog's reprint: the detail's stored print data, with the reprint header
        PrintManager.Get().PrintOnlineOrderByNo(no, true);
        var (_, text) = printer.Next(no);
        Assert.Contains("重打单", text);
        Assert.Contains("/可口可乐500ml", text);
        Assert.Contains("现金支付:14.50", text);
    }

    [Fact]
    public void PartRefundGivesCashBackAndPrintsTheRefundOrder()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        var order = ReportApi.Detail(ReportApi.Sync(NetPrinter.CashSale()));
        var goods = order.prolist.Select(p => new RefundGoods(p)).ToList();
        var cola = goods.Single(g => g.proid == "2001");
        cola.RefundNum = "1";                                   // 1 of the 2 bottles
        var refundPrice = DecimalUtils.Trim(cola.TotalPrice, 2);
        // cash has no pay_no: no original-way refund, the amount goes back by the chosen way (现金支付)
        Assert.DoesNotContain(order.paymethod_list, p => !string.IsNullOrEmpty(p.pay_no));

        var res = ReportApi.Refund(order, new List<RefundGoods> { cola },
            new List<RefundPay> { new() { name = "现金支付", refund_price = refundPrice, type = "支付" } });

        Assert.True(res.IsSucceed(), res.getErrMsg());
        Assert.Equal(3f, refundPrice);
        var after = ReportApi.Detail(order.no);
        Assert.Equal(1, after.has_refund);
        Assert.Equal("1", after.prolist.Single(p => p.proid == "2001").num);
        PrintManager.Get().PrintOnlineOrderByNo(res.refund_no, false, true);
        var (_, text) = printer.Next(res.refund_no);
        Assert.Contains("(退货单)", text);
        Assert.Contains("关联单号：" + order.no, text);
        Assert.Contains("可口可乐500ml/6901234567890", text.Split('\n'));
        Assert.Contains(text.Split('\n'), l => l.TrimStart().StartsWith("-1/瓶") && l.EndsWith("-3.00"));
        Assert.Contains("现金支付:-3.00", text);
        // the lines add up to what was paid back: 实收 stands once, under the cashier, not in the totals block
        Assert.Contains("实收：-3.00", text.Split('\n'));
        Assert.DoesNotContain(text.Split('\n'), l => l.StartsWith("实收：") && l.Contains("  "));
    }

    /// <summary>Refund through the payment gateway: the slip is printed from the dialog's local map (PrintTQrderByMap).</summary>
    [Fact]
    public void GatewayRefundSlipPrintsFromTheLocalMap()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        var cola = new RefundGoods(NetPrinter.Pro("2001", "可口可乐500ml", "6901234567890", "3.00", "2"));
        cola.RefundNum = "2";
        var pay = new RefundPay(new PayMethod("微信支付", 6f, 6f) { pay_no = "SP1", direct_payment = 1 }) { refund_price = 6f };
        var map = new Map<string, string> { { "no", "B0001" } };
        map.Put("refund_no", "TQ" + DateTime.Now.Ticks);
        map.Put("refund_proList", JsonUtils.ToJson(new List<RefundGoods> { cola }));
        map.Put("refund_payList", JsonUtils.ToJson(new List<RefundPay> { pay }));
        map.Put("create_time", DateUtils.GetCurFormatDate());

        PrintManager.Get().PrintTQrderByMap(map, false, true);
        var lines = printer.Next(map.Get("refund_no")).Text.Split('\n');

        Assert.Contains(lines, l => l.Trim() == "(退货单)");
        Assert.Contains("关联单号：B0001", lines);
        Assert.Contains("可口可乐500ml/6901234567890", lines);
        Assert.Contains(lines, l => l.TrimStart().StartsWith("2/瓶") && l.EndsWith("6.00"));   // the refunded quantity, positive
        Assert.Contains(lines, l => l.StartsWith("合计：") && l.EndsWith("-6.00"));
        Assert.Contains("微信支付:-6.00", lines);
    }

    [Fact]
    public void VoidedOrderAnswersWithItsRefundNumber()
    {
        NetPrinter.Login();
        var no = ReportApi.Sync(NetPrinter.CashSale());

        var scrap = ReportApi.Post<RefundResult>("ORDER_SCRAP", ("no", no));

        Assert.True(scrap.IsSucceed(), scrap.getErrMsg());
        Assert.NotEmpty(scrap.refund_no);
    }

    [Fact]
    public void OrderAwaitingPaymentIsListedAndConfirmed()
    {
        NetPrinter.Login();
        var no = ReportApi.Sync(NetPrinter.CashSale(), confirm: true);

        var list = ReportApi.Post<GetWaitGatheringOrderResult>("GET_CONFIRM_ORDER_LIST",
            ("date", DateTime.Now.ToString("yyyy-MM-dd")), ("shopId", "1001"));
        var wait = Assert.Single(list.data, o => o.order_no == no);

        Assert.True(ReportApi.Post<BaseResult>("CONFIRM_ORDER", ("confirm_id", wait.confirm_id)).IsSucceed());
    }

    /// <summary>Store overview: ShopSurveyFragment's order statistics for today's range, with a sale in it.</summary>
    [Fact]
    public void StoreOverviewReadsTodaysOrderStatistics()
    {
        NetPrinter.Login();
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        ReportApi.Sync(NetPrinter.CashSale());

        var stat = ReportApi.Post<GetBackendOrderStat>("ORDER_BACKEND_ORDER_STAT", ("shop_id", ""), ("type", "day"),
            ("_search", "[" + JsonUtils.ToJson(new List<string> { "finish_time", "between", today + " 00:00:00," + today + " 23:59:59" }) + "]"));

        Assert.True(stat.IsSucceed(), stat.getErrMsg());
        Assert.True(int.Parse(stat.result.count) >= 1);
    }

    [Fact]
    public void HandoverReportCountsTheShiftAndPrintsOnLogout()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        ReportApi.Sync(NetPrinter.CashSale());

        var report = ReportApi.Post<HandoverReportResult>("HANDOVER_REPORT");
        Assert.True(report.IsSucceed(), report.getErrMsg());
        Assert.Equal("张三", report.staff);
        Assert.Contains(report.stat_list, s => s.name == "现金支付" && DecimalUtils.Trim(s.price, 2) >= 14.5f);

        // HandoverFragment.Logout: LOGOUT with the report's number, then the handover ticket
        Assert.True(ReportApi.Post<BaseResult>("LOGOUT", ("report_no", report.report_no)).IsSucceed());
        PrintManager.Get().PrintHandoverTicket(report.print_data);
        var (_, text) = printer.Next(report.begin_time);
        Assert.Contains("交班人 张三", text);
        Assert.Contains("现金支付 ", text);

        // handover history: the shift is listed; its stored print data reprints the same ticket
        NetPrinter.Login();
        var history = ReportApi.Post<HandoverHistoryListResult>("HAND_OVER_HISTORY_LIST", ("_page", "1"));
        var done = history.result.list.data.First();
        var detail = ReportApi.Post<HandoverHistoryDetial>("HAND_OVER_REPORT_DETIAL", ("id", done.id));
        Assert.Equal(report.begin_time, detail.result.begin_time);
        PrintManager.Get().PrintHandoverTicket(JsonUtils.FromJson<List<List<string>>>(detail.result.print_data, false));
        Assert.Contains("交班人 张三", printer.Next(report.begin_time).Text);
    }

    [Fact]
    public void AbandonedWalletPaymentIsRefundedAndCreditedBack()
    {
        NetPrinter.Login();
        var member = new QueryMemberTask("V0001").Exec().Data;
        var order = NetPrinter.CashSale();
        order.pay_list.Clear();
        order.member = member;
        var wallet = DecimalUtils.Trim(member.wallet, 2);
        var pay = new PayTask(order, new PayMethod("余额支付", 5f, 5f)).Exec();
        Assert.True(pay.IsSucceed, pay.ErrMsg);
        order.pay_list.Add(pay.Data);
        var discount = PayMethod.newDiscountPaymethod(1f);
        order.pay_list.Add(discount);

        var res = new RefundByOrderTask(order, pay.Data).Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.DoesNotContain(pay.Data, order.pay_list);
        Assert.Contains(discount, order.pay_list);
        Assert.Equal(wallet, DecimalUtils.Trim(member.wallet, 2));          // 5.00 off by PayTask, back by the refund
        Assert.Equal(wallet, DecimalUtils.Trim(new QueryMemberTask("V0001").Exec().Data.wallet, 2));
    }

    [Fact]
    public void UnpaidPaymentIsOnlyDropped()
    {
        var order = new Order();
        var unpaid = new PayMethod("购物卡", 10f, 10f) { paid = false, pay_no = "NOT-CHARGED" };
        order.pay_list.Add(unpaid);

        Assert.True(new RefundByOrderTask(order, unpaid).Exec().IsSucceed);
        Assert.Empty(order.pay_list);
        Assert.False(new RefundByOrderTask(order).Exec().IsSucceed);          // nothing to refund
    }

    /// <summary>
    /// Borrowed rights (refund and gifts ask for them): ApplyForRightDialog looks the right up in the login's AUTH_LIST and the
    /// other staff up by number, then asks GET_STAFF_AUTH with that staff's password.
    /// </summary>
    [Fact]
    public void BorrowedRightIsAskedWithTheOtherStaffsPassword()
    {
        NetPrinter.Login();
        var auth = AuthManager.Get().getAuthByName("退货");
        var staff = lorverel.module.shop.ShopConfigUtils.Get().GetStaffByNo("002");

        var res = ReportApi.Post<GetAuthResult>("GET_STAFF_AUTH", ("staffId", staff.id), ("pwd", "888888"), ("module_no", auth.no));

        Assert.True(res.IsSucceed(), res.getErrMsg());
        Assert.NotNull(res.result);
    }

    /// <summary>A guarded step is allowed as the login's AUTH_LIST says, or for half an hour once the right was lent.</summary>
    [Fact]
    public void StaffRightsFollowTheAuthListAndLentRights()
    {
        NetPrinter.Login();

        Assert.False(AuthManager.Get().unable("退货"));
        Assert.True(AuthManager.Get().unable("赠品"));
        AuthManager.Get().impower("赠品");
        Assert.True(AuthManager.Get().able("赠品", false));
    }
}
