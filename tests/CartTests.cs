using System.Text.Json.Nodes;
using lorverel.module.database.dbhelper;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.promotion.promotionplan;
using lorverel.module.runnable.task;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// The till as the cart tests use it: logged in once against the stand-in, an empty cart and no promotions or plans
/// before each test, products looked up the way a scan looks them up (pool first, then GET_PRODUCT_BY_BARCODE).
/// </summary>
static class CartTill
{
    /// <summary>
    /// Logs in once for the whole test run. Lazy&lt;T&gt; caches an exception thrown by its
    /// factory, so a failed login makes every later Cart() call throw that same failure instead of
    /// logging in again.
    /// </summary>
    static readonly Lazy<bool> LoggedIn = new(() =>
    {
        var r = new LoginTask("1001", "001", "123456").Exec();
        // The failure message prefers the task's exception text and falls back to its ErrMsg.
        Assert.True(r.IsSucceed, r.Exception?.ToString() ?? r.ErrMsg);
        return true;
    });

    /// <summary>
    /// Every cart test calls this first. Replace(null) empties the activity list and replace()
    /// empties the promotion plans, so discounts left by an earlier test cannot change the totals
    /// of the next one.
    /// </summary>
    public static OrderManager Cart()
    {
        // Forces the one-time login before the cart is touched.
        _ = LoggedIn.Value;
        PromotionManager.Get().Replace(null);
        PromotionUtils.get().replace(new List<PromotionPlan>());
        OrderManager.Get().Clear();
        // Returns the singleton, so the cart a test holds is the same one the tasks work on.
        return OrderManager.Get();
    }

    public static Product Pro(string code)
    {
        // the product library the login loads (one lookup a scan; the till refuses a 6th call of a URL in 5 s)
        if (!ProPool.Get().Contains(code)) new LoadProListTask().Exec();
        var r = new FindProByCodeTask(code).Exec();
        Assert.True(r.IsSucceed, r.ErrMsg);
        // Only the first match is used; a failed lookup stops the test at the assertion above.
        return r.Data.ProList[0];
    }

    /// <summary>Scans code n times, each scan a line of its own or merged, as the 叠加 setting says.</summary>
    public static OrderPro Scan(string code, int times = 1, bool merge = true)
    {
        OrderPro pro = null;
        // A fresh product lookup and a new OrderPro for each scan. The method returns the line
        // built on the last pass, or null when times is 0.
        for (int i = 0; i < times; i++) OrderManager.Get().addPro(pro = new OrderPro(Pro(code)), merge);
        return pro;
    }

    /// <summary>
    /// Builds a member by string concatenation. discount goes in as a quoted string, while
    /// priceLevel and bonus go in as bare JSON numbers.
    /// </summary>
    public static Member Member(string discount = "1", int priceLevel = 0, float bonus = 0) =>
        JsonUtils.FromJson<Member>("{\"id\":\"3001\",\"vip_no\":\"V0001\",\"name\":\"王五\",\"grade_id\":\"1\",\"discount\":\"" + discount +
                                   "\",\"price_level\":" + priceLevel + ",\"bonus\":" + bonus + "}");

    public const string Cola = "6901234567890";      // 可口可乐 3.00, member price 2.80
    public const string Sprite = "6901234567891";    // 雪碧 3.00
    public const string Water = "6901234567892";     // 矿泉水 2.00
    public const string Biscuit = "6901234567893";   // 苏打饼干 8.50, allow_discount 否
    public const string Chocolate = "6901234567894"; // 巧克力礼盒 58.00
    public const string Banana = "2000602";          // 香蕉 6.60/千克, 散称
}

/// <summary>The cart: scan into the cart, weighed goods, codeless goods, editing, deleting, hang up and fetch back, quick settle.</summary>
[Collection("backend")]
public class CartTests
{
    // ---- scan / type a code ----

