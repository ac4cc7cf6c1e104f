using System.Text.Json.Nodes;
using lorverel.module.runnable.task;
using lorverel.module.setting;
using lorverel.module.setting.model;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.module.webview;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// Jobs 71-82 and 115/116 (settings, the web-page bridge) and the shop-config getters the checkout rules read:
/// what is stored under one name is read back under the same one, after the caches are dropped as a restart drops them.
/// </summary>
[Collection("backend")]
public class SettingsTests
{
    static void LogIn()
    {
        if (ShopConfigUtils.Get().GetShopId() == "1001" && LocalData.Get("TOKEN", "") != "") return;
        var r = new LoginTask("1001", "001", "123456").Exec();
        Assert.True(r.IsSucceed, r.Exception?.ToString() ?? r.ErrMsg);
    }

    static ShopConfigUtils Reloaded()
    {
        ShopConfigUtils.SetEmpty();
        return ShopConfigUtils.Get();
    }

    static readonly Dictionary<string, Func<ShopConfigUtils, bool>> Flags = new()
    {
        ["only_member_pay_apply_vip_price"] = u => u.GetIsOnlyMemberPayApplyVipPirce(),
        ["print_aud_ticket"] = u => u.PrintAudTicket(),
        ["report_op_log"] = u => u.ReportOpLog(),
        ["bargaining_psw_card"] = u => u.GetIsBargainingPswCard(),
        ["discount_requires_password_card"] = u => u.GetDiscountRequiresPasswordCard(),
        ["hand_input_psw"] = u => u.GetIsHandInputPsw(),
        ["hanging_is_print"] = u => u.PrintHangingIsPrint(),
        ["ticket_with_order_qrcode"] = u => u.TicketWithOrderQrcode(),
        ["ticket_is_display_total_num"] = u => u.GetTicketIsDisplaytotalnum(),
        ["ticket_is_display_total_price"] = u => u.GetTicketIsDisplaytotalPrice(),
        ["hide_ticket_real_price"] = u => u.GetHideTicketRealPrice(),
        ["common_goods_accumulated_printed"] = u => u.GetCommonGoodsAccumulatedPrinted(),
        ["shopping_card_pay_need_verify"] = u => u.ShoppingCardPayNeedVerify(),
        ["special_promotion_scale"] = u => u.GetSpecialPromotionscale(),
        ["special_price_not_discount_price"] = u => u.GetSpecialPriceNotDiscountPrice(),
        ["use_tq_pay"] = u => u.IsUseTqPay(),
    };

    static readonly Dictionary<string, Func<ShopConfigUtils, string>> Texts = new()
    {
        ["shoppe_code"] = u => u.GetShoppeCode(),
        ["bargaining_password"] = u => u.GetBargainingPassword(),
        ["discount_requires_password"] = u => u.GetDiscountRequiresPassword(),
        ["edit_shopping_cart_psw"] = u => u.EditShoppingCartPsw(),
        ["refund_order_psw"] = u => u.RefundOrderPsw(),
        ["sales_expired_pro_psw"] = u => u.IsAllowSalesExpiredPro(),
        ["max_member_login_times"] = u => u.GetMaxMemberLoginTimes(),
        ["over_member_login_times_psw"] = u => u.GetOverMemberLoginTimesPsw(),
        ["max_hangup_count"] = u => u.GetMaxHangupCount(),
        ["ticket_top_img"] = u => u.GetTicketTop_Img(),
        ["ticket_bottom_img"] = u => u.GetTicketBottom_Img(),
        ["ticket_title_text"] = u => u.GetTicketTitleText(),
        ["ticket_is_show_cate_pro_total_price"] = u => u.GetTicketIsShowCateProTotailPrice(),
        ["scatter_barcode_rule_customize_prefix"] = u => u.CustomLoosePrefix(),
    };

