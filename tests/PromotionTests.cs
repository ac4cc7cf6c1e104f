/*
 * Drives the till's promotion engine end to end through xUnit: each test loads one or more
 * activities as JSON, puts items into the cart through CartTill or OrderManager, and checks the
 * discount lines, line splits, gifts, points and unpaid totals the order then reports. Load is the
 * usual entry point. It wraps a template type and a field fragment into a full activity with id
 * 9001 and replaces whatever was loaded before, so later checks of PromotionId "9001", or of
 * member data keyed by activity 9001, refer to it. The cart and PromotionManager.Get() outlive a
 * test, so Dispose resets both after each test. Order re-reads the cart's order on every access,
 * and Pay rounds a named discount line to two decimals so float comparisons match the till.
 */
using lorverel.global;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.runnable.task;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// Promotions applied as the cart changes (OrderManager.addPro -> PromotionManager.setupOrder -> the handlers
/// -> Order.recountDiscountPrice), the coupons the order earns at checkout, and the order totals (抹零, 整单打折).
/// Activities are given in the shape GET_ACTIVITY_LIST delivers them and loaded the way RefreshPromotionTask loads them.
/// </summary>
[Collection("backend")]
public class PromotionTests : IDisposable
{
    /// <summary>
    /// Default time limit, with no time slots and a daily cycle. TimeWindowOfAnActivity rebuilds
    /// this fragment, and only its "ended" case moves end_time behind the clock, so the other tests
    /// rely on this end lying ahead.
    /// </summary>
    const string Always = "\"timelimit\":{\"start_time\":1700000000,\"end_time\":4102444800,\"time_slot\":[],\"cycle_type\":\"day\"}";
    /// <summary>
    /// Product fragments are left open on purpose: callers append extra fields and the closing
    /// brace, e.g. Cola + ",\"price\":\"2.40\"}". Sprite below follows the same rule.
    /// </summary>
    const string Cola = "{\"proid\":\"2001\",\"sku_no\":\"0\",\"bar_code\":\"6901234567890\"";
    const string Sprite = "{\"proid\":\"2002\",\"sku_no\":\"0\",\"bar_code\":\"6901234567891\"";

    /// <summary>
    /// Taken from CartTill rather than built here; Dispose clears it so the next test starts with
    /// an empty cart.
    /// </summary>
    readonly OrderManager mCart = CartTill.Cart();
    /// <summary>
    /// Evaluated on each use, so it always follows whatever order the cart holds at that moment.
    /// </summary>
    Order Order => mCart.GetOrder();

    /// <summary>
    /// Runs after each test: it drops the loaded activities through Replace(null) and empties the
    /// cart, so one test's promotions or lines cannot leak into the next.
    /// </summary>
    public void Dispose()
    {
        PromotionManager.Get().Replace(null);
        mCart.Clear();
    }

    /// <summary>
    /// Builds one activity with id 9001 whose activity_name equals its template type. fields must
    /// be a bare fragment without a leading comma. timeLimit defaults to Always.
    /// </summary>
    static PromotionActivity Load(string type, string fields, string timeLimit = Always)
    {
        var activity = JsonUtils.FromJson<PromotionActivity>(
            "{\"id\":\"9001\",\"template_id\":\"1\",\"template_type\":\"" + type + "\",\"activity_name\":\"" + type + "\"," + timeLimit + "," + fields + "}");
        // Replace takes the whole list, so any activity loaded earlier is gone and only this one
        // applies.
        PromotionManager.Get().Replace(new List<PromotionActivity> { activity });
        return activity;
    }

    // the amount of a discount line as the till shows it (2 decimals)
    float Pay(string name) => DecimalUtils.Trim(Order.GetPayByName(name)?.price ?? 0f, 2);

    // ---- 打折促销 / 特价活动: rate, per-order limit, member rules, time window ----

    [Fact]
    public void DiscountAppliesUpToThePerOrderLimitAndSplitsTheRest()
    {
        // Rate 0.8 on at most 2 units per order. The activity-level 0.9 is not what the Cola lines
        // receive.
        Load("打折促销", "\"condition_type\":\"product\",\"discount_rate\":0.9,\"pro_result\":[" + Cola + ",\"discount\":\"0.8\",\"per_order_limit\":2}]");

        // 3 typed in at once, then a line the activity does not cover
        var cola = new OrderPro(CartTill.Pro(CartTill.Cola)) { Num = 3 };
        // Added as one line of 3 through addPro, so the handler has to split it into 2 units at
        // 0.8 and 1 at full price.
        mCart.addPro(cola);
        CartTill.Scan(CartTill.Water);

        // Expected lines are the split pair at 0.8, the leftover Cola unit at 1 and the Water line
        // at 1. Discount is 2 × 3.00 × 0.2 = 1.20; unpaid is 3 × 3.00 + 2.00 − 1.20 = 9.80.
        Assert.Equal(new[] { (2f, 0.8f), (1f, 1f), (1f, 1f) }, mCart.GetPros().Select(p => (p.Num, p.DiscountRate)));
        Assert.Equal(1.2f, Pay("打折"));
        Assert.Equal(9.8f, Order.getUnpaidPrice());
    }