    [Fact]
    public void ScannedCodesGoIntoTheCartAndTotal()
    {
        var cart = CartTill.Cart();

        CartTill.Scan(CartTill.Cola, 2);
        CartTill.Scan(CartTill.Biscuit);

        var order = cart.GetOrder();
        // Tuples are compared in order, so the lines must appear in scan order.
        Assert.Equal(new[] { ("可口可乐500ml", 2f), ("苏打饼干", 1f) }, cart.GetPros().Select(p => (p.Name, p.Num)));
        // 2 × 3.00 for the cola plus 8.50 for the biscuit gives 14.50. The order count is the sum
        // of the quantities (2 + 1 = 3), not the number of lines.
        Assert.Equal(14.5f, order.getTotalPrice());
        Assert.Equal(14.5f, order.getUnpaidPrice());
        Assert.Equal(3, order.getOrderCount());
    }

    [Fact]
    public void UnknownCodeIsRefusedAndAWordIsSearchedInThePool()
    {
        CartTill.Cart();
        // Loads the biscuit into the pool first, because the keyword search below is expected to
        // find it there.
        CartTill.Pro(CartTill.Biscuit);

        var unknown = new FindProByCodeTask("6909999999999").Exec();
        var search = new SearchProByKeywordTask("饼干").Exec();

        Assert.False(unknown.IsSucceed);
        // The message names the code that was scanned.
        Assert.Equal("未找到商品，请检查条码是否正确：6909999999999", unknown.ErrMsg);
        Assert.True(search.IsSucceed, search.ErrMsg);
        Assert.Contains(search.Data.ProList, p => p.name == "苏打饼干");
    }

    [Fact]
    public void LinesMergeOnlyWhenAskedAndNeverWithoutAProductId()
    {
        var cart = CartTill.Cart();

        CartTill.Scan(CartTill.Cola, 2, merge: false);
        CartTill.Scan(CartTill.Sprite, 2);
        // codeless (temporary) goods have no product id; CashierFragment adds them unmerged
        for (int i = 0; i < 2; i++)
            cart.addPro(new OrderPro(new Product { name = "无码商品", price = "4.5", num = "1", type = "普通", unit_name = "件" }));

        // The unmerged cola lines stay at 1 each, the merged sprite line is a single line of 2,
        // and the two codeless lines stay apart. Total: 3 + 3 + 6 + 4.5 + 4.5 = 21.
        Assert.Equal(new[] { 1f, 1f, 2f, 1f, 1f }, cart.GetPros().Select(p => p.Num));
        Assert.Equal(21f, cart.GetOrder().getTotalPrice());
    }

    // ---- weighed goods ----

    [Theory]
    [InlineData("2000602013208", 2f, 13.2f)]           // EAN-13: item 2000602, amount 13.20 -> 2 千克 at 6.60
    [InlineData("200060201320020000", 2f, 13.2f)]      // 18 digits: amount 13.20, weight 02000 g
    [InlineData("200060201400020000", 2f, 14f)]        // printed amount off the weight: the amount is kept
    public void PriceEmbeddedCodeCarriesWeightAndAmountIntoTheLine(string code, float num, float total)
    {
        var cart = CartTill.Cart();
        // Puts the base item 2000602 into the pool, so the price-embedded code can be resolved to
        // it.
        CartTill.Pro(CartTill.Banana);

        var line = CartTill.Scan(code);

        Assert.Equal("香蕉", line.Name);
        // Compared to 3 decimal places, since the weight is a float.
        Assert.Equal(num, line.Num, 3);
        Assert.Equal(code, line.Barcode);
        // The total is the amount printed in the code. In the third case that is 14.00, although 2
        // 千克 × 6.60 would give 13.20.
        Assert.Equal(total, cart.GetOrder().getTotalPrice());
        Assert.Equal(total, cart.GetOrder().getUnpaidPrice());
    }

