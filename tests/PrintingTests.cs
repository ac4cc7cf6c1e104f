using System.Net;
using System.Net.Sockets;
using lorverel.global;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.util;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.runnable.task;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.util;
using Xunit;

namespace lorverel.Tests;

/// <summary>A network receipt printer on 127.0.0.1: every connection is one ticket (raw ESC/POS bytes).</summary>
sealed class NetPrinter : IDisposable
{
    readonly TcpListener mListener = new(IPAddress.Loopback, 0);

    public NetPrinter()
    {
        mListener.Start();
        // the till prints on the network printer of its device settings (DeviceSettingFragment sets these)
        var ds = GlobalSetting.Get().DeviceSetting;
        ds.PrintType = 2;
        ds.NetPrinterIp = "127.0.0.1";
        ds.NetPrinterPort = ((IPEndPoint)mListener.LocalEndpoint).Port;
        ds.ScaleBrand = "无";
    }

    /// <summary>The next ticket whose text holds mark (tickets of other tests are skipped).</summary>
    public (byte[] Raw, string Text) Next(string mark, int timeoutMs = 15000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        var skipped = new List<string>();
        while (DateTime.Now < until)
        {
            var accept = mListener.AcceptTcpClientAsync();
            if (!accept.Wait(until - DateTime.Now)) break;
            using var client = accept.Result;
            var ms = new MemoryStream();
            client.GetStream().CopyTo(ms);
            var text = Plain(ms.ToArray());
            if (text.Contains(mark)) return (ms.ToArray(), text);
            skipped.Add(text);
        }
        throw new TimeoutException("no ticket with " + mark + "; other tickets: " + string.Join(" | ", skipped));
    }

    public void Dispose() => mListener.Stop();

    /// <summary>The printed text of ESC/POS bytes: the commands (ESC @, ESC a n, ESC d n, GS ! n, GS V m n) dropped.</summary>
    public static string Plain(byte[] raw)
    {
        var text = new List<byte>();
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == 0x1B) i += raw[i + 1] == 0x40 ? 1 : 2;
            else if (raw[i] == 0x1D) i += raw[i + 1] == 0x56 ? 3 : 2;
            else text.Add(raw[i]);
        }
        return Global.TICKET_ENCODING.GetString(text.ToArray());
    }

    public static Product Pro(string proid, string name, string code, string price, string num = "1", string type = "普通", string unit = "瓶") =>
        new() { id = int.Parse(proid) - 2000, proid = proid, name = name, bar_code = code, price = price, num = num, type = type, unit_name = unit, no = "1" + proid };

    /// <summary>A cash sale of the seed's goods: 2 x 可口可乐 3.00, 1 x 苏打饼干 8.50 = 14.50, paid 20.00, change 5.50.</summary>
    public static Order CashSale()
    {
        var order = new Order();
        order.pro_list.Add(new OrderPro(Pro("2001", "可口可乐500ml", "6901234567890", "3.00", "2")));
        order.pro_list.Add(new OrderPro(Pro("2004", "苏打饼干", "6901234567893", "8.50", "1", unit: "袋")));
        order.pay_list.Add(new PayMethod("现金支付", 14.5f, 20f));
        order.change_price = 5.5f;
        order.staff = ShopConfigUtils.Get().GetCurStaff();
        order.finish_time = DateUtils.getTimeStampSeconds().ToString();
        return order;
    }

    public static void Login()
    {
        var res = new LoginTask("1001", "001", "123456").Exec();
        Assert.True(res.IsSucceed, res.ErrMsg);
    }
}

/// <summary>
/// Receipt printer and test receipt, reprint, price-tag templates and the ticket layout rules:
/// order -> PrintManager -> PrintTicketByOrderTask -> TicketFormatV2/TicketFormatPos -> PrintDataConverter -> NetPrinterWriter.
/// </summary>
[Collection("backend")]
public class PrintingTests
{
    static readonly System.Text.Encoding Gbk = Global.TICKET_ENCODING;

