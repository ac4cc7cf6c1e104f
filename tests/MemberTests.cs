/*
 * Runs the till's member features against the backend. Each test builds a sale through the Till
 * helpers, logs a member in, runs a task (query, recharge, points pay, refund, final pay or
 * finish), then checks the order and the balances queried again from the server. The class shares
 * one TillLogin fixture. It sits in the "backend" collection, so it never runs in parallel with
 * other tests of that collection. The two tests that change shop config or the Debug flag put the
 * old values back in a finally block.
 */
using lorverel.@global;
using lorverel.hardware.printer;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.pay;
using lorverel.module.runnable.task.refund;
using lorverel.module.shop;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// Members: member login with member discount and member price, wallet recharge by
/// scan code and its slip, points pay and its refund, and the points a member earns when the sale is finished.
/// Seed members: V0001 (tel 13900000001, discount 0.95, member price level 1), V0002 (no discount, nothing held).
/// </summary>
[Collection("backend")]
public class MemberTests : IClassFixture<TillLogin>
{
    public MemberTests(TillLogin login)
    {
        // xUnit builds a new instance for each test, so every test here starts in online mode
        // whatever an earlier test left behind.
        Global.sOfflineMode = false;
    }

    /// <summary>Cola 3.00 (member price 2.80), biscuit 8.50 (member price 7.90, takes no discount), sprite 3.00.</summary>
    static Order Cart()
    {
        // Cart returns this order and does not add lines itself, so the three scans below are
        // expected to land on it, giving 14.50 before any member rule.
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        Till.Scan(Till.Biscuit);
        Till.Scan(Till.Sprite);
        return order;
    }

    // ---- member login, member discount and member price ----

    [Fact]
    public void MemberLoginGivesMemberPriceAndDiscountUntilLogout()
    {
        var order = Cart();
        var member = Till.Member("13900000001");
        Assert.Equal("V0001", member.vip_no);

        // Member price comes first, then the 0.95 discount on lines that take it, as the per-line
        // prices below show.
        order.LoginMember(member);

        // cola 2.80 x 0.95, biscuit 7.90, sprite 3.00 x 0.95
        Assert.Equal(new[] { 2.66f, 7.9f, 2.85f }, order.pro_list.Select(p => p.GetSingleRealPrice()));
        // Member price saving: cola 3.00 to 2.80 plus biscuit 8.50 to 7.90 = 0.80.
        Assert.Equal(0.8f, order.GetPayByName("会员价").price, 2);
        // Discount on member prices: cola 2.80 x 0.05 = 0.14 plus sprite 3.00 x 0.05 = 0.15 =
        // 0.29; 14.50 - 0.80 - 0.29 = 13.41.
        Assert.Equal(0.29f, order.GetPayByName("打折").price, 2);
        Assert.Equal(13.41f, order.getUnpaidPrice(), 2);
        // a line scanned after the login gets the same (OrderManager.addPro)
        Assert.Equal(2.66f, Till.Scan(Till.Cola).GetSingleRealPrice(), 2);

        order.LogoutMenber();

        Assert.Null(order.member);
        // 17.50 is the full price of all four lines, the extra cola included: 14.50 + 3.00.
        Assert.Equal(17.5f, order.getUnpaidPrice(), 2);
        // Logging out must remove every discount-type pay line, not only reset the line prices.
        Assert.DoesNotContain(order.pay_list, p => p.type == "优惠");
    }

    [Theory]
    [InlineData("discount,vip_price", true, false, 14.5f)]  // member price only for member payments
    [InlineData("discount,vip_price", true, true, 13.41f)]  // ... and this is one
    [InlineData("discount", false, false, 14.2f)]
    [InlineData("vip_price", false, false, 13.7f)]
    [InlineData("discounted first", false, false, 12.54f)]  // a whole-order 0.8 stays; member price on top
    public void MemberPriceRules(string setting, bool onlyMemberPay, bool isMemberPay, float unpaid)
    {
        var conf = ShopConfigUtils.Get().GetShopConfig();
        var list = ShopConfigUtils.Get().GetShopConfigList();
        // The config objects are shared across tests, so the old values are saved here and
        // restored in finally even when an assert fails.
        var old = (conf.vip_discount, list.only_member_pay_apply_vip_price);
        try
        {
            // "discounted first" uses the same rule list as the first rows; only the whole-order
            // Discount(0.8) below differs.
            conf.vip_discount = setting == "discounted first" ? new List<string> { "discount", "vip_price" } : setting.Split(',').ToList();
            // The setting is stored as the strings 是 / 否 rather than a bool.
            list.only_member_pay_apply_vip_price = onlyMemberPay ? "是" : "否";
            var order = Cart();
            if (setting == "discounted first") order.Discount(0.8f);

            // Traces: 14.50 is the untouched cart; discount only 2.85 + 8.50 + 2.85 = 14.20;
            // member price only 2.80 + 7.90 + 3.00 = 13.70; after 0.8 off, 2.24 + 7.90 + 2.40 =
            // 12.54, with no 0.95 added on top.
            order.LoginMember(Till.Member("V0001"), isMemberPay);

            Assert.Equal(unpaid, order.getUnpaidPrice(), 2);
        }
        finally
        {
            (conf.vip_discount, list.only_member_pay_apply_vip_price) = old;
        }
    }