    /// <summary>
    /// GET_SHOP_CONFIG_LIST as LoginTask stores it: each switch ("是") turns on its own getter and no other,
    /// each password/text comes back from its own field, and 促销优先级 is price-first unless set otherwise.
    /// </summary>
    [Fact]
    public void ShopConfigGettersReadTheirOwnStoredField()
    {
        LogIn();
        var original = ShopConfigUtils.Get().GetShopConfigList();
        try
        {
            foreach (var flag in Flags.Keys)
            {
                var conf = new ShopConfigList();
                typeof(ShopConfigList).GetProperty(flag)!.SetValue(conf, "是");
                ShopConfigUtils.Get().SaveShopConfigList(conf);
                var u = Reloaded();
                Assert.Equal(new[] { flag }, Flags.Where(f => f.Value(u)).Select(f => f.Key));
            }

            var texts = new ShopConfigList { promotion_priority = "quantity" };
            foreach (var field in Texts.Keys) typeof(ShopConfigList).GetProperty(field)!.SetValue(texts, "值:" + field);
            ShopConfigUtils.Get().SaveShopConfigList(texts);
            var r = Reloaded();
            Assert.All(Texts, t => Assert.Equal("值:" + t.Key, t.Value(r)));
            Assert.False(r.PromotionPricePriority());
            Assert.DoesNotContain(Flags, f => f.Value(r));

            ShopConfigUtils.Get().SaveShopConfigList(new ShopConfigList());
            var empty = Reloaded();
            Assert.True(empty.PromotionPricePriority());
            Assert.All(Texts, t => Assert.Equal("", t.Value(empty)));
        }
        finally
        {
            ShopConfigUtils.Get().SaveShopConfigList(original);
        }
    }

    /// <summary>
    /// GET_CONFIG as LoginTask stores it: the direct-channel flag the scan-pay tasks read (IS_TQ_PAY "true") follows
    /// is_tq_mch "True", and the shopping-card gift rules (ShoppingCardPayResultDialog) read back their own fields.
    /// </summary>
    [Theory]
    [InlineData("True", "是", "否", "否", "10", "true", 0.1f)]
    [InlineData("否", "否", "是", "是", "100", "false", 1f)]
    [InlineData("", "是", "否", "否", "0", "false", 0f)]    // no rate: no gift money
    [InlineData("", "是", "否", "否", "150", "false", 0f)]  // above 100 %: none either
    public void ShopSetConfigIsStoredWithItsDirectChannelFlag(string tqMch, string handsel, string allPro, string principal,
        string rate, string tqPay, float reduceRate)
    {
        LogIn();
        var original = ShopConfigUtils.Get().GetSetConfig();
        try
        {
            ShopConfigUtils.Get().SaveShopSetConfig(new ShopSetConfig
            {
                is_tq_mch = tqMch, shopping_card_handsel = handsel, shopping_card_handsel_all_pro = allPro,
                shopping_card_uses_principal_first = principal, shopping_card_handsel_rate = rate
            });
            var u = Reloaded();

            Assert.Equal(tqPay, LocalData.Get("IS_TQ_PAY", ""));
            Assert.Equal((handsel == "是", allPro == "是", principal == "是"),
                (u.AllowShoppingCardHandsel(), u.HandselAllPro(), u.GetShoppingCardUsesPrincipalFirst()));
            Assert.Equal(reduceRate, u.GetHandselReduceRate(), 4);
        }
        finally
        {
            ShopConfigUtils.Get().SaveShopSetConfig(original);
        }
    }