    /// <summary>
    /// The activity names grade 1 in vip_grade_id. With no member, only "N" applies. A grade-1
    /// member passes "Y" and "C" but not "F", and "C" fails for grade 2.
    /// </summary>
    [Theory]
    [InlineData("N", null, true)]
    [InlineData("Y", null, false)]
    [InlineData("Y", "1", true)]
    [InlineData("F", "1", false)]
    [InlineData("C", "1", true)]
    [InlineData("C", "2", false)]
    public void MemberRulesOfAnActivity(string onlyVip, string memberGrade, bool applies)
    {
        Load("打折促销", "\"condition_type\":\"all\",\"discount_rate\":0.5,\"only_vip\":\"" + onlyVip + "\",\"vip_grade_id\":\"1\"");
        // A null grade leaves the order without a member.
        if (memberGrade != null)
        {
            var member = CartTill.Member();
            member.grade_id = memberGrade;
            Order.LoginMember(member);
        }

        CartTill.Scan(CartTill.Cola, 2);

        // Two Cola at 3.00 and rate 0.5 give 3.00 off when the activity applies.
        Assert.Equal(applies ? 3f : 0f, Pay("打折"));
    }

    [Theory]
    [InlineData("always", true)]
    [InlineData("ended", false)]
    [InlineData("slotNow", true)]
    [InlineData("slotLater", false)]
    [InlineData("weekToday", true)]
    [InlineData("weekOther", false)]
    [InlineData("monthToday", true)]
    [InlineData("excludedToday", false)]
    public void TimeWindowOfAnActivity(string window, bool applies)
    {
        // Every window below is built from the local clock at test start.
        var now = DateTime.Now;
        string slot = "", cycle = "day", detail = "", except = "";
        long end = 4102444800;
        switch (window)
        {
            // Sixty seconds in the past, so the activity has ended although its start time is
            // unchanged.
            case "ended": end = DateUtils.getTimeStampSeconds() - 60; break;
            // An HH:mm range from two minutes before now to two minutes after. slotLater begins
            // five minutes ahead, so the current time falls outside it.
            case "slotNow": slot = $"\"{now.AddMinutes(-2):HH:mm}-{now.AddMinutes(2):HH:mm}\""; break;
            case "slotLater": slot = $"\"{now.AddMinutes(5):HH:mm}-{now.AddMinutes(6):HH:mm}\""; break;
            // DayOfWeek counts Sunday as 0. On a Wednesday (3), weekToday gives "3" and weekOther
            // gives "4,6" from (3+1)%7 and (3+3)%7, so today is never listed.
            case "weekToday": cycle = "week"; detail = $"{(int)now.DayOfWeek}"; break;
            case "weekOther": cycle = "week"; detail = $"{((int)now.DayOfWeek + 1) % 7},{((int)now.DayOfWeek + 3) % 7}"; break;
            // Lists tomorrow's and today's day of the month, so today matches even though it is
            // not first. On the 31st this gives "1,31".
            case "monthToday": cycle = "month"; detail = $"{now.AddDays(1).Day},{now.Day}"; break;
            // expect_date holds today's date in yyyy-MM-dd, and the activity must be off for that
            // day.
            case "excludedToday": except = now.ToString("yyyy-MM-dd"); break;
        }
        // The time limit is passed whole as Load's third argument, replacing Always.
        Load("打折促销", "\"condition_type\":\"all\",\"discount_rate\":0.5",
            "\"timelimit\":{\"start_time\":1700000000,\"end_time\":" + end + ",\"time_slot\":[" + slot + "],\"cycle_type\":\"" + cycle +
            "\",\"cycle_detail\":\"" + detail + "\",\"expect_date\":\"" + except + "\"}");

        CartTill.Scan(CartTill.Cola, 2);

        Assert.Equal(applies ? 3f : 0f, Pay("打折"));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("day", false)]
    public void SpecialPriceOncePerJoinWindowOfAMember(string joinCount, bool applies)
    {
        // set_activity_join_count "" versus "day": with "day", the member's record of finishing
        // activity 9001 today blocks the special price.
        Load("特价活动", "\"condition_type\":\"product\",\"set_activity_join_count\":\"" + joinCount + "\",\"pro_result\":[" + Cola + ",\"price\":\"2.40\"}]");
        var member = CartTill.Member();
        // One join record for activity 9001, stamped with the current time.
        member.join_activity_data = JsonUtils.FromJson<List<lorverel.module.member.model.JoinActivityData>>(
            "[{\"activity_id\":\"9001\",\"finish_time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"}]");
        Order.LoginMember(member);

        CartTill.Scan(CartTill.Cola, 2);