    [Fact]
    public void MemberIsFoundByTheEndOfThePhoneNumber()
    {
        // "0001" is the end of V0001's phone 13900000001; V0002 must not match the same suffix.
        var res = new DimQueryMemberTask("0001").Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.Contains(res.Data, m => m.vip_no == "V0001");
        Assert.DoesNotContain(res.Data, m => m.vip_no == "V0002");
    }

    [Theory]
    [InlineData("", "会员号不能为空")]
    [InlineData("13800009999", "会员不存在")]
    public void MemberQueryRefusals(string code, string error)
    {
        var res = Till.Query(code);

        Assert.False(res.IsSucceed);
        Assert.Equal(error, res.ErrMsg);
    }

    // ---- wallet recharge by scan code, pending then paid, and its slip ----

    [Fact]
    public void WalletRechargeByScanCodeIsPendingThenCredited()
    {
        // Balances are trimmed to two places so that the before and after values compare as equal
        // amounts.
        var before = DecimalUtils.Trim(Till.Member("V0001").wallet, 2);
        var progress = new List<string>();
        // The customer pays 95 and the wallet is credited 100, the recharge amount, not the amount
        // paid.
        var task = new MemberRechargeMicroPayTask(95m, 100m, Till.WxCode(), "V0001", null);
        task.SetListener(progress.Add);

        var res = task.Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        // The listener's first message shows the pending state was reported before the task
        // returned success.
        Assert.Equal("用户正在支付...", progress.First());
        var detail = res.Data.order_detail;
        Assert.Equal(("100.00", "95.00"), (detail.recharge_price, detail.real_price));
        Assert.Equal(before + 100, DecimalUtils.Trim(detail.vip.wallet, 2), 2);
        // Checked both in the task's own answer and in a fresh member query, so the credit is on
        // the server too.
        Assert.Equal(before + 100, DecimalUtils.Trim(Till.Member("V0001").wallet, 2), 2);

        var slip = RechargeTicketFormat.MemberRechargeOrder(res.Data);

        Assert.Contains("充值单号：" + detail.no, slip);
        Assert.Matches(@"充值金额：\s+100\.00", slip);
        Assert.Matches(@"实付金额：\s+95\.00", slip);
        // The slip masks the member name except its last character and the middle of the member
        // number.
        Assert.Contains("会员姓名：*五", slip);
        Assert.Contains("会员号：V0****01", slip);
        // A first print of the slip carries no reprint header.
        Assert.DoesNotContain("重打单", slip);
    }

    [Fact]
    public void WalletRechargeThroughTheGatewayIsCreditedAfterItsQuery() => Till.Gateway(() =>
    {
        var before = DecimalUtils.Trim(Till.Member("V0001").wallet, 2);
        // The flag changes shared state for the whole process, so the finally block below turns it
        // off again even when an assert fails.
        lorverel.util.Debug.isSyviRio = true;
        try
        {
            var res = new MemberRechargeMicroPayTask(95m, 100m, Till.WxCode(), "V0001", null).Exec();

            Assert.True(res.IsSucceed, res.ErrMsg);
            var detail = res.Data.order_detail;
            Assert.Equal("100.00", detail.recharge_price);
            Assert.Equal("微信支付", Assert.Single(detail.paydetail).pay_method);
            Assert.Equal(before + 100, DecimalUtils.Trim(Till.Member("V0001").wallet, 2), 2);
        }
        finally
        {
            lorverel.util.Debug.isSyviRio = false;
        }
    });

    [Theory]
    [InlineData("V0001", "", 0, "错误的金额:0.00")]
    [InlineData("V0001", "999999", 95, "付款码无效，请让顾客刷新付款码")]
    public void WalletRechargeRefusals(string vip, string code, int paid, string error)
    {
        // An empty code means a valid WeChat code, so the first row fails only on the zero amount
        // and the second only on the bad code.
        var res = new MemberRechargeMicroPayTask(paid, 100m, code == "" ? Till.WxCode() : code, vip, null).Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal(error, res.ErrMsg);
    }

    // ---- points pay and its refund (removing the payment line) ----

    [Fact]
    public void PointsPayDeductsPointsAndRemovingItGivesThemBack()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        order.LoginMember(Till.Member("V0001"));
        var before = Till.Member("V0001").bonus;

        var res = new BonusPayTask(order.getNo(), "V0001", 2f).Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        var pay = PayMethod.newBonusPayMethod(res.Data);
        // 2.00 yuan of points pay deducts 200 points, and the pay line comes back already paid
        // with the member's number.
        Assert.Equal(("积分支付", 2f, 200f, "V0001", true), (pay.name, pay.price, pay.deduct_bonus, pay.card_no, pay.paid));
        OrderManager.Get().AddPay(pay);
        Assert.Equal(before - 200, Till.Member("V0001").bonus);

        // Removing the paid points line must hand the points back both on the order's member and
        // on the server.
        var removed = new RefundByOrderTask(order, pay).Exec();