    /// <summary>
    /// Job 53/82: the shop's 自动抹零 config seeds a fresh cashier setting (unit 分/角/元 -> 0/1/2, the ticked options
    /// switch their flags on); with 自动抹零 off the defaults stand.
    /// </summary>
    [Theory]
    [InlineData("否", "元", "打折后才抹零,四舍五入后抹零", 0, false, false)]
    [InlineData("是", "元", "打折后才抹零,四舍五入后抹零", 2, true, true)]
    [InlineData("是", "角", "", 1, false, false)]
    [InlineData("是", "分", "四舍五入后抹零", 0, false, true)]
    public void ShopZeroingConfigSeedsTheCashierSetting(string on, string unit, string ticked, int eraseUnit, bool afterDiscount, bool round)
    {
        LogIn();
        var list = ShopConfigUtils.Get().GetShopConfigList();
        var old = (list.automatic_zeroing, list.automatic_zeroing_unit, list.automatic_zeroing_checked);
        try
        {
            (list.automatic_zeroing, list.automatic_zeroing_unit, list.automatic_zeroing_checked) = (on, unit, ticked);

            var model = new CashierSettingModel();

            Assert.Equal((true, eraseUnit, afterDiscount, round, true),
                (model.auto_erase_enable, model.erase_unit, model.erase_after_discount, model.erase_round, model.erase_only_cash));
        }
        finally
        {
            (list.automatic_zeroing, list.automatic_zeroing_unit, list.automatic_zeroing_checked) = old;
        }
    }

    /// <summary>
    /// Jobs 72-82, 87: every device, cashier, AI and third-party setting is saved under its own name and read back
    /// from the store after a restart (the LED port/rate setters also start the LED display, so they stay out).
    /// </summary>
    [Fact]
    public void EverySettingIsReadBackUnderItsOwnName()
    {
        LogIn();
        var g = GlobalSetting.Get();
        var groups = new object[] { g.DeviceSetting, g.CashierSetting, g.AiSetting, g.ThirdPartySetting };
        var props = groups.SelectMany(s => s.GetType().GetProperties()
                .Where(p => p.CanWrite && !p.Name.StartsWith("Led")).Select(p => (group: s.GetType(), p)))
            .ToList();
        object Group(GlobalSetting gs, Type t) => new object[] { gs.DeviceSetting, gs.CashierSetting, gs.AiSetting, gs.ThirdPartySetting }
            .First(s => s.GetType() == t);
        var old = props.Select(x => x.p.GetValue(Group(g, x.group))).ToList();
        var set = new List<object>();
        try
        {
            for (int i = 0; i < props.Count; i++)
            {
                var (t, p) = props[i];
                object v = p.PropertyType == typeof(string) ? "设" + p.Name
                    : p.PropertyType == typeof(int) ? 700 + i
                    : !(bool)old[i];
                p.SetValue(Group(g, t), v);
                set.Add(v);
            }

            GlobalSetting.SetEmpty();
            LocalData.Init("1001");
            g = GlobalSetting.Get();

            for (int i = 0; i < props.Count; i++)
                Assert.True(Equals(set[i], props[i].p.GetValue(Group(g, props[i].group))), props[i].group.Name + "." + props[i].p.Name);
        }
        finally
        {
            for (int i = 0; i < props.Count; i++) props[i].p.SetValue(Group(g, props[i].group), old[i]);
        }
    }