    [Fact]
    public void OrderTicketReachesNetworkPrinterWithLinesAndTotals()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        GlobalSetting.Get().DeviceSetting.PrintSpe = "58mm";
        var order = NetPrinter.CashSale();
        var no = order.getNo();     // numbered before it is handed on, as FinishOrderTask does

        PrintManager.Get().PrintOrderTicket(order);
        var (raw, text) = printer.Next(no);

        Assert.Equal(new byte[] { 0x1B, 0x40 }, raw.Take(2).ToArray());       // ESC @ first
        var lines = text.Split('\n');
        // the shop's TICKET_PRO_SUFFIX (bar_code after login here) puts the barcode before the name
        Assert.Contains("1.6901234567890/可口可乐500ml", lines);
        Assert.Contains("2.6901234567893/苏打饼干", lines);
        // quantity, unit price and subtotal under the columns of 数/重 单价 小计, right aligned on 32 characters
        Assert.Contains(lines, l => l.EndsWith("2/瓶   3.00   6.00") && Gbk.GetByteCount(l) == 32);
        Assert.Contains(lines, l => l.EndsWith("1/袋   8.50   8.50"));
        Assert.Contains(lines, l => l.StartsWith("实价合计：") && l.EndsWith("14.50"));
        Assert.Contains(lines, l => l.StartsWith("实    收：") && l.EndsWith("20.00"));
        Assert.Contains(lines, l => l.StartsWith("找    零：") && l.EndsWith("5.50"));
        Assert.Contains("现金支付:14.50", text);
        Assert.Contains("收银员：001", text);
        Assert.Contains("件数：2", text);
    }

    /// <summary>Takeout: an accepted in-store order (dinner_detail of ORDER_DELIVERY_OP) is laid out here and printed.</summary>
    [Fact]
    public void InStoreOrderTicketShowsTotalThenPaid()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        GlobalSetting.Get().DeviceSetting.PrintSpe = "58mm";
        var dinner = new Dinner
        {
            no = "D" + DateTime.Now.Ticks, day_serial_num = "12", table_no = "A3", create_time = "2026-12-14 12:00:00",
            original_price = "30.00", price = "27.00",
            prolist = { new WaitDealOrderPro { name = "牛肉面", num = "2", unit_name = "份", product_price = "15.00", price = "30.00" } },
            discount_detail = new List<DiscountDetail> { new() { name = "满减", price = "3.00" } },
            pay_detail = { new PayDetail { pay_method = "微信支付", price = "27.00" } }
        };

        PrintManager.Get().PrintPrintData(InStoreOrderFormat.PrintFormat(dinner));
        var lines = printer.Next(dinner.no).Text.Split('\n');

        Assert.Contains(lines, l => l.EndsWith("#12"));
        Assert.Contains(lines, l => l.StartsWith("合计：") && l.EndsWith("30.00"));     // before the discount
        Assert.Contains(lines, l => l.StartsWith("实收：") && l.EndsWith("27.00"));
        Assert.Contains(lines, l => l.StartsWith("满减") && l.EndsWith("3.00"));
        Assert.Contains(lines, l => l.TrimStart().StartsWith("2份  15.00") && l.EndsWith("30.00") && Gbk.GetByteCount(l) == 32);
        Assert.Contains("微信支付：27.00", lines);
    }

    [Fact]
    public void PrintDataReprintGetsHeaderAndCut()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        var ds = GlobalSetting.Get().DeviceSetting;
        ds.PrintSpe = "80mm";
        ds.CutPaper = true;
        var order = NetPrinter.CashSale();
        var data = TicketFormatV2.Format(order, Printer.getInnerPrinter());

        // key Y (print last receipt) and the reprint of a synced order print the stored print data
        PrintManager.Get().PrintPrintData(data, true);
        var (raw, text) = printer.Next(order.getNo());
        ds.CutPaper = false;

        Assert.StartsWith(new string(' ', (48 - 6) / 2) + "重打单\n", text);
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, raw.Skip(raw.Length - 4).ToArray());
        Assert.Contains(new byte[] { 0x1B, 0x64, 0x02 }, Windows(raw, 3));   // the 2 extra feed lines of the device setting
    }

    static IEnumerable<byte[]> Windows(byte[] b, int n) => Enumerable.Range(0, b.Length - n + 1).Select(i => b.Skip(i).Take(n).ToArray());

    [Theory]
    [InlineData(false, "2/瓶   3.00   6.00")]
    [InlineData(true, "3/瓶   3.00   9.00")]
    public void SameGoodsMergeOnlyWhenTheShopAsks(bool merge, string firstRow)
    {
        NetPrinter.Login();
        var order = NetPrinter.CashSale();
        order.pro_list.Add(new OrderPro(NetPrinter.Pro("2001", "可口可乐500ml", "6901234567890", "3.00", "1")));
        var was = ShopConfigUtils.Get().GetCommonGoodsAccumulatedPrinted();
        SetMerge(merge);
        try
        {
            var data = TicketFormatPos.Format(order, new Printer { spe = "58mm" });
            var text = NetPrinter.Plain(PrintDataConverter.Get().Convert(data, new Printer { spe = "58mm" }));

            Assert.Contains(firstRow, text);
            Assert.Contains("件数：" + (merge ? 2 : 3), text);
            Assert.Equal(3, order.pro_list.Count);          // merging prints copies, the order keeps its lines
            Assert.Equal(2f, order.pro_list[0].Num);
        }
        finally { SetMerge(was); }
    }

    static void SetMerge(bool on) => ShopConfigUtils.Get().GetShopConfigList().common_goods_accumulated_printed = on ? "是" : "否";

    [Fact]
    public void PriceTagTemplatesOfLoginAreKeptByTheirId()
    {
        NetPrinter.Login();
        var tag = DaoManager.Get().PrintTagDao().QueryPrintTagById("1");

        Assert.NotNull(tag);
        Assert.Equal("通用价签 60x40", tag.name);
        Assert.Equal(60, (int)tag.config.width);
        Assert.Equal(2, tag.android_config_value.Count);
        Assert.Null(DaoManager.Get().PrintTagDao().QueryPrintTagById("999"));
    }

    /// <summary>A text ticket (member top-up) to a network printer that is switched off is reported as failed.</summary>
    [Fact]
    public void TextTicketToAnUnreachablePrinterFails()
    {
        NetPrinter.Login();
        new NetPrinter().Dispose();         // the printer's port, with nothing listening on it any more

        var res = new PrintTicketByFormatTextTask("会员充值\n").Exec();

        Assert.True(res.IsSucceed, res.ErrMsg);
        Assert.False(res.Data.Succeed);
    }

    /// <summary>OrderDetailDialog's reprint hands the loaded order itself to the print task; its remark stays on the ticket.</summary>
    [Fact]
    public void OnlineOrderReprintKeepsTheOrderRemark()
    {
        NetPrinter.Login();
        using var printer = new NetPrinter();
        var order = new OnlineOrder { no = "W" + DateTime.Now.Ticks, create_time = "2026-12-14 12:00:00", original_price = "3.00", remark = "少放冰" };
        order.prolist.Add(NetPrinter.Pro("2001", "可口可乐500ml", "6901234567890", "3.00"));

        PrintManager.Get().PrintOnlineOrder(order, true);

        Assert.Contains("备注:少放冰", printer.Next(order.no).Text);
    }

    [Theory]
    [InlineData(1, Constant.PRINTER_TYPE_USB)]
    [InlineData(2, Constant.PRINTER_TYPE_NET)]
    [InlineData(3, Constant.PRINTER_TYPE_SER)]
    [InlineData(0, Constant.PRINTER_TYPE_LPT)]
    public void DeviceSettingChoosesThePrinter(int printType, string type)
    {
        NetPrinter.Login();
        var ds = GlobalSetting.Get().DeviceSetting;
        ds.PrintType = printType;
        ds.PrintSpe = "76mm";

        var printers = DaoManager.Get().PrinterDao().QueryAll();

        Assert.Equal(type, Assert.Single(printers).type);
        Assert.Equal("76mm", printers[0].spe);
    }
}
