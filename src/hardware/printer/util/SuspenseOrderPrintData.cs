/*
 * Returns the PrintData command list for a pending delivery, third-party or mall order, ready for
 * PrintDataConverter. A delivery or third-party order prints the rows the server sent; a mall
 * order prints its stored print data when it has some and is otherwise laid out here from its
 * fields. Both paths finish with End, which adds the configured extra feed lines and the paper
 * cut. In the local layout the printer is only read for its spe, which sets the centring width.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using lorverel.hardware.printer.model;
using lorverel.module.order.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 待处理订单（外卖、第三方、线上商城）打印数据
    ///
    /// Delivery and third-party orders come with their print lines (print_data) from the server;
    /// a mall order is laid out here from its fields. Both end with the extra feed lines and the
    /// cut of the device setting.
    /// </summary>
    public class SuspenseOrderPrintData
    {
        public static List<string[]> Format(ThirdOrDelivery order, Printer printer)
        {
            var data = new PrintData();
            // Null rows in the server's data are skipped; an order without print data still gets
            // the feed and cut.
            if (order?.print_data != null)
                data.AddRange(order.print_data.Where(row => row != null).Select(row => row.ToArray()));
            End(data);
            return data.getPrintData();
        }

        public static List<string[]> Format(OnlineOrder order, Printer printer)
        {
            var data = new PrintData();
            // A null order gives an empty list, without feed or cut.
            if (order == null) return data.getPrintData();
            // Print lines the server keeps with the order win over the local layout.
            if (order.PrintData.NotEmpty())
            {
                // Stored data is used as is, with no local title or totals added.
                data.AddRange(order.PrintData.FromJson<List<string[]>>(false));
                End(data);
                return data.getPrintData();
            }

            string title = ShopConfigUtils.Get().GetShop().name;
            string setTitle = ShopConfigUtils.Get().GetTicketTitleText();
            if (setTitle.NotEmpty())
                title = Regex.Replace(setTitle, "{\\$店名}", title);
            // This layout reads printer.spe, so a printer is required whenever the order has no
            // stored print data.
            data.Center(title, printer.spe, "小号");
            // "大号" is double width, so Center halves the line width to centre these lines.
            data.Center("线上商城订单", printer.spe, "大号");
            if (order.code.NotEmpty())
                data.Center("取货码：" + order.code, printer.spe, "大号");
            data.feedLine(1);
            data.print("订单编号：" + order.no, true);
            data.print("下单时间：" + order.create_time, true);
            if (order.delivery_type.NotEmpty())
                data.print("配送方式：" + order.delivery_type, true);
            if (order.service_time.NotEmpty())
                data.print("预约时间：" + order.service_time, true);
            data.printLine();

            // Header words use the same four columns as the product rows below it.
            data.print4Str("品名", "数/重", "单价", "小计");
            if (order.product_list != null)
            {
                for (int i = 0; i < order.product_list.Count; i++)
                {
                    var pro = order.product_list[i];
                    // Number and name get their own line, so a long name never squeezes the number
                    // columns.
                    data.print((i + 1) + "." + pro.name, true);
                    // Same columns as the in-store ticket: 单价 is product_price, 小计 is price.
                    data.print4Str(" ", pro.num + pro.unit_name, pro.product_price, pro.price);
                }
            }
            data.printLine();

            // Packing, delivery and discount lines appear only when the order has a value for
            // them; the order amount always prints.
            if (order.package_price.NotEmpty())
                data.print2Str("包装费：", order.package_price);
            if (order.delivery_price.NotEmpty())
                data.print2Str("配送费：", order.delivery_price);
            if (order.discount_price.NotEmpty())
                data.print2Str("优惠金额：", order.discount_price);
            data.print2Str("订单金额：", order.price);
            data.printLine();

            // One non-empty value is enough for the customer line; a missing part prints as empty.
            if (order.name.NotEmpty() || order.tel.NotEmpty())
                data.print("顾客：" + order.name + " " + order.tel, true);
            if (order.address.NotEmpty())
                data.print("地址：" + order.address, true);
            if (order.remark.NotEmpty())
                data.print("备注：" + order.remark, true);
            if (order.no.NotEmpty())
            {
                data.feedLine(1);
                // The order number prints as a CODE128 barcode with its text below it.
                data.printBarcode(order.no, true);
            }
            End(data);
            return data.getPrintData();
        }

        private static void End(PrintData data)
        {
            // A count of zero or less adds no feed; the cut is added only when CutPaper is on.
            int extraFeedLineCount = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
            if (extraFeedLineCount > 0)
                data.feedLine(extraFeedLineCount);
            if (GlobalSetting.Get().DeviceSetting.CutPaper)
                data.paperCut();
        }
    }
}
