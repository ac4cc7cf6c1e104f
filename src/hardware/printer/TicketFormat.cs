/*
 * Turns sale orders, online orders, refund data and member points changes into plain-text receipt
 * strings for a receipt printer. Each public method builds its receipt top to bottom in one
 * StringBuilder. A TextFormatUtil sized to the paper spec handles centred titles, rules and column
 * rows. The main sale ticket and the online ticket share the same flow: title, order number and
 * time, a column header, one block per item, totals, payment lines, a masked member section and an
 * optional footer from device settings. Shop and ticket settings are read from the ShopConfigUtils
 * and GlobalSetting singletons on each call, so a settings change shows on the next receipt built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.util;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.hardware.printer
{
    public static class TicketFormat
    {
        /// <summary>
        /// Builds the sale receipt for a finished Order. When spe is empty, the device's configured
        /// paper spec is used. The printer argument is accepted but not read here.
        /// </summary>
        public static string Format(Order order, string spe = "", Printer printer = null)
        {
            if (string.IsNullOrEmpty(spe))
                spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            TextFormatUtil tfu = new TextFormatUtil(spe);
            // Only the exact string "80mm" selects the narrower price columns below; any other
            // spec, including other spellings, gets the wide ones.
            bool printSpe = spe.Equals("80mm");
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("\n");
            //店铺名字
            string shopName = ShopConfigUtils.Get().GetShop().name;
            // A non-empty ticket title acts as a template: each literal "{$店名}" in it is replaced
            // with the shop name. For example, a title "欢迎{$店名}" with shop "A" prints "欢迎A". With
            // no title, the bare shop name is used.
            string ticketName = ShopConfigUtils.Get().GetTicketTitleText();
            if(StringExtensions.NotEmpty(ticketName))
                shopName = System.Text.RegularExpressions.Regex.Replace(ticketName, "{\\$店名}", shopName);
            stringBuilder.AppendLine(tfu.Center(shopName));
            // The order number must have at least four characters, or the Substring call below
            // throws before any receipt is returned.
            string no = order.getNo();
            string orderNo = "#" + no.Substring(no.Length - 4);

            stringBuilder.Append("订单号：" + no + "\n");
            // If the finish time can't be converted or formatted, the exception is swallowed and
            // the receipt is printed without the order-time line.
            try
            {
                stringBuilder.Append("下单时间：" + DateUtils.FormatDate(order.finish_time, true).ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            }
            catch (Exception e)
            {
            }
            // The TextFormatUtil calls (WriteLine, addLineElement chains) are always followed by
            // appending endLine(), which is how each rule or row reaches the output.
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            // Works on a new list so the merging below can replace entries without touching
            // order.pro_list itself.
            List<OrderPro> pro_list = new List<OrderPro>(order.pro_list);
            List<OrderPro> newProList = new List<OrderPro>();
            // The local setting chooses a suffix for each item name: "bar_code" appends the
            // barcode, "serialnum" appends the item number, and any other value appends nothing.
            string serialType = LocalData.Get("TICKET_PRO_SUFFIX", "");
            string col1 = "品名";

            // Column weights: the header is 4.5 + 2 + colW + colW. colW is 2 on 80mm paper and 3
            // otherwise.
            float colW = printSpe ? 2f : 3f;
            tfu.addLineElement(col1, 4.5f, 0).addLineElement("数/重", 2f, 2).addLineElement("单价", colW, 2).addLineElement("小计", colW, 2);
            stringBuilder.Append(tfu.endLine());

            // When accumulated printing is on, lines of the same goods are folded into one line
            // with a summed quantity. Lines of type "散称" and lines with no barcode are never
            // merged.
            if (ShopConfigUtils.Get().GetCommonGoodsAccumulatedPrinted())
            {
                List<OrderPro> proList = new List<OrderPro>();
                foreach (OrderPro pro in pro_list)
                {
                    // The first product is always added as-is. Later ones are only merge
                    // candidates when they have a barcode and are not of type "散称".
                    if (proList.Count > 0 && !pro.Barcode.IsEmpty() && !pro.Type.Equals("散称"))
                    {
                        bool isAdd = true;
                        // Among earlier lines with the same barcode, the first one that the
                        // private Equals accepts (same gift flag, price, single real price,
                        // discount rate and VIP-price use) takes the quantity. For example, two
                        // matching lines of 1 and 2 become one line of 3.
                        foreach(var prow in proList.Where(prow => prow.Barcode.NotEmpty() && prow.Barcode.Equals(pro.Barcode)))
                        {
                            if (!Equals(prow, pro))
                                continue;
                            prow.Num += pro.Num;
                            isAdd = false;
                            break;
                        }
                        // No matching line was found, so the product starts its own entry in the
                        // merged list.
                        if(isAdd)
                            proList.Add(pro.Copy());
                    }
                    else
                        proList.Add(pro.Copy());
                }
                newProList = new List<OrderPro>(proList);
            }
            else
            {
                // Without merging, the original copy of the order's product list is printed line
                // by line.
                newProList = pro_list;
            }

            // Running sum of each line's real price. It is the base for the totals block and is
            // compared against the amount actually paid.
            float proItemPrice = 0f;
            for (int i = 0; i < newProList.Count; i++)
            {
                OrderPro orderPro = newProList[i];


                float proPrice = orderPro.GetRealPrice();
                proItemPrice += proPrice;
                // Lines are numbered from 1 in printed order, after any merging. A "*" prefix
                // marks lines that have discounts.
                string proName = (i + 1) + "." + orderPro.Name;
                if (orderPro.HasDiscounts())
                {
                    proName = "*" + proName;
                }
                string col3 = Format(orderPro.GetSingleRealPrice());
                // Quantity is shown with up to three decimals, followed by the unit name after a
                // slash.
                string col4 = trim2str(orderPro.Num, 3) + "/" + orderPro.UnitName;
                string col5 = Format(proPrice);
                switch (serialType)
                {
                    case "bar_code":
                        if (!string.IsNullOrEmpty(orderPro.Barcode))
                            proName += "/" + orderPro.Barcode;
                        break;
                    case "serialnum":
                        if (!string.IsNullOrEmpty(orderPro.No))
                            proName += "/" + orderPro.No;
                        break;
                }
                stringBuilder.Append(proName + "\n");
                // For "散称" goods when the shop hides real prices, the quantity and unit-price
                // cells are replaced with fixed text. The subtotal cell still shows the line's
                // real price.
                if ((orderPro.Type.Equals("散称") && ShopConfigUtils.Get().GetHideTicketRealPrice()))
                {
                    col4 = "一份";
                    col3 = "见标签";
                }
                // The row has no name cell. Its first weight of 6.5 equals the header's first two
                // weights (4.5 + 2).
                tfu.addLineElement(col4, 6.5f, 2).addLineElement(col3, colW, 2).addLineElement(col5, colW, 2);
                stringBuilder.Append(tfu.endLine());
                // Collects notes, each ending with "、". The trailing separator is cut off before
                // printing. For example, "原价:12.5、会员价、" prints as "(原价:12.5、会员价）".
                string zhekou = "";
                float tp = orderPro.GetTotalOriginalPrice();
                // The original price is noted only when it differs from the real price by more
                // than 0.001 after trimming, so rounding noise doesn't trigger it.
                if (Math.Abs(DecimalUtils.Trim(proPrice) - DecimalUtils.Trim(tp)) > 0.001)
                    zhekou += "原价:" + trim2str(tp) + "、";
                if (orderPro.UseVipPrice())
                    zhekou += "会员价、";
                // For a gift line, the gift note replaces any notes collected before it.
                if (orderPro.IsGift)
                    zhekou = "赠送、";
                if (!string.IsNullOrEmpty(zhekou))
                    stringBuilder.Append("(" + zhekou.Substring(0, zhekou.Length - 1) + "）\n");
                if (!string.IsNullOrEmpty(orderPro.Remark))
                    stringBuilder.Append("(备注:" + orderPro.Remark + ")\n");
                if (orderPro.SaleStaff != null)
                    stringBuilder.Append("(导购员：" + orderPro.SaleStaff.name + ")\n");
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());


            // pro_money sums payments of type "支付". pre_money sums all other entries. zeroClear
            // sums only the entries named "抹零".
            float pro_money = 0f;
            float pre_money = 0f;
            float zeroClear = 0f;
            foreach (var pay_method in order.pay_list)
            {
                if (pay_method.type.Equals("支付"))
                {
                    pro_money += pay_method.price;
                }
                else
                {
                    pre_money += pay_method.price;
                    if (pay_method.name.Equals("抹零"))
                        zeroClear += pay_method.price;
                }
            }
            // Positive change and saved amounts are added to pro_money, so it reflects the money
            // handed over rather than only the charged amount.
            float turnPrice = order.change_price;
            if (turnPrice > 0)
                pro_money += turnPrice;

            float saveprice = order.save_price;
            if (saveprice > 0)
                pro_money += saveprice;
            pro_money = DecimalUtils.Trim(pro_money);
            // Optional original total = item real prices + all non-payment entries − rounding-off
            // entries. For example, items 45, discounts 5 and 抹零 0.2 give 49.8.
            if (ShopConfigUtils.Get().GetTicketIsDisplaytotalPrice())
            {
                tfu.addLineElement("原价合计：", 1f, 0).addLineElement(Format(proItemPrice + pre_money - zeroClear), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }

            tfu.addLineElement("实价合计：", 1f, 0).addLineElement(Format(proItemPrice), 1f, 2);
            stringBuilder.Append(tfu.endLine());
            // The discount line is skipped when no non-payment entries were summed (a zero total).
            if (pre_money != 0f)
            {
                tfu.addLineElement("总计优惠：", 1f, 0).addLineElement(Format(pre_money), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }
            // The paid amount gets its own aligned row only when it differs from the item total by
            // more than 0.01. For example, items 45 with 50 paid and 5 change gives pro_money 55,
            // so the row prints.
            if (Math.Abs(proItemPrice - pro_money) > 0.01)
            {
                tfu.addLineElement("实收：", 1f, 0).addLineElement(Format(pro_money), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }
            if (turnPrice > 0)
            {
                tfu.addLineElement("找零：", 1f, 0).addLineElement(Format(turnPrice), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }

            if (saveprice > 0)
            {
                tfu.addLineElement("存零：", 1f, 0).addLineElement(Format(saveprice), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            // The piece count is the number of printed lines, so merged lines count once. The
            // total-quantity line from getProSum is a separate option.
            stringBuilder.Append("件数：" + newProList.Count + "\n");
            if(ShopConfigUtils.Get().GetTicketIsDisplaytotalnum()) stringBuilder.Append($"订单商品总数量：{order.getProSum()}\n");

            if (order.sale_staff != null)
                stringBuilder.Append("销售员：" + order.sale_staff.no + "\n");

            if (order.staff != null)
                stringBuilder.Append("收银员：" + order.staff.no + "\n");
            // The plain paid-amount line is printed only when pro_money is within 0.001 of the
            // item total.
            if (Math.Abs(proItemPrice - pro_money) < 0.001)
                stringBuilder.Append("实收：" + Format(pro_money) + "\n");
            // Non-payment entries are listed by name and amount. The "积分换购" entry also shows the
            // points it consumed.
            foreach (var payMethod in order.pay_list.Where(payMethod => payMethod.type.Equals("优惠")))
            {
                if (payMethod.name.Equals("积分换购"))
                {
                    string deduct_bonus = payMethod.deduct_bonus.Format();
                    stringBuilder.Append(payMethod.name + ":" + Format(payMethod.price) + "(消费积分:" + deduct_bonus + ")\n");
                }
                else
                {
                    stringBuilder.Append(payMethod.name + ":" + Format(payMethod.price) + "\n");
                }
            }
            // For payments of type "支付", the amount is printed. Balance payments also show the
            // masked member card, and WeChat/Alipay payments show their transaction number when
            // one is present.
            foreach (var payMethod in order.pay_list)
            {
                if (payMethod.type.Equals("支付"))
                {
                    // card_no must be non-null for balance payments, or reading its Length throws.
                    if (payMethod.name.EqualsAnyOne("余额支付", "会员赠送余额支付"))
                    {
                        string card_no = payMethod.card_no;
                        int length = card_no.Length;
                        // Cards of 11 or more characters keep the first three and the characters
                        // at positions 7–10. For example, "13812345678" prints as "138****5678",
                        // and any characters after the eleventh are dropped.
                        if (length < 11)
                        {
                            switch (length)
                            {
                                // Short cards keep a few leading and trailing characters around
                                // "****". Length 0 or 1 is printed unchanged.
                                case 2:
                                    card_no = card_no.Substring(0, 1) + "****";
                                    card_no = card_no.Substring(0, 1) + "****";
                                    break;
                                case 3:
                                    card_no = card_no.Substring(0, 2) + "****";
                                    break;
                                // Traced examples: "1234" → "12****4", "12345" → "12****45",
                                // "0123456789" → "012****789".
                                case 4:
                                    card_no = card_no.Substring(0, 2) + "****" + card_no.Substring(3, 1);
                                    break;
                                case 5:
                                    card_no = card_no.Substring(0, 2) + "****" + card_no.Substring(3, 2);
                                    break;
                                case 6:
                                    card_no = card_no.Substring(0, 2) + "****" + card_no.Substring(4, 2);
                                    break;
                                case 7:
                                    card_no = card_no.Substring(0, 2) + "****" + card_no.Substring(5, 2);
                                    break;
                                case 8:
                                    card_no = card_no.Substring(0, 2) + "****" + card_no.Substring(6, 2);
                                    break;
                                case 9:
                                    card_no = card_no.Substring(0, 3) + "****" + card_no.Substring(7, 2);
                                    break;
                                case 10:
                                    card_no = card_no.Substring(0, 3) + "****" + card_no.Substring(7, 3);
                                    break;
                            }
                        }
                        else
                            card_no = card_no.Substring(0, 3) + "****" + card_no.Substring(7, 4);
                        stringBuilder.Append("会员号:" + card_no + "\n");
                    }
                    stringBuilder.Append(payMethod.name + ":" + Format(payMethod.price) + "\n");
                    if (payMethod.name.EqualsAnyOne("微信支付", "支付宝支付") && StringExtensions.NotEmpty(payMethod.first_no))
                        stringBuilder.Append("交易号:" + payMethod.first_no + "\n");
                }
                // The shopping-card balance check uses the Name property and sits outside the "支付"
                // test, so it applies to every entry with one of these two names.
                string name1 = payMethod.Name;
                if ((name1.Equals("购物卡") || name1.Equals("购物卡赠送金")) && !string.IsNullOrEmpty(payMethod.balance))
                {
                    stringBuilder.Append(payMethod.balance + "\n");
                }
            }

            // The member section appears only when the order has a member. name and vip_no must be
            // non-null for the masking below.
            Member member = order.member;
            if (member != null)
            {
                tfu.WriteLine();
                stringBuilder.Append(tfu.endLine());
                string name = member.name;
                int memLength = name.Length;
                // Name masking: two characters become "*" plus the second, for example "AB" →
                // "*B". Three or more keep only the first and last around one "*", for example
                // "ABCD" → "A*D". Shorter names are left as they are.
                switch (memLength)
                {
                    case 2:
                        name = "*" + name.Substring(1);
                        break;
                    case var len when (len >= 3):
                        name = name.Substring(0, 1) + "*" + name.Substring(memLength - 1);
                        break;
                }
                // Member numbers of 11 or more characters print as first 3 + "****" + characters
                // 7–10. Lengths 4–10 print as first 2 + "****" + last 2, for example "123456" →
                // "12****56". Shorter numbers are printed in full.
                string numberNo = member.vip_no;
                int length1 = numberNo.Length;
                switch (length1)
                {
                    case var len when (len >= 11):
                        numberNo = numberNo.Substring(0, 3) + "****" + numberNo.Substring(7, 4);
                        break;
                    case var len when (len >= 4):
                        numberNo = numberNo.Substring(0, 2) + "****" + numberNo.Substring(length1 - 2, 2);
                        break;
                }
                stringBuilder.Append("会员：" + name + " 会员号：" + numberNo + "\n");
                // The wallet value is printed as it is stored, while bonus goes through the shared
                // price formatter.
                stringBuilder.Append("会员余额：" + (member.wallet) + " 会员积分：" + Format(member.bonus) + "\n");
                if (!string.IsNullOrEmpty(member.consume_bonus))
                {
                    stringBuilder.Append("本次消费积分:" + member.consume_bonus + "\n");
                }
                if (!string.IsNullOrEmpty(member.update_bonus))
                {
                    stringBuilder.Append("本次消费获取积分:" + member.update_bonus + "\n");
                }
            }

            // The footer text is centred and appended as Center returns it, with no newline added
            // here.
            if (!string.IsNullOrEmpty(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo))
            {
                stringBuilder.Append(tfu.Center(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds the receipt for an online order, or a refund when IsRefundOrder is set. It uses
        /// the order's own product and payment lists and omits the merging, card masking and
        /// saved-amount parts of Format. printer is not read.
        /// </summary>
        public static string FormatOnlineOrder(OnlineOrder order, bool isReprint = false, string spe = "",
            Printer printer = null)
        {
            if (string.IsNullOrEmpty(spe))
                spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            bool printSpe = spe.Equals("80mm");
            StringBuilder stringBuilder = new StringBuilder();
            // The shop name and the reprint marker are printed only for the two listed scale
            // brands. For other brands the title line is empty, or just "(退货单)" for refunds.
            string scaleBrand = GlobalSetting.Get().DeviceSetting.ScaleBrand;
            string shopName = scaleBrand.EqualsAnyOne("中科英泰", "托利多") ?  ShopConfigUtils.Get().GetShop().name : "";
            TextFormatUtil tfu = new TextFormatUtil(spe);
            if (order.IsRefundOrder)
                shopName = shopName + "(退货单)";
            shopName = tfu.Center(shopName);
            if (isReprint && scaleBrand.EqualsAnyOne("中科英泰", "托利多"))
                stringBuilder.Append("重打单" + "\n");
            stringBuilder.Append(shopName + "\n");
            stringBuilder.Append("订单号：" + order.no + "\n");
            if (!string.IsNullOrEmpty(order.relation_no))
                stringBuilder.Append("关联单号：" + order.relation_no + "\n");
            try
            {
                stringBuilder.AppendLine("下单时间：" + order.create_time);
            }
            catch (Exception e)
            {
                //ignore
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            // Copies order.prolist. A null list would make this constructor throw.
            List<Product> proList = new List<Product>(order.prolist);
            string serialType = LocalData.Get("TICKET_PRO_SUFFIX", "");
            string col1 = "品名";

            float colW = printSpe ? 2f : 3f;
            tfu.addLineElement(col1, 4.5f, 0).addLineElement("数/重", 2f, 2)
                .addLineElement("单价", colW, 2).addLineElement("小计", colW, 2);
            stringBuilder.Append(tfu.endLine());


            float proItemPrice = 0f;
            foreach (var pro in proList)
            {
                string col11 = pro.name;
                // Quantity text keeps up to six decimals. The same string is parsed back below to
                // compute the line price.
                string weight = trim2str(DecimalUtils.Trim(pro.num), 6);
                string col4 = weight + "/" + pro.unit_name;
                string col5 = Format(pro.price);
                // Line price = formatted unit price × quantity trimmed to three decimals. For
                // example, 12.5 × 0.456 gives 5.7. This runs before col5 may be replaced by "见标签",
                // because parsing that text would fail.
                float proPrice = DecimalUtils.Trim(DecimalUtils.Trim(col5) * DecimalUtils.Trim(weight, 3), 6);
                // When the order carries a receivable amount for the line, it overrides the
                // computed price.
                if (pro.total_receivable_amount.NotEmpty())
                    proPrice = DecimalUtils.Trim(pro.total_receivable_amount);
                proItemPrice += proPrice;

                switch (serialType)
                {
                    case "bar_code":
                        if (!string.IsNullOrEmpty(pro.bar_code))
                            col11 += "/" + pro.bar_code;
                        break;
                    case "serialnum":
                        if (!string.IsNullOrEmpty(pro.serial_num))
                            col11 += "/" + pro.serial_num;
                        break;
                }
                stringBuilder.Append(col11 + "\n");
                if ((pro.type.Equals("散称") && ShopConfigUtils.Get().GetHideTicketRealPrice()))
                {
                    col4 = "一份";
                    col5 = "见标签";
                }
                tfu.addLineElement(col4, 6.5f, 2).addLineElement(col5, colW, 2).addLineElement(Format(proPrice), colW, 2);
                stringBuilder.Append(tfu.endLine());
                if (!string.IsNullOrEmpty(pro.remark))
                    stringBuilder.Append("(备注:" + pro.remark + "）\n");
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());

            float pro_money = 0f;
            float pre_money = 0f;
            var paymethodList = order.paymethod_list;
            if (paymethodList != null)
            {
                foreach (var pay_method in paymethodList)
                {
                    if (pay_method.type.Equals("支付"))
                    {
                        pro_money += pay_method.price;
                    }
                    else
                    {
                        pre_money += pay_method.price;
                    }
                }
            }
            pro_money = DecimalUtils.Trim(pro_money);
                // The real-price total comes from order.original_price, not from the summed line
                // prices. The summed line prices are only used to decide where the paid amount is
                // printed.
                tfu.addLineElement("实价合计：", 1f, 0).addLineElement(Format(order.original_price), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            // Change is trimmed before being added, so pro_money is again the money handed over.
            float turnPrice = DecimalUtils.Trim(order.change_price);
            if (turnPrice > 0)
                pro_money = DecimalUtils.Trim(pro_money + turnPrice);
            if (pre_money != 0f)
            {
                tfu.addLineElement("总计优惠：", 1f, 0).addLineElement(Format(pre_money), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }
            // Exact decimal equality of the two float totals decides the layout: unequal prints an
            // aligned "实收" row, equal prints the plain line further down.
            if (new decimal(proItemPrice) != new decimal(pro_money))
            {
                tfu.addLineElement("实收：", 1f, 0).addLineElement(Format(pro_money), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }

            if (turnPrice > 0)
            {
                tfu.addLineElement("找零：", 1f, 0).addLineElement(Format(turnPrice), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            stringBuilder.Append("件数：" + proList.Count + "\n");

            if (order.staff_no != null)
                stringBuilder.Append("收银员：" + order.staff_no + "\n");
            if (new decimal(proItemPrice) == new decimal(pro_money))
                stringBuilder.Append("实收：" + Format(pro_money) + "\n");
            if(!TextUtils.isEmpty(order.remark)) stringBuilder.Append("备注:" + order.remark);
            if (paymethodList != null) { 
                foreach (var payMethod in paymethodList.Where(payMethod => payMethod.type.Equals("优惠")))
                {
                    if (payMethod.name.Equals("积分换购"))
                    {
                        string deduct_bonus = payMethod.deduct_bonus.Format();
                        stringBuilder.Append(payMethod.name + ":" + Format(payMethod.price) + "(消费积分:" + deduct_bonus + ")\n");
                    }
                    else
                    {
                        stringBuilder.Append(payMethod.name + ":" + Format(payMethod.price) + "\n");
                    }
                }
                foreach (var payMethod in paymethodList)
                {
                    if (payMethod.type.Equals("支付"))
                    {
                        stringBuilder.Append(payMethod.name + ":" + Format(payMethod.price) + "\n");
                    }
                    string name1 = payMethod.Name;
                    if ((name1.Equals("购物卡") || name1.Equals("购物卡赠送金")) && !string.IsNullOrEmpty(payMethod.balance))
                    {
                        stringBuilder.Append(payMethod.balance + "\n");
                    }
                }
            }
            Member member = order.member;
            if (member != null)
            {
                tfu.WriteLine();
                stringBuilder.Append(tfu.endLine());
                string name = member.name;
                int memLength = name.Length;
                switch (memLength)
                {
                    case 2:
                        name = "*" + name.Substring(1);
                        break;
                    case var len when (len >= 3):
                        name = name.Substring(0, 1) + "*" + name.Substring(memLength - 1);
                        break;
                }
                string numberNo = member.vip_no;
                int length1 = numberNo.Length;
                switch (length1)
                {
                    case var len when (len >= 11):
                        numberNo = numberNo.Substring(0, 3) + "****" + numberNo.Substring(7, 4);
                        break;
                    case var len when (len >= 4):
                        numberNo = numberNo.Substring(0, 2) + "****" + numberNo.Substring(length1 - 2, 2);
                        break;
                }
                stringBuilder.Append("会员：" + name + " 会员号：" + numberNo + "\n");
                stringBuilder.Append("会员余额：" + (member.wallet) + " 会员积分：" + Format(member.bonus) + "\n");
                // The points lines come from tiket_info rather than the member. A negative
                // consume_bonus is printed as returned points, with its minus sign.
                var t = order.tiket_info;
                if (t != null)
                {
                    float cconsume_bonus = t.consume_bonus;
                    if (cconsume_bonus >= 0)
                    {
                        stringBuilder.Append($"本次消费积分:" + cconsume_bonus + "\n");
                    }
                    else
                    {
                        stringBuilder.Append($"退还积分:" + cconsume_bonus + "\n");
                    }
                    // Invariant culture keeps "." as the decimal separator whatever the machine
                    // locale is.
                    string update_bonus = t.update_bonus.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(update_bonus))
                    {
                        stringBuilder.Append("本次消费获取积分:" + update_bonus + "\n");
                    }
                }
            }

            if (!string.IsNullOrEmpty(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo))
            {
                stringBuilder.Append(tfu.Center(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds a refund receipt from string map entries: refund_no, no, create_time, and the
        /// JSON lists refund_proList (RefundGoods) and refund_payList (RefundPay). spe falls back
        /// to the device setting; printer is not read.
        /// </summary>
        public static string FormatTQRefunOrder(Map<string, string> map, bool isReprint = false, string spe = "",
            Printer printer = null)
        {
            if (string.IsNullOrEmpty(spe))
                spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            bool printSpe = spe.Equals("80mm");
            StringBuilder stringBuilder = new StringBuilder();
            string shopName = "";
            TextFormatUtil tfu = new TextFormatUtil(spe);
            // The shop name starts empty, so the centred title is only "(退货单)".
            shopName = shopName + "(退货单)";
            shopName = tfu.Center(shopName);
            stringBuilder.Append(shopName + "\n");
            stringBuilder.Append("订单号：" + map.Get("refund_no") + "\n");
            if (!string.IsNullOrEmpty(map.Get("no")))
                stringBuilder.Append("关联单号：" + map.Get("no") + "\n");
            try
            {
                stringBuilder.AppendLine("下单时间：" + map.Get("create_time"));
            }
            catch (Exception e)
            {
                //ignore
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            string refund_proList = map.Get("refund_proList");
            // The refund goods are parsed from JSON. The loop below needs a non-null list.
            List<RefundGoods> proList = JsonUtils.FromJson<List<RefundGoods>>(refund_proList, false);

            float colW = printSpe ? 2f : 3f;
            tfu.addLineElement("品名", 4.5f, 0).addLineElement("数/重", 2f, 2)
                .addLineElement("单价", colW, 2).addLineElement("小计", colW, 2);
            stringBuilder.Append(tfu.endLine());


            foreach (var pro in proList)
            {
                string col11 = pro.Name;
                // Quantities are negated, so a refunded line shows a negative weight and subtotal.
                // For example, 2 units at 3.5 print "-2" and a subtotal of -7.
                string weight = trim2str(DecimalUtils.Trim(-pro.num), 6);
                string col4 = weight + "/" + pro.unit_name;
                string col5 = Format(pro.price);
                // Unlike the online ticket, the quantity here is trimmed to six decimals before
                // multiplying. This runs before col5 may become "见标签".
                float proPrice = DecimalUtils.Trim(DecimalUtils.Trim(col5) * DecimalUtils.Trim(weight, 6), 6);
                if (!string.IsNullOrEmpty(pro.bar_code))
                    col11 += "/" + pro.bar_code;
                stringBuilder.Append(col11 + "\n");
                if ((pro.type.Equals("散称") && ShopConfigUtils.Get().GetHideTicketRealPrice()))
                {
                    col4 = "一份";
                    col5 = "见标签";
                }
                tfu.addLineElement(col4, 6.5f, 2).addLineElement(col5, colW, 2).addLineElement(Format(proPrice), colW, 2);
                stringBuilder.Append(tfu.endLine());
                // Every refund line gets the same fixed remark, and the barcode suffix is always
                // added when present, regardless of TICKET_PRO_SUFFIX.
                stringBuilder.Append("(备注:退货）\n");
            }
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());

            float pro_money = 0f;
            string refund_payList = map.Get("refund_payList");
            List <RefundPay> payMethodList = JsonUtils.FromJson<List<RefundPay>>(refund_payList, false);
            if (payMethodList != null)
            {
                // The total is the sum of refund_price over entries of type "支付". It is printed
                // negated, as are the per-payment lines below.
                pro_money += payMethodList.Where(method => method.type.Equals("支付"))
                    .Sum(method => method.refund_price);
            }
                tfu.addLineElement("合计：", 1f, 0).addLineElement(Format(-pro_money), 1f, 2);
                stringBuilder.Append(tfu.endLine());
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            stringBuilder.Append("件数：" + proList.Count + "\n");

            // The cashier line shows the shop record's user_id, not a staff number from the refund
            // data.
            if (ShopConfigUtils.Get().GetShop().user_id != null)
                stringBuilder.Append("收银员：" + ShopConfigUtils.Get().GetShop().user_id + "\n");
            if (payMethodList != null)
            {
                foreach (var payMethod in payMethodList.Where(payMethod => payMethod.type.Equals("支付")))
                {
                    stringBuilder.Append(payMethod.name + ":" + Format(-payMethod.refund_price) + "\n");
                }
            }

            if (!string.IsNullOrEmpty(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo))
            {
                stringBuilder.Append(tfu.Center(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Shared number-to-text helper with two decimals by default. Quantity columns pass 3 or 6.
        /// </summary>
        static string trim2str(float price, int scale = 2)
        {
            return DecimalUtils.Trim2Str(price, scale);
        }

        /// <summary>
        /// Both Format overloads delegate to DecimalUtils.Format, so every price on these receipts
        /// uses the same formatting.
        /// </summary>
        private static string Format(float price)
        {
            return DecimalUtils.Format(price);
        }
        private static string Format(string price)
        {
            return DecimalUtils.Format(price);
        }
        
        /// <summary>
        /// Decides whether two same-barcode lines may be merged: gift flag, price, single real
        /// price, discount rate and VIP-price use must all match. Calls with two OrderPro arguments
        /// bind to this overload rather than object.Equals.
        /// </summary>
        private static bool Equals(OrderPro pro1, OrderPro pro2)
        {
            return pro1.IsGift.Equals(pro2.IsGift) && pro1.Price.Equals(pro2.Price) && pro1.GetSingleRealPrice().Equals(pro2.GetSingleRealPrice()) &&
                pro1.DiscountRate.Equals(pro2.DiscountRate) && pro1.UseVipPrice().Equals(pro2.UseVipPrice());
        }
        /// <summary>
        /// Builds a slip for a manual member points change. It uses the configured paper spec, the
        /// same title template as Format and the same name and number masking. changeBouns and
        /// remark are printed as given.
        /// </summary>
        public static string BounsAddAndSubtracFormat(Member member, string remark, string changeBouns)
        {
            string spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            bool printSpe = spe.Equals("80mm");
            StringBuilder stringBuilder = new StringBuilder();
            TextFormatUtil tfu = new TextFormatUtil(spe);
            string shopName = ShopConfigUtils.Get().GetShop().name;
            string ticketName = ShopConfigUtils.Get().GetTicketTitleText();
            if(StringExtensions.NotEmpty(ticketName))
                shopName = System.Text.RegularExpressions.Regex.Replace(ticketName, "{\\$店名}",shopName);
            shopName = tfu.Center(shopName);
            stringBuilder.Append(shopName + "\n");
            // Three blank lines follow the title before the time line.
            stringBuilder.Append("\n");
            stringBuilder.Append("\n");
            stringBuilder.Append("\n");
            // The time printed is the current time from DateUtils, since there is no order to take
            // it from.
            stringBuilder.AppendLine("下单时间：" + DateUtils.GetCurFormatDate());
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());
            string name = member.name;
            int memLength = name.Length;
            switch (memLength)
            {
                case 2:
                    name = "*" + name.Substring(1);
                    break;
                case var len when (len >= 3):
                    name = name.Substring(0, 1) + "*" + name.Substring(memLength - 1);
                    break;
            }
            string numberNo = member.vip_no;
            int length = numberNo.Length;
            switch (length)
            {
                case var len when (len >= 11):
                    numberNo = numberNo.Substring(0, 3) + "****" + numberNo.Substring(7, 4);
                    break;
                case var len when (len >= 4):
                    numberNo = numberNo.Substring(0, 2) + "****" + numberNo.Substring(length - 2, 2);
                    break;
            }
            stringBuilder.Append("会员姓名：" + name + "\n");
            stringBuilder.Append("会员号：" + numberNo + "\n");
            stringBuilder.Append("会员余额：" + (member.wallet) + "\n");
            stringBuilder.Append("会员积分：" + Format(member.bonus )+ "\n");
            stringBuilder.Append("本次变动积分:" + changeBouns + "\n");
            if(StringExtensions.NotEmpty(remark))
                stringBuilder.Append("备注:" + remark + "\n");
            tfu.WriteLine();
            stringBuilder.Append(tfu.endLine());

            if (ShopConfigUtils.Get().GetShop().user_id != null)
                stringBuilder.Append("收银员：" + ShopConfigUtils.Get().GetShop().user_id + "\n");

            if (!string.IsNullOrEmpty(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo))
            {
                stringBuilder.Append(tfu.Center(GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo));
            }
            return stringBuilder.ToString();
        }
    }
}