    [Theory]
    [InlineData("千克", 1.5f)]
    [InlineData("斤", 3f)]
    [InlineData("两", 30f)]
    [InlineData("克", 1500f)]
    public void ScaleGramsBecomeTheLinesUnit(string unit, float num)
    {
        // CashierFragment.AddProduct puts the steady reading (grams) into the line this way
        Assert.True(ProductUtils.isUnitOfWeight(unit));
        // 1500 g is 1.5 千克, 3 斤 at 500 g each, 30 两 at 50 g each, or 1500 克.
        Assert.Equal(num, ProductUtils.getWeightByUnit(1500f, unit), 3);
    }

    // ---- loose goods picked by group (ProductCateInfoFragment -> CashierFragment.AddProduct) ----

    [Fact]
    public void LooseGoodsPickedByGroupTakeTheScaleWeight()
    {
        var cart = CartTill.Cart();
        CartTill.Pro(CartTill.Banana);

        Assert.True(LoadNocodeProListUtil.LoadNocodeProList());
        var fruit = ProPool.Get().GetProListByGroupId("1");
        // Group "1" is expected to hold these two items, in this order.
        Assert.Equal(new[] { "红富士苹果", "香蕉" }, fruit.Select(p => p.name));
        Assert.Equal(new[] { "红富士苹果", "西红柿" }, ProPool.Get().GetProListByGroupId("-1").Select(p => p.name)); // 常用

        // the pick, with a steady reading of 1250 g
        var product = ProPool.Get().GetProByProId(fruit[1].proid).Copy();
        // 1250 g in the banana's unit 千克 is 1.25, trimmed to 3 decimals and formatted. At 6.60 per
        // 千克 the line comes to 8.25.
        product.num = DecimalUtils.Format3(DecimalUtils.Trim(ProductUtils.getWeightByUnit(1250f, product.unit_name), 3));
        // Added unmerged, as a weighed line.
        cart.addPro(new OrderPro(product), false);

        Assert.Equal(1.25f, cart.GetPros()[0].Num);
        Assert.Equal(8.25f, cart.GetOrder().getTotalPrice());
    }

    // ---- edit a line (quantity, price, gift), delete, clear ----

    [Fact]
    public void EditedQuantityPriceAndGiftAreRecounted()
    {
        var cart = CartTill.Cart();
        var cola = CartTill.Scan(CartTill.Cola);
        var water = CartTill.Scan(CartTill.Water);
        var biscuit = CartTill.Scan(CartTill.Biscuit);
        var order = cart.GetOrder();

        cola.Num = 3;
        cart.editPro(cola);
        // 3 × 3.00 + 2.00 + 8.50 = 19.50.
        Assert.Equal(19.5f, order.getTotalPrice());

        // a bargained price (EditorProFragment): hand-changed, Price replaced
        water.IsHandChangePrice = true;
        water.Price = 1.2f;
        cart.editPro(water);
        // The water line now counts at 1.20: 9.00 + 1.20 + 8.50 = 18.70.
        Assert.Equal(18.7f, order.getTotalPrice());

        biscuit.SetGift(true);
        cart.editPro(biscuit);
        Assert.Equal(8.5f, order.GetPayByName("赠送").price);
        // The gift is booked as a 赠送 pay line of 8.50. The total stays 18.70, and the unpaid
        // amount drops to 10.20.
        Assert.Equal(10.2f, order.getUnpaidPrice());

        order.CancelGift();
        Assert.Null(order.GetPayByName("赠送"));
        // Cancelling the gift removes the pay line and the full 18.70 is unpaid again.
        Assert.Equal(18.7f, order.getUnpaidPrice());
    }

    [Fact]
    public void DeletingALineAndClearingTheCartTakeTheirDiscountsAlong()
    {
        var cart = CartTill.Cart();
        CartTill.Scan(CartTill.Cola);
        var biscuit = CartTill.Scan(CartTill.Biscuit);
        biscuit.SetGift(true);
        cart.editPro(biscuit);
        cart.GetOrder().LoginMember(CartTill.Member());

        cart.delPro(biscuit);
        Assert.Single(cart.GetPros());
        Assert.Null(cart.GetOrder().GetPayByName("赠送"));
        // Deleting the gifted line also drops its 赠送 pay, leaving only the cola's 3.00 unpaid.
        Assert.Equal(3f, cart.GetOrder().getUnpaidPrice());

        cart.Clear();
        Assert.Empty(cart.GetPros());
        Assert.Empty(cart.GetPays());
        // Clear also logs the member out.
        Assert.Null(cart.GetOrder().member);
    }

