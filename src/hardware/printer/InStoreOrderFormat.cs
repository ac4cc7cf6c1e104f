/*
 * Builds the dine-in settlement receipt. Format turns a Dinner order into plain text (table
 * number, order number, time, item rows, totals, discounts and payments), using TextFormatUtil
 * with column widths that depend on the paper width. PrintFormat wraps that text in PrintData for
 * the inner printer, centering the shop name and daily serial number on top and adding optional
 * feed lines at the end. Format can also be called on its own to get the receipt text, for example
 * for a preview.
 */
using lorverel.module.database.dbhelper;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net;
using lorverel.util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.util;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.view;
using DateUtils = lorverel.util.DateUtils;
using log4net.Util;
using log4net;
using System.IO.Ports;
using System.Drawing.Printing;

namespace lorverel.hardware.printer
{
    /// <summary>
    /// 小票格式工具类
    ///
    /// 店内
    /// </summary>
    public static class InStoreOrderFormat
    {
        /// <summary>
        /// 店内结算订单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static List<string[]> PrintFormat(Dinner order)
        {
            //获取后台打印机
            var printer = Printer.getInnerPrinter();
            //获取格式化数据
            string info = Format(order, printer.spe);
            //创建打印数据
            PrintData data = new PrintData();
            //商铺名称
            var shopCenterName = ShopConfigUtils.Get().GetShop().name + "  #" + order.day_serial_num;
            // The header is centered for the inner printer's paper width in the "小号" size, before
            // the body text is added.
            data.Center(shopCenterName, printer.spe, "小号");
            info += Environment.NewLine;
            // The body was formatted with printer.spe, so its column widths match the printer that
            // will print it.
            data.print(info);
            // 这里需要额外换行,否则超出纸张长度的文字会被切掉
            int extraFeedLine = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
            if (extraFeedLine > 0)
            {
                data.feedLine(extraFeedLine);
            }
            // The returned list holds everything added to data, in order: header, body, then feed
            // lines.
            return data.getPrintData();
        }

        /// <summary>
        /// 打印格式化内容
        /// </summary>
        /// <returns>常规小票预览</returns>
        public static string Format(Dinner order, string spe = "", Printer printer = null)
        {
            // An empty spe falls back to the device setting. Only "80mm" counts as wide paper; any
            // other value gets the narrower column widths.
            if (string.IsNullOrEmpty(spe))
            {
                spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            }

            //初始世文本格式类
            TextFormatUtil textFormatUtil = new TextFormatUtil(spe);

            //纸张类型 true 80mm,false 58mm
            bool isSpe80Mm = spe.Equals("80mm");

            //全部的文本
            StringBuilder sb = new StringBuilder();
            sb.Append("\n");
            //桌号
            sb.Append("桌号：" + order.table_no + "\n");
            //订单号
            sb.Append("订单号：" + order.no + "\n");
            //日期
            sb.Append("下单时间：" + order.create_time + "\n");
            // A row is built up on textFormatUtil and reaches the text only when the result of
            // endLine is appended; the same holds after each WriteLine call.
            textFormatUtil.WriteLine();
            sb.Append(textFormatUtil.endLine());
            //所有打印的菜品
            List<WaitDealOrderPro> pros = new List<WaitDealOrderPro>(order.prolist);

            List<PayDetail> payDetails = new List<PayDetail>(order.pay_detail);
            // The unit-price and subtotal columns get width 2 on 80mm paper and 3 otherwise, so
            // 80mm headers are split 4.5 : 2 : 2 : 2.
            float lastItemWidth = isSpe80Mm ? 2 : 3;
            //打印标题
            textFormatUtil
                .addLineElement("品名", 4.5f)
                .addLineElement("数/重", 2f, 2)
                .addLineElement("单价", lastItemWidth, 2)
                .addLineElement("小计", lastItemWidth, 2);
            sb.Append(textFormatUtil.endLine());
            //打印带标题菜品
            foreach (var order1 in pros)
            {
                //商品名称
                string proName = order1.name;
                //商品价格
                string price = order1.price;
                //商品优惠价格
                string proprice = order1.product_price;
                //商品数量+单位
                string proNumber = order1.num + order1.unit_name;

                sb.Append(proName + "\n");
                // Each product's name goes on its own line above this row. Quantity plus unit
                // spans 6.5, the name and quantity header widths combined (4.5 + 2), so
                // product_price lines up under 单价 and price under 小计.
                textFormatUtil.addLineElement(proNumber, 6.5f,2).addLineElement(proprice, lastItemWidth, 2).addLineElement(price, lastItemWidth, 2);
                sb.Append(textFormatUtil.endLine());
            }


            textFormatUtil.WriteLine();
            sb.Append(textFormatUtil.endLine());

            //统计样式
            textFormatUtil.addLineElement("合计：", 1f)
                .addLineElement(order.original_price, 1f, 2);
            sb.Append(textFormatUtil.endLine());

            //实付
            textFormatUtil.addLineElement("实收：", 1f)
                .addLineElement(order.price, 1f, 2);
            sb.Append(textFormatUtil.endLine());

            //折扣部分
            List<DiscountDetail> discount_detail = order.discount_detail;
            if (discount_detail != null && discount_detail.Count > 0)
            {
                foreach (var discountDetail in order.discount_detail)
                {
                    // A null discount name or amount prints as empty text, so the row is still
                    // written.
                    textFormatUtil.addLineElement(discountDetail.name ?? "", 1f)
                        .addLineElement(discountDetail.price ?? "", 1f, 2);
                    sb.Append(textFormatUtil.endLine());
                }
            }

            //格式数据
            textFormatUtil.WriteLine();
            sb.Append(textFormatUtil.endLine());
            //支付结算
            foreach (var orders in payDetails)
            {
                // Payment lines are plain "method：amount" text without column layout.
                sb.Append(orders.pay_method + "：" + orders.price + "\n");
            }

            return sb.ToString();
        }
    }
}