        // When the special price applies, 2 × (3.00 − 2.40) = 1.20 off. Otherwise the line reports
        // DiscountFrom "未打折".
        Assert.Equal(applies ? 1.2f : 0f, Pay("打折"));
        Assert.Equal(applies ? "特价促销" : "未打折", mCart.GetPros()[0].DiscountFrom);
    }

    [Theory]
    [InlineData(1f, 0.6f)]
    [InlineData(0f, 0f)]
    public void DailyLimitComesFromTheMembersLeftQuantity(float left, float discount)
    {
        // With 每天, the member's remaining quantity for the activity sets the limit, which is below
        // the per_order_limit of 5 in both cases.
        Load("特价活动", "\"condition_type\":\"product\",\"limited_range_purchase\":\"每天\",\"pro_result\":[" + Cola + ",\"price\":\"2.40\",\"per_order_limit\":5}]");
        var member = CartTill.Member();
        member.activity_product_left_num = JsonUtils.FromJson<List<lorverel.module.member.model.LimitSurplus>>(
            "[{\"activity_id\":\"9001\",\"bar_code\":\"6901234567890\",\"left_num\":" + left + "}]");
        Order.LoginMember(member);

        // Two units in one line. With left 1, only one unit is priced at 2.40 (0.60 off); with
        // left 0, none is.
        mCart.addPro(new OrderPro(CartTill.Pro(CartTill.Cola)) { Num = 2 });

        Assert.Equal(discount, Pay("打折"));
        // Units past the remaining quantity stay in the cart at full price; none are removed.
        Assert.Equal(2f, mCart.GetPros().Sum(p => p.Num));
    }

    [Fact]
    public void HandPricedAndGiftLinesTakeNoPromotion()
    {
        Load("打折促销", "\"condition_type\":\"all\",\"discount_rate\":0.5");
        var cola = CartTill.Scan(CartTill.Cola);
        // Hand-priced after scanning. The recount triggered by the later Water scan must leave
        // this line at 2.00 with no discount.
        cola.IsHandChangePrice = true;
        cola.Price = 2f;
        var sprite = CartTill.Scan(CartTill.Sprite);
        // editPro passes the changed line back through the cart.
        sprite.SetGift(true);
        mCart.editPro(sprite);

        CartTill.Scan(CartTill.Water);

        // Only Water takes the 50% rate: 2.00 × 0.5 = 1.00. The Sprite gift shows 3.00 under 赠送,
        // and unpaid is 2.00 + 1.00 = 3.00.
        Assert.Equal(1f, Pay("打折"));
        Assert.Equal(3f, Pay("赠送"));
        Assert.Equal(3f, Order.getUnpaidPrice());
    }

    [Theory]
    [InlineData("", 7.54f)]              // 58.00 at 87% = 50.46
    [InlineData("去掉角和分", 8f)]      // 50.00
    [InlineData("去掉分", 7.6f)]         // 50.40
    public void DiscountedPriceRounding(string priceSet, float discount)
    {
        // active_price_set chooses how the discounted price is rounded; the InlineData notes give
        // the resulting prices.
        Load("打折促销", "\"condition_type\":\"all\",\"discount_rate\":0.87,\"active_price_set\":\"" + priceSet + "\"");

        CartTill.Scan(CartTill.Chocolate);

        Assert.Equal(discount, Pay("打折"));
    }

    [Fact]
    public void CategoryConditionTakesItsOwnRate()
    {
        // The Chocolate line takes the 0.5 of category entry 121. The Cola line is outside every
        // listed category and stays at 1 rather than taking the activity's 0.9.
        Load("打折促销", "\"condition_type\":\"category\",\"discount_rate\":0.9,\"condition_list\":[{\"id\":\"121\",\"discount_rate\":\"0.5\"}]");

        CartTill.Scan(CartTill.Cola);
        CartTill.Scan(CartTill.Chocolate);

        Assert.Equal(new[] { 1f, 0.5f }, mCart.GetPros().Select(p => p.DiscountRate));
        // 58.00 × 0.5 = 29.00 off, all from the Chocolate line.
        Assert.Equal(29f, Pay("打折"));
    }

    [Fact]
    public void ProductWithoutABrandStillTakesAProductActivityListedAfterABrandOne()
    {
        // Two activities, with the brand one listed first. Their own ids are used because Load
        // would let one replace the other.
        var brand = JsonUtils.FromJson<PromotionActivity>("{\"id\":\"9004\",\"template_id\":\"1\",\"template_type\":\"打折促销\",\"condition_type\":\"brand\"," +
            Always + ",\"discount_rate\":0.5,\"condition_list\":[{\"id\":\"81\"}]}");
        var product = JsonUtils.FromJson<PromotionActivity>("{\"id\":\"9005\",\"template_id\":\"1\",\"template_type\":\"打折促销\",\"condition_type\":\"product\"," +
            Always + ",\"discount_rate\":0.8,\"pro_result\":[" + Cola + "}]}");
        PromotionManager.Get().Replace(new List<PromotionActivity> { brand, product });

        // 可口可乐 has no brand: the brand key is passed over and the product key matches
        CartTill.Scan(CartTill.Cola);

        // 3.00 × (1 − 0.8) = 0.60 from the product activity; the brand rate of 0.5 would have
        // given 1.50.
        Assert.Equal(0.6f, Pay("打折"));
    }

    // ---- 第二件打折 / 第二件特价 ----

    [Theory]
    [InlineData(1, 0f)]
    [InlineData(2, 1.5f)]
    [InlineData(5, 3f)]
    public void SecondItemAtHalfPrice(int count, float discount)
    {
        Load("第二件打折", "\"condition_type\":\"all\",\"discount_rate\":0.5");

        // Units are counted in pairs. 2 units give one half-price unit (1.50 off); 5 give two
        // (3.00 off), with the odd unit at full price.
        CartTill.Scan(CartTill.Cola, count);

        Assert.Equal(discount, Pay("打折"));
        // The handler may split lines, but the units must still sum to what was scanned.
        Assert.Equal(count, mCart.GetPros().Sum(p => p.Num));
    }

    [Theory]
    [InlineData(1, 0f)]
    [InlineData(2, 2f)]
    [InlineData(3, 2f)]
    [InlineData(4, 4f)]
    public void SecondItemAtASpecialPrice(int count, float discount)
    {
        // For this template the special price is read from pro_condition, not pro_result.
        Load("第二件特价", "\"condition_type\":\"product\",\"pro_condition\":[" + Cola + ",\"price\":\"1.00\"}]");

        CartTill.Scan(CartTill.Cola, count);

        // Each second unit costs 1.00 instead of 3.00: 2 or 3 units give 2.00 off, and 4 units
        // give 4.00.
        Assert.Equal(discount, Pay("第二件特价"));
    }

    // ---- 满折促销 / 满件活动 / 满减活动 ----

    [Theory]
    [InlineData(2, 0f)]
    [InlineData(4, 1.8f)]   // one block of 3 at 80%, the 4th at full price
    [InlineData(6, 3.6f)]
    public void MeetCountDiscountCountsBlocksAcrossSeparateLines(int count, float discount)
    {
        // Blocks of 3 at 0.8. Count 2 reaches none; 4 reaches one block (3 × 3.00 × 0.2 = 1.80); 6
        // reaches two.
        Load("满折促销", "\"condition_type\":\"all\",\"full_fold\":[{\"count\":3,\"rate\":0.8}]");

        // every scan its own line (叠加 off)
        CartTill.Scan(CartTill.Cola, count, merge: false);

        Assert.Equal(discount, Pay("打折"));
        Assert.Equal(count, mCart.GetPros().Sum(p => p.Num));
    }

    [Fact]
    public void MeetCountDiscountLeavesAHandPricedLineOfTheItemAtItsPrice()
    {
        Load("满折促销", "\"condition_type\":\"all\",\"full_fold\":[{\"count\":3,\"rate\":0.8}]");
        // This line is hand-priced at 2.00 and must neither count toward a block nor be
        // discounted. The three later lines alone form the block worth 1.80.
        var cola = CartTill.Scan(CartTill.Cola);
        cola.IsHandChangePrice = true;
        cola.Price = 2f;

        CartTill.Scan(CartTill.Cola, 3, merge: false);

        Assert.Equal(1.8f, Pay("打折"));
    }

    [Fact]
    public void MeetCountDiscountOfACombinationPoolsItsProducts()
    {
        // Cola and Sprite are pooled into one count, with tiers of 3 at 0.8 and 5 at 0.5.
        Load("满折促销", "\"condition_type\":\"product\",\"combination\":\"1\",\"pro_condition\":[" + Cola + "}," + Sprite + "}],\"pro_result\":[" +
                         Cola + "}," + Sprite + "}],\"full_fold\":[{\"count\":3,\"rate\":0.8},{\"count\":5,\"rate\":0.5}]");

        CartTill.Scan(CartTill.Cola, 2);
        // Two pooled units reach no tier.
        Assert.Equal(0f, Pay("打折"));

        CartTill.Scan(CartTill.Sprite);
        // The Sprite makes three pooled units: 3 × 3.00 × 0.2 = 1.80, with the fifth-unit tier not
        // reached.
        Assert.Equal(1.8f, Pay("打折"));
    }

    [Fact]
    public void MeetCountDiscountOfACombinationCountsALineOnceWhateverItsResultEntries()
    {
        // Cola is listed twice in pro_result. Two units must stay below the tier of 3, which they
        // would pass if each result entry counted the line again.
        Load("满折促销", "\"condition_type\":\"product\",\"combination\":\"1\",\"pro_condition\":[" + Cola + "}],\"pro_result\":[" +
                         Cola + "}," + Cola + "}],\"full_fold\":[{\"count\":3,\"rate\":0.8}]");

        CartTill.Scan(CartTill.Cola, 2);

        Assert.Equal(0f, Pay("打折"));
    }

    [Fact]
    public void MeetCountDiscountOfACombinationNotSharedWithMembersDropsTheMemberPrice()
    {
        Load("满折促销", "\"condition_type\":\"product\",\"combination\":\"1\",\"pro_condition\":[" + Cola + "}],\"pro_result\":[" +
                         Cola + "}],\"full_fold\":[{\"count\":2,\"rate\":0.5}]");
        // Logged in before scanning, so a member price exists when the activity is applied.
        Order.LoginMember(CartTill.Member(priceLevel: 1));

        CartTill.Scan(CartTill.Cola, 2);

        // 2 x 3.00 at 50%, not 2 x 2.80 (会员价) at 50%
        Assert.Equal(3f, Order.getUnpaidPrice());
    }

    [Theory]
    [InlineData(1, 0f)]
    [InlineData(2, 11.6f)]   // 2 x 58.00 reach 100.00: both at 90%
    public void MeetAmountDiscountNeedsTheAmountOfOneItem(int count, float discount)
    {
        // rule_type full_amount reads amount instead of count. The scanned amount must reach 100
        // before the 0.9 rate applies.
        Load("满折促销", "\"condition_type\":\"all\",\"rule_type\":\"full_amount\",\"full_fold\":[{\"amount\":100,\"rate\":0.9}]");

        CartTill.Scan(CartTill.Chocolate, count);

        Assert.Equal(discount, Pay("打折"));
    }

    [Theory]
    [InlineData(1, 0f)]
    [InlineData(5, 2f)]     // 2 whole blocks of 2 at 2.50, the 5th at 3.00
    public void MeetCountReduceInWholeBlocks(int count, float reduce)
    {
        // per_order_limit 2 is the block size, and each unit in a whole block is priced at 2.50.
        // With 5 units, 2 blocks × 2 × 0.50 = 2.00 off and 15.00 − 2.00 to pay.
        Load("满件活动", "\"condition_type\":\"product\",\"pro_result\":[" + Cola + ",\"price\":\"2.50\",\"per_order_limit\":2}]");

        CartTill.Scan(CartTill.Cola, count);

        Assert.Equal(reduce, Pay("阶梯优惠"));
        Assert.Equal(count * 3f - reduce, Order.getUnpaidPrice());
    }

    [Theory]
    [InlineData(CartTill.Cola, 1, 0f)]
    [InlineData(CartTill.Chocolate, 1, 5f)]
    [InlineData(CartTill.Chocolate, 2, 15f)]
    public void MeetPriceReduceTakesTheHighestTierReached(string code, int count, float reduce)
    {
        // full_fold as the handler reads it: count = the amount to reach, rate = the amount taken off
        Load("满减活动", "\"condition_type\":\"all\",\"full_fold\":[{\"count\":50,\"rate\":5},{\"count\":100,\"rate\":15}]");

        // One Cola (3.00) reaches no tier. One Chocolate (58.00) passes 50 for 5 off. Two reach
        // 116.00, past 100, for 15 off, with the lower tier not added on top.
        CartTill.Scan(code, count);

        Assert.Equal(reduce, Pay("满减优惠"));
        // Both sides go through a two-decimal trim, so the comparison is on till-rounded values.
        Assert.Equal(DecimalUtils.Trim(Order.getTotalPrice() - reduce, 2), Order.getUnpaidPrice());
    }

    [Fact]
    public void MeetPriceReduceOfConditionProductsCountsOnlyThem()
    {
        Load("满减活动", "\"condition_type\":\"product\",\"pro_condition\":[{\"proid\":\"2005\",\"sku_no\":\"0\",\"bar_code\":\"6901234567894\"}]," +
                         "\"full_fold\":[{\"count\":50,\"rate\":5}]");

        // Twenty Cola amount to 60.00 but count for nothing, since only the listed condition
        // product's amount is summed.
        CartTill.Scan(CartTill.Cola, 20);
        Assert.Equal(0f, Pay("满减优惠"));

        CartTill.Scan(CartTill.Chocolate);
        // The Chocolate alone, at 58.00, passes 50 and gives 5.00 off.
        Assert.Equal(5f, Pay("满减优惠"));
    }

    // ---- 量贩特价 / 超量特价 ----

    [Theory]
    [InlineData(2, 0f)]
    [InlineData(3, 1.5f)]
    [InlineData(7, 7f)]
    public void MassRetailTakesTheLargestTierReached(int count, float diff)
    {
        Load("量贩特价", "\"condition_type\":\"product\",\"pro_condition\":[" + Cola + ",\"num\":3,\"price\":\"2.50\"}," + Cola + ",\"num\":6,\"price\":\"2.00\"}]");

        // 3 units reach the 2.50 tier: 3 × 0.50 = 1.50. 7 units reach the tier of 6, and all 7
        // take 2.00: 7 × 1.00 = 7.00.
        CartTill.Scan(CartTill.Cola, count);

        Assert.Equal(diff, Pay("量贩特价"));
    }

    [Theory]
    [InlineData("exceed", 2, 0f)]
    [InlineData("exceed", 3, 1f)]
    [InlineData("all", 3, 3f)]
    public void ExtraSpecialPriceBeyondTheNeededQuantity(string method, int count, float diff)
    {
        // "exceed" prices only the units past need_num 2 at 2.0; "all" prices every unit once
        // need_num is reached. With 3 units this gives 1.00 and 3.00 off.
        Load("超量特价", "\"condition_type\":\"product\",\"special_price_method\":\"" + method + "\",\"pro_result\":[" + Cola + ",\"need_num\":2,\"special_price\":2.0}]");

        CartTill.Scan(CartTill.Cola, count);

        Assert.Equal(diff, Pay("超量特价"));
        Assert.Equal(count, mCart.GetPros().Sum(p => p.Num));
    }

    // ---- 组合活动 / 组合特价活动 ----

    [Theory]
    [InlineData("0", 1, 0f)]
    [InlineData("0", 2, 2f)]
    [InlineData("1", 2, 1f)]
    public void ComboAtAFixedPriceUpToTheLimit(string limit, int sets, float reduce)
    {
        Load("组合活动", "\"condition_type\":\"product\",\"combinate_limit_count\":\"" + limit + "\",\"combinate_list\":[{\"combination_id\":\"1\"," +
                         "\"combination_name\":\"可乐雪碧\",\"combination_count\":\"2\",\"combination_price\":\"5.00\",\"product_list\":[" + Cola + "}," + Sprite + "}]}]");

        // With sets 1, only a Cola is scanned, so the pair is incomplete and nothing comes off.
        // With sets 2, two of each are scanned for 12.00, and each pair at 5.00 saves 1.00.
        CartTill.Scan(CartTill.Cola, sets);
        if (sets > 1) CartTill.Scan(CartTill.Sprite, sets);

        Assert.Equal(reduce, Pay("组合优惠"));
        // With limit "1", only one pair counts: 1.00 off and 11.00 to pay. With "0", both pairs
        // count: 2.00 off and 10.00 to pay.
        Assert.Equal(sets * (sets > 1 ? 6f : 3f) - reduce, Order.getUnpaidPrice());
    }

    [Fact]
    public void SpecialComboNeedsEveryTeam()
    {
        Load("组合特价活动", "\"condition_type\":\"product\",\"product_list\":[" + Cola + ",\"team\":\"A\",\"need_num\":1,\"special_price\":2.0}," +
                             Sprite + ",\"team\":\"B\",\"need_num\":1,\"special_price\":2.5}]");

        // Team B is still missing, so nothing comes off.
        CartTill.Scan(CartTill.Cola);
        Assert.Equal(0f, Pay("组合特价"));

        CartTill.Scan(CartTill.Sprite);
        // Both teams are present: Cola 3.00 → 2.00 and Sprite 3.00 → 2.50, giving 1.50 off and
        // 4.50 to pay.
        Assert.Equal(1.5f, Pay("组合特价"));
        Assert.Equal(4.5f, Order.getUnpaidPrice());
    }

    // ---- 搭赠促销 ----

    [Fact]
    public void BuyTwoGetAnotherProductFree()
    {
        CartTill.Pro(CartTill.Sprite);
        Load("搭赠促销", "\"condition_type\":\"product\",\"pro_condition\":[" + Cola + ",\"num\":2,\"group_id\":\"1\"}],\"pro_result\":[" + Sprite + ",\"num\":1,\"group_id\":\"1\"}]");

        CartTill.Scan(CartTill.Cola);
        // One Cola is short of num 2.
        Assert.Empty(mCart.GetGiftPros());

        CartTill.Scan(CartTill.Cola);
        var gift = Assert.Single(mCart.GetGiftPros());
        Assert.Equal(("雪碧500ml", 1f, true), (gift.Name, gift.Num, gift.IsGift));
        // Only the two Cola are paid, 6.00; the gift line adds nothing.
        Assert.Equal(6f, Order.getUnpaidPrice());
    }

    [Fact]
    public void AColaGivenByHandDoesNotCountTowardBuyTwoGetAGift()
    {
        CartTill.Pro(CartTill.Sprite);
        Load("搭赠促销", "\"condition_type\":\"product\",\"pro_condition\":[" + Cola + ",\"num\":2,\"group_id\":\"1\"}],\"pro_result\":[" + Sprite + ",\"num\":1,\"group_id\":\"1\"}]");
        // The first Cola becomes a hand-made gift before the second is scanned as its own line,
        // leaving one paid Cola, short of the 2 needed.
        var given = CartTill.Scan(CartTill.Cola);
        given.SetGift(true);
        mCart.editPro(given);

        CartTill.Scan(CartTill.Cola, 1, false);

        Assert.Empty(mCart.GetGiftPros());
        // The hand gift keeps its own origin and no promotion id, so the activity never claimed
        // it.
        Assert.Equal(("普通赠送", ""), (given.GiftFrom, given.PromotionId ?? ""));
    }

    [Fact]
    public void BuyTwoOfACategoryGroupGetAGift()
    {
        CartTill.Pro(CartTill.Sprite);
        // category 111 with its group 111, 112 (碳酸饮料, 饮用水): any two of them
        Load("搭赠促销", "\"condition_type\":\"category\",\"condition_list\":[{\"id\":\"111\",\"per_order_limit\":2,\"subset_cat_ids\":[\"111\",\"112\"]}]," +
                         "\"pro_result\":[" + Sprite + ",\"num\":1,\"group_id\":\"1\"}]");

        CartTill.Scan(CartTill.Cola);
        // The Biscuit is outside the 111/112 group and adds nothing, so one qualifying unit is
        // still short.
        CartTill.Scan(CartTill.Biscuit);
        Assert.Empty(mCart.GetGiftPros());

        CartTill.Scan(CartTill.Water);
        var gift = Assert.Single(mCart.GetGiftPros());
        Assert.Equal(("雪碧500ml", 1f), (gift.Name, gift.Num));
        // The two qualifying lines carry Load's id 9001; the Biscuit line does not.
        Assert.Equal(new[] { "可口可乐500ml", "矿泉水550ml" }, mCart.GetPros().Where(p => p.PromotionId == "9001").Select(p => p.Name));
    }

    [Fact]
    public void BuyTwoGetOneOfTheSameFree()
    {
        Load("搭赠促销", "\"condition_type\":\"product\",\"pro_condition\":[" + Cola + ",\"num\":2,\"group_id\":\"1\"}],\"pro_result\":[" + Cola + ",\"num\":1,\"group_id\":\"1\"}]");

        // Of three Cola, two qualify and the third becomes the gift. That shows 3.00 under 赠送 and
        // leaves 6.00 to pay.
        CartTill.Scan(CartTill.Cola, 3);

        Assert.Equal(1, mCart.GetPros().Count(p => p.IsGift));
        Assert.Equal(3f, Pay("赠送"));
        Assert.Equal(6f, Order.getUnpaidPrice());
    }

    [Fact]
    public void ALineOfTheGiftProductLargerThanTheGiftStaysPaid()
    {
        CartTill.Pro(CartTill.Sprite);
        Load("搭赠促销", "\"condition_type\":\"product\",\"pro_condition\":[" + Cola + ",\"num\":2,\"group_id\":\"1\"}],\"pro_result\":[" + Sprite + ",\"num\":1,\"group_id\":\"1\"}]");

        // Sprite is scanned first as a paid line of 3. The gift must come as a separate line of 1,
        // not by turning units of that line into gifts, so unpaid is 9.00 + 6.00 = 15.00.
        CartTill.Scan(CartTill.Sprite, 3);
        CartTill.Scan(CartTill.Cola, 2);

        Assert.Equal(1f, Assert.Single(mCart.GetGiftPros()).Num);
        Assert.DoesNotContain(mCart.GetPros(), p => p.IsGift);
        Assert.Equal(15f, Order.getUnpaidPrice());
    }

    [Fact]
    public void WeighedLineOfACategoryGroupKeepsItsWeight()
    {
        CartTill.Pro(CartTill.Sprite);
        Load("搭赠促销", "\"condition_type\":\"category\",\"condition_list\":[{\"id\":\"131\",\"per_order_limit\":2,\"subset_cat_ids\":[\"131\"]}]," +
                         "\"pro_result\":[" + Sprite + ",\"num\":1,\"group_id\":\"1\"}]");
        var banana = CartTill.Pro(CartTill.Banana);
        // num is a string on the product; 2.5 makes a single weighed line.
        banana.num = "2.5";

        // Added as one line. Its 2.5 units reach the count of 2 with no second line in the cart.
        mCart.addPro(new OrderPro(banana), false);

        Assert.Single(mCart.GetGiftPros());
        Assert.Equal(2.5f, mCart.GetPros().Sum(p => p.Num));
        // The weight is not rounded or split, and the Sprite gift adds nothing to pay.
        Assert.Equal(16.5f, Order.getUnpaidPrice());
    }

    // ---- 积分换购 ----

    [Theory]
    [InlineData(500f, 4f, 200f)]
    [InlineData(150f, 2f, 100f)]   // the points cover one of the two
    [InlineData(50f, 0f, 0f)]
    public void BonusTradeNeedsTheMembersPoints(float bonus, float price, float points)
    {
        // Each traded unit costs 1.00 plus 100 points.
        Load("积分换购", "\"condition_type\":\"product\",\"pro_result\":[" + Cola + ",\"price\":\"1.00\",\"bonus\":\"100\"}]");
        Order.LoginMember(CartTill.Member(bonus: bonus));

        CartTill.Scan(CartTill.Cola, 2);

        // 500 points cover both units, 2 × (3.00 − 1.00) = 4.00 off for 200 points. 150 points
        // cover one unit; 50 cover none.
        Assert.Equal(price, Pay("积分换购"));
        Assert.Equal(points, Order.getBonusTrade());
    }

    [Theory]
    [InlineData("", 11.6f, 116f)]            // 58.00 at 1 - 0.2 = 46.40: 11.60 off for 116 points
    [InlineData("去掉角和分", 11f, 116f)]    // 47.00: the points stay
    public void BonusTradeOnAllGoodsByRate(string priceSet, float price, float points)
    {
        // Rate 0.2 off, with 10 points needed per yuan taken off.
        Load("积分换购", "\"condition_type\":\"all\",\"discount_rate\":0.2,\"per_yuan_need_bonus\":10,\"active_price_set\":\"" + priceSet + "\"");
        Order.LoginMember(CartTill.Member(bonus: 1000));

        CartTill.Scan(CartTill.Chocolate);

        Assert.Equal(price, Pay("积分换购"));
        Assert.Equal(points, Order.getBonusTrade());
    }

    [Fact]
    public void BonusTradeShortOfPointsSplitsOffTheUnitsNotCovered()
    {
        Order.LoginMember(CartTill.Member(bonus: 250));
        // Built by hand with the trade fields set and appended straight to pro_list. This skips
        // addPro and the activity handlers, so only recountDiscountPrice's handling of points is
        // exercised.
        var cola = new OrderPro(CartTill.Pro(CartTill.Cola)) { Num = 3, trade_bonus = 100, trade_price = 2 };
        cola.SetUseBonus(true);
        Order.pro_list.Add(cola);

        // 250 points cover two units of 100, so the recount splits the line into 2 units on points
        // and 1 unit at full price.
        Order.recountDiscountPrice();

        Assert.Equal(new[] { (2f, true), (1f, false) }, mCart.GetPros().Select(p => (p.Num, p.UseBonus())));
        Assert.Equal(4f, Pay("积分换购"));
        Assert.Equal(200f, Order.getBonusTrade());
    }

    // ---- promotions download (apply side): the stand-in's activities and plans after RefreshPromotionTask ----

    [Fact]
    public void DownloadedActivitiesAndPlansApplyToTheCart()
    {
        // Runs the promotion refresh in the foreground; everything after it depends on the
        // activities and plans it loads.
        new RefreshPromotionTask().Exec();

        // plan PP0001: 矿泉水 2.00 -> 1.50; a rescan joins the plan-priced line
        CartTill.Scan(CartTill.Water, 2);
        Assert.Equal(2f, Assert.Single(mCart.GetPros()).Num);
        // 2 × (2.00 − 1.50) = 1.00.
        Assert.Equal(1f, Pay("满额优惠"));

        // activity 601: 满500减50
        CartTill.Scan(CartTill.Chocolate, 8);
        // 8 × 58.00 + 2 × 1.50 = 467.00, short of 500.
        Assert.Equal(0f, Pay("满减优惠"));
        CartTill.Scan(CartTill.Chocolate);
        // The ninth Chocolate brings the total to 525.00, so 50.00 comes off, leaving 475.00.
        Assert.Equal(50f, Pay("满减优惠"));
        Assert.Equal(475f, Order.getUnpaidPrice());
    }

    // ---- coupons the order earns at checkout ----

    [Theory]
    [InlineData("N", false, 1, "")]
    [InlineData("N", false, 3, "c1,c2")]
    [InlineData("N", false, 7, "c3")]
    [InlineData("Y", false, 7, "")]
    [InlineData("Y", true, 7, "c3")]
    public void CouponsOfTheHighestTierReached(string onlyVip, bool member, int count, string coupons)
    {
        // c3 needs 20; c1 and c2 share the tier of 5.
        var couponActivity = JsonUtils.FromJson<PromotionActivity>("{\"id\":\"9002\",\"template_id\":\"1\",\"template_type\":\"满额返券\",\"only_vip\":\"" +
            onlyVip + "\",\"condition_type\":\"all\"," + Always + ",\"coupon\":[{\"full\":20,\"price\":5,\"coupon_id\":\"c3\"}," +
            "{\"full\":5,\"price\":1,\"coupon_id\":\"c1\"},{\"full\":5,\"price\":2,\"coupon_id\":\"c2\"}]}");
        PromotionManager.Get().Replace(new List<PromotionActivity> { couponActivity });
        if (member) Order.LoginMember(CartTill.Member());

        // At 3.00 each, 1 unit (3.00) reaches no tier. 3 units (9.00) return both coupons of tier
        // 5 in listed order. 7 units (21.00) return only c3, with the lower tier dropped.
        CartTill.Scan(CartTill.Cola, count);

        // A null result is read as no coupons.
        var list = PromotionManager.Get().getCoupon(Order) ?? new List<PromotionCoupon>();
        Assert.Equal(coupons, string.Join(",", list.Select(c => c.coupon_id)));
    }

    [Fact]
    public void FinishedOrderRegistersItsCouponsForTheReceipt()
    {
        PromotionManager.Get().Replace(new List<PromotionActivity> { JsonUtils.FromJson<PromotionActivity>(
            "{\"id\":\"9003\",\"template_id\":\"1\",\"template_type\":\"满额返券\",\"condition_type\":\"all\"," + Always +
            ",\"coupon\":[{\"full\":5,\"price\":2,\"coupon_id\":\"77\",\"name\":\"满5返2\"}]}") });
        CartTill.Scan(CartTill.Cola, 2);
        // One payment of 6.00 covers the two Cola, so FinishOrderTask can complete the sale.
        Order.pay_list.Add(new PayMethod("微信收款码记账", 6f, 6f));
        // Read before finishing so the receipt can be searched for this order number.
        var no = Order.getNo();
        // no receipt printed here (the receipt-after-sale switch): the stored receipt is what this looks at
        lorverel.module.setting.GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive = false;

        var result = new FinishOrderTask(Order).Exec();

        Assert.True(result.IsSucceed, result.ErrMsg);
        // REGISTER_COUPON_V2 runs after the sale; the registered coupons join the stored receipt (key Y reprints it)
        string Receipt() => string.Join("\n", Global.sLastOrderModel?.print_data?.SelectMany(l => l) ?? Array.Empty<string>());
        // Coupon registration completes after Exec returns, so the stored receipt is polled for up
        // to 10 seconds for the coupon text. The assertions after the loop fail if it never
        // appears.
        var end = DateTime.Now.AddSeconds(10);
        while (!Receipt().Contains("下次消费可用") && DateTime.Now < end) Thread.Sleep(100);
        Assert.Contains(no, Receipt());
        Assert.Contains("凭券到店使用", Receipt());
        Assert.Matches(@"177\d{13}\d", Receipt());    // "1" + coupon id + time (ms) + check digit
    }

    // ---- order totals: 抹零, whole-order discount ----

    [Fact]
    public void FractionLineIsAddedResetAndRemoved()
    {
        // Biscuit plus Cola come to 11.50, as the last assertion shows.
        CartTill.Scan(CartTill.Biscuit);
        CartTill.Scan(CartTill.Cola);

        // 0.50 is taken off, leaving 11.00.
        Order.Fraction(0.5f, true);
        Assert.Equal(11f, Order.getUnpaidPrice());
        // Without reset, the amount is added to the current one: 0.5 + 0.3 = 0.8.
        Order.Fraction(0.3f);
        Assert.Equal(0.8f, Order.getFractionPrice());
        // With reset, it replaces the current one: 0.20, so 11.30 to pay.
        Order.Fraction(0.2f, reset: true);
        Assert.Equal(11.3f, Order.getUnpaidPrice());
        // Zero removes the fraction entry, which lives in pay_list, and the full 11.50 is due
        // again.
        Order.Fraction(0f);
        Assert.Equal(0f, Order.getFractionPrice());
        Assert.Empty(Order.pay_list);
        Assert.Equal(11.5f, Order.getUnpaidPrice());
    }

    [Fact]
    public void WholeOrderDiscountSkipsPromotedAndUndiscountableLines()
    {
        Load("特价活动", "\"condition_type\":\"product\",\"pro_result\":[" + Cola + ",\"price\":\"2.40\"}]");
        CartTill.Scan(CartTill.Cola);
        CartTill.Scan(CartTill.Chocolate);
        var water = CartTill.Scan(CartTill.Water);
        // Set after scanning but before Discount, which reads it.
        water.allowDiscount = "N";

        // The whole-order rate of 0.5 skips the promoted Cola, which keeps its 0.8 special price,
        // and the Water marked allowDiscount N.
        Order.Discount(0.5f);

        Assert.Equal(new[] { 0.8f, 0.5f, 1f }, mCart.GetPros().Select(p => p.DiscountRate));
        // Unpaid is 2.40 + 29.00 + 2.00 = 33.40.
        Assert.Equal(29.6f, Pay("打折"));                 // 0.60 special price + 29.00 off the chocolate
        Assert.Equal(33.4f, Order.getUnpaidPrice());

        // force reaches the promoted and non-discountable lines too: 3.00 × 1.2 = 3.60, 58.00 ×
        // 1.2 = 69.60, 2.00 × 1.2 = 2.40.
        Order.Discount(1.2f, force: true);                // a markup raises the price from OriginalPrice
        Assert.Equal(new[] { 3.6f, 69.6f, 2.4f }, mCart.GetPros().Select(p => p.Price));
    }
}
