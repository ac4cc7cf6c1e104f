using System.Text.Json.Nodes;
using lorverel.module.database.dbhelper;
using lorverel.module.runnable.task;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.module.webview;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>
/// Settings and the web settings page's bridge: what is stored is read back, after the caches are dropped as a restart
/// drops them; finding codes in the product library, price-embedded codes and hang-up numbers.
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

    /// <summary>
    /// GET_CONFIG as LoginTask stores it: the direct-channel flag the scan-pay tasks read (IS_TQ_PAY "true") follows
    /// is_tq_mch "True".
    /// </summary>
    [Theory]
    [InlineData("True", "true")]
    [InlineData("否", "false")]
    public void ShopSetConfigIsStoredWithItsDirectChannelFlag(string tqMch, string tqPay)
    {
        LogIn();
        var original = ShopConfigUtils.Get().GetSetConfig();
        try
        {
            ShopConfigUtils.Get().SaveShopSetConfig(new ShopSetConfig { is_tq_mch = tqMch });

            Assert.Equal(tqPay, LocalData.Get("IS_TQ_PAY", ""));
        }
        finally
        {
            ShopConfigUtils.Get().SaveShopSetConfig(original);
        }
    }

    /// <summary>
    /// Device, cashier, AI and third-party settings: what a settings page sets is saved and read back from the store
    /// after a restart.
    /// </summary>
    [Fact]
    public void SettingsAreReadBackAfterARestart()
    {
        LogIn();
        var g = GlobalSetting.Get();
        var old = (g.DeviceSetting.ReceiptBottoInfo, g.CashierSetting.EraseUnit, g.AiSetting.IsReportAIProName, g.ThirdPartySetting.IsAutoAcceptOrder);
        var set = (old.Item1 + "谢谢惠顾", (old.Item2 + 1) % 3, !old.Item3, !old.Item4);
        try
        {
            (g.DeviceSetting.ReceiptBottoInfo, g.CashierSetting.EraseUnit, g.AiSetting.IsReportAIProName, g.ThirdPartySetting.IsAutoAcceptOrder) = set;

            GlobalSetting.SetEmpty();
            LocalData.Init("1001");
            g = GlobalSetting.Get();

            Assert.Equal(set, (g.DeviceSetting.ReceiptBottoInfo, g.CashierSetting.EraseUnit, g.AiSetting.IsReportAIProName, g.ThirdPartySetting.IsAutoAcceptOrder));
        }
        finally
        {
            (g.DeviceSetting.ReceiptBottoInfo, g.CashierSetting.EraseUnit, g.AiSetting.IsReportAIProName, g.ThirdPartySetting.IsAutoAcceptOrder) = old;
        }
    }

    /// <summary>
    /// A setting row written by ShopConfigDao.Insert carries no expiry (NULL): it is read back with all the others
    /// after a restart.
    /// </summary>
    [Fact]
    public void SettingInsertedWithoutExpiryIsReadBackAfterARestart()
    {
        LogIn();
        var dao = DaoManager.Get().ShopConfigDao("1001");
        dao.Insert(new Pair<string, string>("NO_EXPIRY_KEY", "不过期"));
        try
        {
            LocalData.Init("1001");

            Assert.Equal("不过期", LocalData.Get("NO_EXPIRY_KEY", ""));
            Assert.NotEqual("", LocalData.Get("TOKEN", ""));
        }
        finally
        {
            dao.Delete("vkey = 'NO_EXPIRY_KEY'");
            LocalData.Init("1001");
        }
    }

    /// <summary>
    /// The web settings page reads the receipt, label and handover settings through the bridge (Frame,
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
    /// A code typed or scanned is found through the product library by barcode, by an extra barcode of the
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
    /// Weighed goods: which codes the pool reads as price-embedded (scale labels): 12 digits always, 13 digits with a scale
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
    /// Hang up: hang-up numbers count per shop and day; another shop on the same till starts at 1.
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