    // ---- hang up, fetch back ----

    [Fact]
    public void HungUpOrderIsStoredAndFetchedBackIntoTheCart()
    {
        var cart = CartTill.Cart();
        // Starts from an empty hang-up list, so Assert.Single below sees only this order.
        HangupOrderManager.Get().clear();
        CartTill.Scan(CartTill.Cola, 2);
        CartTill.Scan(CartTill.Chocolate);
        cart.GetOrder().LoginMember(CartTill.Member());

        // key P (CashierFragment.Hangup)
        HangupOrderManager.Get().hangUp(cart.GetOrder());
        cart.Clear();

        var staff = ShopConfigUtils.Get().GetCurStaff().no;
        // The row reaches the database some time after hangUp returns, so the test polls for it.
        WaitFor(() => DaoManager.Get().HangupOrderDao().QueryByStaffNo(staff).FirstOrDefault()?.content_json.Contains("巧克力礼盒") == true);
        // the next run of the till (another login of the staff) finds it in the database
        HangupOrderManager.SetEmpty();
        var hung = Assert.Single(HangupOrderManager.Get().getMap().Values);
        // The name counts lines, not items: two lines (3 items) give 等2件商品. The price is 2 × 3.00
        // + 58.00 = 64.
        Assert.Equal("可口可乐500ml等2件商品", hung.name);
        Assert.Equal(64f, hung.price);
        Assert.Empty(cart.GetPros());

        // HangupOrderListDialog -> CashierFragment.FetchHangupOrder
        var fetched = HangupOrderManager.Get().fetch(hung.hang_up_id);
        // The lines are re-added unmerged, so they come back just as they were hung up.
        foreach (var pro in fetched.pro_list) cart.addPro(pro, false);
        cart.GetOrder().LoginMember(fetched.member);

        Assert.Equal(0, HangupOrderManager.Get().getSize());
        Assert.Equal(new[] { ("可口可乐500ml", 2f), ("巧克力礼盒", 1f) }, cart.GetPros().Select(p => (p.Name, p.Num)));
        Assert.Equal("V0001", cart.GetOrder().member.vip_no);
        Assert.Equal(64f, cart.GetOrder().getUnpaidPrice());
    }

    [Fact]
    public void EachHangUpOfTheDayGetsTheNextNumber()
    {
        var cart = CartTill.Cart();
        HangupOrderManager.Get().clear();
        var numbers = new List<string>();
        for (int i = 0; i < 2; i++)
        {
            CartTill.Scan(CartTill.Water);
            HangupOrderManager.Get().hangUp(cart.GetOrder());
            cart.Clear();
            Thread.Sleep(1100); // hang-ups are keyed by the second
        }
        // Sorted by hang_up_id, so the numbers come out in the order of the hang-ups.
        numbers.AddRange(HangupOrderManager.Get().getMap().Values.OrderBy(h => h.hang_up_id).Select(h => h.hangup_no));
        // Cleared so that later tests start with no hang-ups.
        HangupOrderManager.Get().clear();

        // Strips the characters 第, 笔, 挂 and 单 from the ends, leaving the day's counter. Only the
        // step of 1 between the two is checked, not the starting value.
        var first = int.Parse(numbers[0].Trim('第', '笔', '挂', '单'));
        Assert.Equal(new[] { $"第{first}笔挂单", $"第{first + 1}笔挂单" }, numbers);
    }

    // ---- quick settle (QuickPayOrderRragment.OnClickConfirm: an amount booked without goods) ----