    /// <summary>
    /// Jobs 72/74/115: the web settings page reads the receipt, label and handover settings through the bridge (Frame,
    /// getKv) in the form its putKv sends them back: append 0/1/2 for 否/bar_code/serialnum, "true"/"false" switches.
    /// </summary>
    [Theory]
    [InlineData("bar_code", "是", true, "1", "true", "true")]
    [InlineData("serialnum", "否", false, "2", "false", "false")]
    [InlineData("否", "是", false, "0", "true", "false")]
    public void BridgeHandsThePageTheSettingsInItsOwnForm(string suffix, string units, bool auto, string append, string loose, string autoText)
    {
        LogIn();
        var d = GlobalSetting.Get().DeviceSetting;
        var old = (LocalData.Get("TICKET_PRO_SUFFIX", ""), d.DisplayUnits, d.OrderFinishIsPrintReceive, d.ExtraFeedLineCount, d.TEemplateId, d.PrintHandOver);
        try
        {
            LocalData.Put("TICKET_PRO_SUFFIX", suffix);
            (d.DisplayUnits, d.OrderFinishIsPrintReceive, d.ExtraFeedLineCount, d.TEemplateId, d.PrintHandOver) = (units, auto, 4, "T9", "不打印");

            _ = new Frame();

            var ticket = JsonNode.Parse(Frame.getKv("TICKET_SET"))!;
            Assert.Equal((append, loose, autoText, "4"),
                ((string)ticket["append"], (string)ticket["loose_goods_show_num"], (string)ticket["auto"], (string)ticket["extra_linefeed"]));
            Assert.Equal("T9", (string)JsonNode.Parse(Frame.getKv("priceLabelConfig"))!["template_id"]);
            Assert.Equal("不打印", Frame.getKv("handoverPrintConfig"));
            // the receipt's unit column follows the same switch
            Assert.Equal(loose == "true", ShopConfigUtils.Get().GetTicketIsShowProUnit());

            Frame.putKv("handoverPrintConfig", "打印");
            Assert.Equal("打印", Frame.getKv("handoverPrintConfig"));
        }
        finally
        {
            LocalData.Put("TICKET_PRO_SUFFIX", old.Item1);
            (d.DisplayUnits, d.OrderFinishIsPrintReceive, d.ExtraFeedLineCount, d.TEemplateId, d.PrintHandOver) =
                (old.Item2, old.Item3, old.Item4, old.Item5, old.Item6);
        }
    }

    /// <summary>
    /// Job 16: a code typed or scanned is found through the product library by barcode, by an extra barcode of the
    /// same product (一物多码) or by its item number, without asking the backend.
    /// </summary>
    [Theory]
    [InlineData("6901234567890")]  // its barcode
    [InlineData("6901234567800")]  // an extra barcode of it
    [InlineData("10001")]          // its item number
    public void CodeIsFoundByBarcodeAliasOrItemNumber(string code)
    {
        LogIn();
        if (!lorverel.module.product.ProPool.Get().ContainsBarcode("6901234567890")) new LoadProListTask().Exec();

        var r = new lorverel.module.product.FindProByCodeTask(code).Exec();

        Assert.True(r.IsSucceed, r.ErrMsg);
        Assert.Equal(("2001", "可口可乐500ml"), (Assert.Single(r.Data.ProList).proid, r.Data.ProList[0].name));
    }

    /// <summary>
    /// Job 17: which codes the pool reads as price-embedded (scale labels): 12 digits always, 13 digits with a scale
    /// prefix and a right EAN-13 check digit, 18 digits with a scale prefix.
    /// </summary>
    [Theory]
    [InlineData("2000602013208", true)]
    [InlineData("2000602013209", false)]       // check digit wrong
    [InlineData("6901234567890", false)]       // an ordinary EAN-13
    [InlineData("200060201320", true)]
    [InlineData("200060201320020000", true)]
    [InlineData("690060201320020000", false)]  // 18 digits without a scale prefix
    public void PriceEmbeddedCodesAreTold(string code, bool loose)
    {
        Assert.Equal(loose, lorverel.module.product.ProPool.Get().IsLooseCode(code));
    }

    /// <summary>
    /// Job 24: hang-up numbers count per shop and day; another shop on the same till starts at 1
    /// (the counter was keyed by a never-written "HANGUP_NO" value instead of the shop id, so shops shared it).
    /// </summary>
    [Fact]
    public void HangUpNumbersCountPerShop()
    {
        LogIn();
        var u = ShopConfigUtils.Get();
        var next = u.createHangUpNo();
        try
        {
            u.saveHangUpNo(next + 4);
            Assert.Equal(next + 5, u.createHangUpNo());

            LocalData.Init("1002");
            Assert.Equal(1, ShopConfigUtils.Get().createHangUpNo());
        }
        finally
        {
            LocalData.Init("1001");
            ShopConfigUtils.Get().saveHangUpNo(next - 1);
        }
    }
}