        Assert.True(removed.IsSucceed, removed.ErrMsg);
        Assert.DoesNotContain(pay, order.pay_list);
        Assert.Equal(before, order.member.bonus);
        Assert.Equal(before, Till.Member("V0001").bonus);
    }

    [Fact]
    public void RemovingAPointsPayTheServerRefusesSaysWhy()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Cola);
        // The server does not know this pay_no, so its refusal text is passed on after the prefix
        // and the line is kept.
        var pay = new PayMethod("积分支付", 1, 1) { pay_no = "BP-UNKNOWN" };
        OrderManager.Get().AddPay(pay);

        var res = new RefundByOrderTask(order, pay).Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal("积分退款失败：支付单不存在：BP-UNKNOWN", res.ErrMsg);
        // the refused points pay stays on the order
        Assert.Contains(pay, order.pay_list);
    }

    [Theory]
    [InlineData("V0002", 2f, "积分不足，需要200积分")]
    [InlineData("V0001", 0f, "错误的金额：0.00")]
    public void PointsPayRefusals(string vip, float price, string error)
    {
        // V0002 holds no points, so 2.00 yuan, which needs 200, is refused; a zero amount is
        // refused before any balance check.
        var res = new BonusPayTask(Till.NewSale().getNo(), vip, price).Exec();

        Assert.False(res.IsSucceed);
        Assert.Equal(error, res.ErrMsg);
    }

    // ---- points trade-in (积分换购): the order's line, deducted by FinalPayTask ----

    [Fact]
    public void BonusTradePointsAreDeductedWhenTheOrderIsPaid()
    {
        var order = Till.NewSale();
        var sprite = Till.Scan(Till.Sprite);
        order.LoginMember(Till.Member("V0001"));
        var before = order.member.bonus;
        (sprite.trade_price, sprite.trade_bonus) = (1f, 50f);
        sprite.SetUseBonus(true);
        // Recounting builds the unpaid trade pay line from the lines that use points; FinalPayTask
        // later marks it paid, sets the card and deducts the 50 points.
        order.recountDiscountPrice();
        var trade = order.getBonusTradePay();
        Assert.Equal((1f, 50f, false), (trade.price, trade.deduct_bonus, trade.paid));
        Till.Pay(order, "现金支付", order.getUnpaidPrice());

        var res = new FinalPayTask(order).Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.Equal((true, "V0001"), (trade.paid, trade.card_no));
        Assert.Equal(before - 50, Till.Member("V0001").bonus);
    }

    [Theory]
    [InlineData(2, true, 500f, 2f, 110f, 2)]  // enough points: every line
    [InlineData(2, true, 70f, 1f, 60f, 2)]    // whole lines, most points first; the sprite line is dropped
    [InlineData(3, false, 70f, 1f, 60f, 2)]   // unit by unit: 2 of 3 colas, the third split off
    public void BonusTradeSpreadsTooFewPoints(int colas, bool sprite, float bonus, float price, float deduct, int lines)
    {
        var order = Till.NewSale();
        // A member built locally with a set balance, so the spread depends only on this bonus
        // figure.
        order.LoginMember(new lorverel.module.member.model.Member { vip_no = "VX", bonus = bonus });
        var cola = Till.Scan(Till.Cola);
        cola.Num = colas;
        (cola.trade_price, cola.trade_bonus) = (0.5f, 30f);
        cola.SetUseBonus(true);
        if (sprite)
        {
            var s = Till.Scan(Till.Sprite);
            (s.trade_price, s.trade_bonus) = (1f, 50f);
            s.SetUseBonus(true);
        }

        // Row traces: 110 points covers 2 x 30 + 50. With 70 points the cola line (60) wins over
        // the sprite line (50) and 10 is left. With 3 colas, 2 units take 60 and the third is
        // split onto its own line.
        order.recountDiscountPrice();

        var trade = order.getBonusTradePay();
        Assert.Equal((price, deduct), (trade.price, trade.deduct_bonus));
        Assert.Equal(lines, order.pro_list.Count);
        Assert.Equal(deduct, order.pro_list.Where(p => p.UseBonus()).Sum(p => p.Trade_bonus));
    }

    // ---- finish order: a member's finished sale goes to VIP_PAY_RESULT ----

    [Fact]
    public void MemberSaleIsSyncedWithTheMemberAndEarnsPoints()
    {
        var order = Till.NewSale();
        Till.Scan(Till.Chocolate);
        order.LoginMember(Till.Member("V0002"));
        var before = Till.Member("V0002").bonus;
        // The chocolate sale is paid 58 in cash, which is what the points below are based on.
        Till.Pay(order, "现金支付", 58);

        var synced = Till.Synced(Till.Finish(order));

        // The member's points are posted later by a queued task, so the check waits for the
        // balance rather than reading it once.
        Assert.Equal("V0002", (string)synced["member"]?["vip_no"]);
        // one point a yuan paid, posted by the task FinishOrderTask queues
        Assert.True(Till.WaitFor(() => Till.Member("V0002").bonus == before + 58), "积分未更新");
    }
}