    [Fact]
    public void QuickSettleBooksAnAmountWithoutGoods()
    {
        var order = CartTill.Cart().GetOrder();
        // Stops printing a receipt when the order finishes.
        GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive = false;
        // A single paid pay line and no goods lines make up the whole order.
        order.pay_list.Add(new PayMethod { name = "微信收款码记账", price = 12.5f, paid = true });
        order.isQuickPayOrder = true;
        order.remark = "无商品记账订单";
        var no = order.getNo();

        var result = new FinishOrderTask(order).Exec();
        OrderManager.Get().Clear();

        Assert.True(result.IsSucceed, result.ErrMsg);
        JsonNode synced = null;
        WaitFor(() => (string)(synced = Stand("FastApi/historyOrderDetail", ("no", no)))["errcode"] == "0");
        var kept = synced["order"];
        Assert.Equal("无商品记账订单", (string)kept["remark"]);
        Assert.Empty(kept["prolist"].AsArray());
        Assert.Contains(kept["paymethod_list"].AsArray(), p => (string)p["name"] == "微信收款码记账" && decimal.Parse(p["price"].ToString()) == 12.5m);
    }

    // ---- promotions and member points on the cart ----

    const string Always = "\"timelimit\":{\"start_time\":1700000000,\"end_time\":4102444800,\"time_slot\":[],\"cycle_type\":\"day\"}";

    /// <summary>
    /// Each activity gets a name and the Always time limit, then the fragments are parsed, and the
    /// result replaces the whole activity list.
    /// </summary>
    static void Activities(params string[] activities) =>
        PromotionManager.Get().Replace(activities.Select(a => JsonUtils.FromJson<PromotionActivity>("{\"activity_name\":\"活动\"," + Always + "," + a + "}")).ToList());

    [Fact]
    public void LoggingOutTakesThePointsLineAlong()
    {
        var cart = CartTill.Cart();
        var order = cart.GetOrder();
        order.LoginMember(CartTill.Member(bonus: 500));
        // 2 colas at 100 points each (trade_price 2). The line is put straight into pro_list, so
        // the recount below has to be called by hand.
        var cola = new OrderPro(CartTill.Pro(CartTill.Cola)) { Num = 2, trade_bonus = 100, trade_price = 2 };
        cola.SetUseBonus(true);
        order.pro_list.Add(cola);
        order.recountDiscountPrice();
        // 2 × 100 = 200 points, within the member's 500.
        Assert.Equal(200f, order.getBonusTrade());

        order.LogoutMenber();
        order.recountDiscountPrice();

        Assert.Null(order.getBonusTradePay());
        // Without the member the points pay is gone, and the full 2 × 3.00 is unpaid.
        Assert.Equal(6f, order.getUnpaidPrice());
    }

    [Fact]
    public void AnActivityWithoutTemplateTypeLeavesTheOthersWorking()
    {
        var cart = CartTill.Cart();
        // 9102 lacks template_type. 9103 takes 50% off all goods.
        Activities("\"id\":\"9102\",\"template_id\":\"1\",\"condition_type\":\"all\"",
                   "\"id\":\"9103\",\"template_id\":\"1\",\"template_type\":\"打折促销\",\"condition_type\":\"all\",\"discount_rate\":0.5");

        CartTill.Scan(CartTill.Cola, 2);

        // Half of 2 × 3.00 is 3.00. When no 打折 pay exists, ?. gives null and the check fails
        // instead of throwing.
        Assert.Equal(3f, cart.GetOrder().GetPayByName("打折")?.price);
    }

    /// <summary>Asks the stand-in directly (checks only).</summary>
    static JsonNode Stand(string path, params (string, string)[] form)
    {
        using var http = new HttpClient();
        var res = http.PostAsync(new StubServerFixture().Host + "/" + path,
            new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).GetAwaiter().GetResult();
        return JsonNode.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Polls every 100 ms for up to the given number of seconds (10 by default). The check runs
    /// first, so a condition that already holds returns at once, and one still false after the
    /// deadline fails with "timed out".
    /// </summary>
    static void WaitFor(Func<bool> done, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(100);
        }
    }
}
