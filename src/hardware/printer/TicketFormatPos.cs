/*
 * Builds receipt print data from order records. TicketFormatPos.Format adds content to one
 * util.PrintData in a fixed order: header image and title, order details, item lines, totals taken
 * from the payment list, category subtotals, staff, payment lines with masked card numbers, the
 * member block, footer image and text, the QR code, the barcode, coupons, unclaimed gifts, and
 * finally the feed and cut. Shop settings are read again through ShopConfigUtils.Get() at each
 * step. TicketFormatV2 passes POS orders to that method and builds shorter tickets for online
 * orders, refunds and recharge refunds. These reuse the same title template and end with the same
 * feed and cut settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using lorverel.global;
using lorverel.module.coupon;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.hardware.printer{
    /// <summary>
    /// Has no state. All layout happens in the static Format, which uses small private helpers for
    /// number text and for comparing item lines.
    /// </summary>
    public class TicketFormatPos
    {
        /// <summary>
        /// Each data.* call adds output in the order it is called, so moving a block changes where
        /// it prints. The result is whatever getPrintData() holds after the last step. printer.spe
        /// is passed only to the Center call.
        /// </summary>
        public static List<string[]> Format(Order order,model.Printer printer)
        {
            util.PrintData data = new util.PrintData();
            // The header image is printed only when one is configured. An empty setting skips it.
            string imgs = ShopConfigUtils.Get().GetTicketTop_Img();
            if(imgs.NotEmpty())
                data.printImg(imgs);
            string title = ShopConfigUtils.Get().GetShop().name;
            string set_title = ShopConfigUtils.Get().GetTicketTitleText();
            if (set_title.NotEmpty())
            {
                // The pattern matches the literal placeholder "{$店名}", with the $ escaped, and
                // swaps in the shop name. For example, a template "欢迎{$店名}" with shop name "A"
                // becomes "欢迎A".
                title =Regex.Replace(set_title,"{\\$店名}",title);
            }
            
            // Kept in a local because the QR code near the end needs the same order number.
            string orderNo = order.getNo();

            data.Center(title,printer.spe, "小号");
			data.feedLine(1);
            if (order.remark.NotEmpty()) {
                data.print("订单备注：" + order.remark, true);
            }
            data.print("订单号：" + orderNo, true);
            // If formatting finish_time throws, only the order-time line is left out and the rest
            // of the receipt still prints.
            try
            {
                data.print("下单时间：" + DateUtils.FormatDate(order.finish_time, true).ToString("yyyy-MM-dd HH:mm:ss"), true);
            }catch(Exception e)
            {
               
            }
           
            data.printLine();

            // A new list holding the same item objects. The merge branch below works on Copy()
            // results, so the added quantities never touch order.pro_list items.
            List<OrderPro> data_pro = new List<OrderPro>(order.pro_list);
            List<OrderPro> pros = new List<OrderPro>();
            // With the default empty value, the suffix switch falls to its default case and shows
            // the name only.
            string ticketProSuffix = LocalData.Get("TICKET_PRO_SUFFIX", "");
            //品名	数量	单价	小计
            data.print4Str("品名", "数/重", "单价", "小计");
            // When enabled, lines with the same non-empty barcode and equal pricing become one
            // line with their quantities added together.
            if (ShopConfigUtils.Get().GetCommonGoodsAccumulatedPrinted())
            {
               List<OrderPro> dataPro = new List<OrderPro>();
                foreach (OrderPro pro in data_pro)
                {
                    // A new line is started when nothing has been collected yet, when the item has
                    // no barcode, or when its Type is "散称". Weighed items are therefore never
                    // merged.
                    if (!(dataPro.Count > 0 &&
                          !pro.Barcode.IsEmpty()) || pro.Type.Equals("散称"))
                    {
                        OrderPro copy = pro.Copy();
                        dataPro.Add(copy);
                    }
                    else
                    {
                        bool flagPut = true;
                        // The candidates are earlier lines with the same barcode. Only the first
                        // one that also passes the Equals helper takes the quantity.
                        foreach (OrderPro prow in dataPro.Where(prow =>
                            prow.Barcode.NotEmpty() && prow.Barcode.Equals(pro.Barcode)))
                        {
                            if (!Equals(prow, pro))
                            {
                                continue;
                            }

                            // Example: two lines with barcode X, Num 1 and Num 2, and the same
                            // prices give one line with Num 3. Every field except Num comes from
                            // the first copy.
                            prow.Num += pro.Num;
                            flagPut = false;
                            break;
                        }

                        // Still true when no candidate matched, so the item gets its own copied
                        // line.
                        if (flagPut)
                            dataPro.Add(pro.Copy());
                    }
                }

                pros = new List<OrderPro>(dataPro);
            }
            else
            {
                // Without merging, lines print exactly as they appear in the order.
                pros = data_pro;
            }

            // Controls whether "/unit" is added to the quantity column, both here and in the gift
            // list at the end.
            bool flag = ShopConfigUtils.Get().GetTicketIsShowProUnit();
            //商品总价与原价
            float totalPrice = 0;
            float totalOriginalPrice = 0;
            for (int j = 0; j < pros.Count; j++)
            {
                OrderPro pro = pros[j];
                float realPrice = pro.GetRealPrice();
                totalPrice += realPrice;
                totalOriginalPrice += pro.GetTotalOriginalPrice();
                // Line numbering starts at 1.
                string title2 = (j + 1) + ".";
                switch (ticketProSuffix) {
                    case "bar_code":
                        if (!string.IsNullOrEmpty(pro.Barcode)) {
                            title2 += pro?.Barcode + "/" + pro?.Name;
						} else {
                            title2 += pro?.Name;
                        }break;
					case "serialnum":
						if (!string.IsNullOrEmpty(pro.No))
						{
							title2 += pro?.No + "/" + pro?.Name;
						}
						else
						{
							title2 += pro?.Name;
						}
						break;
					case "否":
                        title2 += pro?.Name;
                        break;
                    default:
						title2 += pro?.Name;break;
                }
                // The columns are unit price, quantity to 3 decimals (plus the unit when flag is
                // set), and line total.
                string subTitle = Format(pro.GetSingleRealPrice());
                string subTitle2 = trim2str(pro.Num, 3);
                if (flag) subTitle2 += "/" + pro.UnitName;
                string subTitle3 = Format(realPrice);
                data.print(title2, true);
                // For weighed items with the hide setting on, the quantity and unit price are
                // replaced by fixed text. This also replaces any unit suffix, but the line total
                // still prints.
                if (pro.Type.Equals("散称")
                    && ShopConfigUtils.Get().GetHideTicketRealPrice())
                {
                    subTitle2 = "一份";
                    subTitle = "见标签";
                }
                // The first column is left blank because the item title already printed on its own
                // line.
                data.print4Str(" ", subTitle2, subTitle, subTitle3);

                string desc = "";

                float proTotalOriginalPrice=pro.GetTotalOriginalPrice();
                // The original price is noted only when the two values, trimmed to 2 decimals,
                // differ by more than 0.001. For example, real 9.5 and original 10 give "原价:10、".
                if (Math.Abs(DecimalUtils.Trim(realPrice, 2) - DecimalUtils.Trim(proTotalOriginalPrice, 2)) > 0.001)
                    desc += "原价:" + trim2str(proTotalOriginalPrice,2) + "、";
                if (pro.UseVipPrice())
                    desc += "会员价、";
                // Assignment, not append: a gift line shows only the gift note and drops any
                // original-price or member-price notes.
                if (pro.IsGift)
                    desc = "赠送、";
                if (!string.IsNullOrEmpty(desc))
                    data.print("(" + desc.Substring(0, desc.Length - 1) + ")", true);
                if (!string.IsNullOrEmpty(pro.Remark)) {
                    data.print("(备注:" + pro.Remark + ")",true);
                }
                if (pro.SaleStaff!= null)
                {
                    data.print("(导购员：" + pro.SaleStaff.name + ")", true);
                }
            }

            data.printLine();
           
            
            // totalPrice2 collects the amount actually received. totalDiscountPrice collects every
            // entry that is not a "支付" payment.
            float totalPrice2 = 0;
            float totalDiscountPrice = 0;
            float totalDiscountPrice2 = 0;
            //付款方式
            foreach (PayMethod payModel in order.pay_list)
            {
                // Payment entries are counted as received only, never as discounts.
                if (payModel.type.Equals("支付"))
                {
                    totalPrice2 += payModel.price;
                    continue;
                }

                totalDiscountPrice += payModel.price;
                switch (payModel.name)
                {
                    case "抹零":
                    case "满额优惠":
                        totalDiscountPrice2 += payModel.price;
                        break;
                }

                if (payModel.is_coupon)
                    totalDiscountPrice2 += payModel.price;
            }

            // Change and stored amounts are added to the received amount, but only when they are
            // positive. For example, payments of 18 plus change of 2 give totalPrice2 = 20.
            float zhaoling = order.change_price;
            if (zhaoling > 0)
                totalPrice2 += zhaoling;
            float cunling = order.save_price;
            if (cunling > 0)
                totalPrice2 += cunling;
            // Trimmed before being compared with totalPrice in the 0.01 and 0.001 tests below.
            totalPrice2 = DecimalUtils.Trim(totalPrice2);

            // Quick-pay orders take all three totals from the first payment entry, so pay_list
            // must hold at least one entry here.
            if (order.isQuickPayOrder)
            {
                totalPrice = order.pay_list[0].price;
                totalPrice2 = totalPrice;
                totalOriginalPrice = totalPrice;
            }


            if (ShopConfigUtils.Get().GetTicketIsDisplaytotalPrice())
                data.print2Str("原价合计：", Format(totalOriginalPrice));
            data.print2Str("实价合计：", Format(totalPrice));
            if (totalDiscountPrice != 0)
                data.print2Str("总计优惠：", Format(totalDiscountPrice));
            // The summary "实收" line prints only when received and item totals differ by more than
            // 0.01. The later plain "实收" line needs them within 0.001, so a difference between the
            // two limits prints neither.
            if (Math.Abs(totalPrice-totalPrice2) > 0.01)
                data.print2Str("实    收：", Format(totalPrice2));
            if (zhaoling > 0)
                data.print2Str("找    零：", Format(zhaoling));
            if (cunling > 0)
                data.print2Str("存    零：", Format(cunling));
            //品类小计
            data.printLine();
            // An item is counted when its CateId occurs as a substring of this setting, so one
            // setting string can list several categories.
            string cateProTotailPrice=ShopConfigUtils.Get().GetTicketIsShowCateProTotailPrice();
            if (cateProTotailPrice.NotEmpty())
            {
                 // Sums the real price of each item line per category id.
                 Map<string,float> proCateListPrice=new Map<string, float>();
                 foreach (OrderPro orderPro in pros.Where(orderPro=>orderPro.CateId.NotEmpty()&&cateProTotailPrice.Contains(orderPro.CateId))) {
                     if (!proCateListPrice.ContainsKey(orderPro.CateId))
                     {
                         proCateListPrice.Put(orderPro.CateId, orderPro.GetRealPrice(),KeyAlreadyExistAction.REPLACE);
                     }
                     else
                     {
                         proCateListPrice.Put(orderPro.CateId, proCateListPrice.Get(orderPro.CateId) + orderPro.GetRealPrice(), KeyAlreadyExistAction.REPLACE);
                     }
                 }
                
                 // The enumerator is disposed in the finally block even if a lookup throws.
                 var cur = proCateListPrice.GetEnumerator();

                 try
                 {
                     Map<string, float> textPriceMap=new Map<string, float>();
                     while (cur.MoveNext())
                     {
                         KeyValuePair<string, float> itemMap = cur.Current;
                         // Categories missing from MapCate are skipped. Ids that map to the same
                         // display text are added together. For example, ids A (5) and B (3) that
                         // both map to "饮料" print one line, "饮料：8".
                         Map<string,string> mapCate=ProPool.Get().MapCate;
                         if (!mapCate.ContainsKey(itemMap.Key))
                         {
                             continue;
                         }
                         if (!textPriceMap.ContainsKey(mapCate.Get(itemMap.Key)))
                         {
                             textPriceMap.Put(mapCate.Get(itemMap.Key), itemMap.Value, KeyAlreadyExistAction.REPLACE);
                         }
                         else
                         {
                             textPriceMap.Put(mapCate.Get(itemMap.Key), textPriceMap.Get(mapCate.Get(itemMap.Key))+itemMap.Value, KeyAlreadyExistAction.REPLACE);
                         }
                     }
                     foreach (KeyValuePair<string, float> pair in textPriceMap)
                     {
                         data.print2Str(pair.Key + "：", Format(pair.Value));
                     }
                 }finally
                 {
                     cur.Dispose();
                 }
                 
            }
            
            // Counts printed lines, after any merging, not quantities. The total quantity comes
            // from getProSum only when its setting is on.
            data.print("件数："+pros.Count,true);
			if(ShopConfigUtils.Get().GetTicketIsDisplaytotalnum())
            data.print(string.Format("订单商品总数量：{0}\n",order.getProSum()), true);
            if (order.sale_staff != null)
            {
                data.print("销售员：" + order.sale_staff.no, true);
            }
            if (order.staff != null)
            {
                data.print("收银员：" + order.staff.no, true);
            }
			
            if (Math.Abs(totalPrice - totalPrice2) < 0.001)
                data.print("实收：" + Format(totalPrice2), true);
            // Lists every "优惠" entry with its amount. Points redemption also shows the points
            // deducted.
            foreach (
                PayMethod payModel in from payModel in order.pay_list
                where (payModel.type.Equals("优惠"))
                select payModel)
            {
                if (payModel.name.Equals("积分换购"))
                {
                    string point = payModel.deduct_bonus.Format();
                    data.print(payModel.name + ":" + Format(payModel.price) + "(消费积分:" + point + ")", true);
                }
                else
                {
                    data.print(payModel.name + ":" + Format(payModel.price), true);
                }
            }

            // Payment details: balance payments print a masked card number first, and WeChat or
            // Alipay payments add their transaction number when one exists.
            foreach (PayMethod payModel in order.pay_list)
            {
                if (payModel.type.Equals("支付"))
                {
                    if (payModel.name.EqualsAnyOne(new string[] { "余额支付", "会员赠送余额支付" }))
                    {
                        string cardNo = payModel.card_no;
                        int length = cardNo.Length;
                        // Keeps 2 or 3 leading characters and a few trailing ones around "****".
                        // For example, "12345678901" gives "123****8901" and "12345678" gives
                        // "12****78". Lengths below 2 are left unchanged.
                        switch (length)
                        {
                            case >= 11:
                                cardNo = cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 4);//截取
                                break;
                            case 10:
                                cardNo = cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 3);//截取
                                break;
                            case 9:
                                cardNo = cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 2);//截取
                                break;
                            case 8:
                                cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(6, 2);//截取
                                break;
                            case 7:
                                cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(5, 2);//截取
                                break;
                            case 6:
                                cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(4, 2);//截取
                                break;
                            case 5:
                                cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(3, 2);//截取
                                break;
                            case 4:
                                cardNo = cardNo.Substring(0, 2) + "****" + cardNo.Substring(3, 1);//截取
                                break;
                            case 3:
                                cardNo = cardNo.Substring(0, 2) + "****";//截取
                                break;
                            case 2:
                                cardNo = cardNo.Substring(0, 1) + "****";//截取
                                cardNo = cardNo.Substring(0, 1) + "****";//截取
                                break;
                        }

                        data.print("会员号::" + cardNo, true);
                    }

                    data.print(payModel.name + ":" + Format(payModel.price), true);
                    if (payModel.name.EqualsAnyOne(new string[] { "微信支付", "支付宝支付" }) && payModel.first_no.NotEmpty())
                        data.print("交易号:" + payModel.first_no, true);
                }

                // Shopping-card balance text prints for card entries of any type, not only "支付"
                // ones.
                string payName = payModel.Name;
                if ((payName.Equals("购物卡") || payName.Equals("购物卡赠送金")) && !string.IsNullOrEmpty(payModel.balance))
                {
                    data.print(payModel.balance, true);
                }
            }
            
            //会员信息
            Member member = order.member;
            if(member != null)
            {
                data.printLine();
                string name = member.name;
                var Length = name.Length;
                // A 2-character name becomes "*" plus its second character. Three or more keep the
                // first and last characters, so "ABCDE" becomes "A*E". One character is unchanged.
                name = Length switch
                {
                    2 => "*" + name.Substring(1),
                    >= 3 => name.Substring(0, 1) + "*" + name.Substring(Length - 1),
                    _ => name
                };

                string cardNo = member.getCardNo();
                // Masking applies only when the cashier setting hides card numbers. Lengths 4–10
                // keep 2 characters at each end, 2–3 keep the first and last, and 11 or more keep
                // the first 3 plus the 4 starting at index 7. For example, "123456" gives
                // "12****56".
                if(!GlobalSetting.Get().CashierSetting.IsShowMemberCardNo)
                {
                    int length = cardNo.Length;
                    cardNo = length switch
                    {
                        >= 4 and < 11 => cardNo.Substring(0, 2) + "****" + cardNo.Substring(length - 2, 2),
                        >= 2 and < 4 => cardNo.First() + "****" + cardNo.Last(),
                        >= 11 => cardNo.Substring(0, 3) + "****" + cardNo.Substring(7, 4),
                        _ => cardNo
                    };
                }
                
                data.print("会员姓名："+name + " 会员号："+ cardNo, true);
                // In offline mode, balance and points print as asterisks instead of member.wallet
                // and member.bonus.
                if (Global.sOfflineMode)
                {
                    data.print("会员余额：***" + " 会员积分："+"***",true);
                }
                else
                {
                    data.print("会员余额："+member.wallet + " 会员积分："+Format(member.bonus),true);
                }
                // Points lines print only when the member record carries non-empty values for
                // them.
                if (!string.IsNullOrEmpty(member.consume_bonus))
                {
                    data.print("本次消费积分:"+member.consume_bonus,true);
                }
                if (!string.IsNullOrEmpty(member.update_bonus))
                    data.print("本次消费获取积分:"+member.update_bonus, true);
            }

            //尾部图片
            string imgs2 = ShopConfigUtils.Get().GetTicketBottom_Img();
            if(imgs2.NotEmpty())
                data.printImg(imgs2);

            string bottomText = GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo;
            if (bottomText.NotEmpty()) {
                data.printLine();
                data.print(bottomText, true);
            }

            // The QR code links to an online order-detail page, built from the shop id and the
            // order number.
            if(ShopConfigUtils.Get().TicketWithOrderQrcode())
                data.printQrCode("https://assistant.example/#orderDetail?shop_id=" + ShopConfigUtils.Get().GetShopId() + "&no=" + orderNo, "电子账单二维码");

            string shoppe_code = order.shoppe_code;
            // shoppe_code prints as a barcode after one blank line, and only when present.
            if (shoppe_code.NotEmpty()) {
                data.feedLine(1);
                data.printBarcode(shoppe_code, true);
            }

            // Each coupon prints as its own block under a repeated title. A paper cut goes between
            // coupons but not after the last one, because the final cut is left to the CutPaper
            // setting.
            if (order.coupon_bundle?.couponList != null) {
                int couponLenth = order.coupon_bundle.couponList.Count;
                foreach(Coupon coupon in order.coupon_bundle.couponList) {
                    data.printLine();
                    data.print(title, true);
                    data.print(coupon.name, true);
                    if (coupon.price != 0)
                        data.print(DecimalUtils.Format(coupon.price)+"元", true);
                    string barCode = coupon.bar_code;
                    if (!TextUtils.isEmpty(barCode))
                        data.printBarcode(barCode, true);
                    if (!TextUtils.isEmpty(coupon.qr_code_url))
                        data.printQrCode(coupon.qr_code_url,"");
                    if (!TextUtils.isEmpty(coupon.bottom_text))
                        data.print(coupon.bottom_text, true);
                    if (!TextUtils.isEmpty(coupon.remark))
                        data.print(coupon.remark, true);

                    int index = order.coupon_bundle.couponList.IndexOf(coupon);
                    if (index != couponLenth - 1)
                        data.paperCut();
                }
            }

            //存在赠送商品则票据提醒
            List<OrderPro> sendPros = order.gift_pro_list;

            // Unclaimed gifts always use the "barcode/name" title, whatever the suffix setting,
            // and are never merged.
            if (sendPros != null && sendPros.Count > 0)
            {
                data.printLine();
                data.print("当前有赠送商品未领取(商品如下：)", true);

                for (int h = 0; h < order.gift_pro_list.Count; h++)
                {
                    OrderPro pro = order.gift_pro_list[h];
                    float realPrice = pro.GetRealPrice();
                    string title2 = (h + 1) + ".";
                    title2 += pro?.Barcode + "/" + pro?.Name;
                    string subTitle = Format(pro.GetSingleRealPrice());
                    string subTitle2 = trim2str(pro.Num,3);
                    if (flag) subTitle2 += "/" + pro.UnitName;
                    string subTitle3 = Format(realPrice);
                    data.print(title2, true);
                    data.print4Str(" ", subTitle2, subTitle, subTitle3);
                }
            }
			
			// The extra feed and cut come from device settings and are added last, so they follow
			// all other content.
			int extraFeedLineCount = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
			if(extraFeedLineCount>0)
				data.feedLine(extraFeedLineCount);
            if(GlobalSetting.Get().DeviceSetting.CutPaper)
                data.paperCut();
           
            List<string[]> print_data = data.getPrintData();
            return print_data;
        }


        /// <summary>
        /// Defaults to 2 decimals. Quantities pass 3.
        /// </summary>
        private static String trim2str(float price,int scale=2)
        {
            return DecimalUtils.Trim2Str(price,scale);
        }

        /// <summary>
        /// Both overloads leave money text to DecimalUtils.Format.
        /// </summary>
        private static String Format(float price)
        {
            return DecimalUtils.Format(price);
        }
        private static String Format(String price)
        {
            return DecimalUtils.Format(price);
        }

        /// <summary>
        /// Both parameters are OrderPro, so the merge loop's call binds to this overload rather
        /// than object.Equals(object, object). Barcode and Num are not compared here, because the
        /// caller checks barcodes and adds the quantities.
        /// </summary>
        private static bool Equals(OrderPro pro1, OrderPro pro2)
        {
            return pro1.IsGift.Equals(pro2.IsGift) && pro1.Price.Equals(pro2.Price) && pro1.GetSingleRealPrice().Equals(pro2.GetSingleRealPrice()) && pro1.DiscountRate.Equals(pro2.DiscountRate) && pro1.UseVipPrice().Equals(pro2.UseVipPrice());
        }

    }

    /// <summary>
    /// Entry points for ticket layouts. POS orders go to TicketFormatPos, and the other layouts put
    /// a title above text built by TicketFormat.
    /// </summary>
    public class TicketFormatV2
    {
        public static List<string[]> Format(Order order, model.Printer printer)
        {
            return TicketFormatPos.Format(order, printer);
        }

        /// <summary>
        /// The body text from TicketFormat prints as one block. Reprints add a centred marker under
        /// the title. The QR code uses order.no, and the barcode is read null-safely from
        /// tiket_info.
        /// </summary>
        public static List<string[]> FormatOnlineOrder(OnlineOrder order, bool isReprint, model.Printer printer)
        {
            string formatText = TicketFormat.FormatOnlineOrder(order, isReprint, printer.spe, null);
            util.PrintData data = new util.PrintData();
            string title = ShopConfigUtils.Get().GetShop().name;
            string set_title = ShopConfigUtils.Get().GetTicketTitleText();
            if (set_title.NotEmpty())
            {
                title = Regex.Replace(set_title, "{\\$店名}", title);
            }
            data.Center(title, printer.spe, "小号");
            if (isReprint)
                data.Center("重打单", printer.spe, "小号");

            data.print(formatText, true);

            //后台开启广告二维码功能需通过该订单展示
            if (ShopConfigUtils.Get().TicketWithOrderQrcode())
            {
                data.printQrCode("https://assistant.example/#orderDetail?shop_id=" + ShopConfigUtils.Get().GetShopId() + "&no=" + order.no, "电子账单二维码");
            }

            //打印订单货架码
            string shoppeCode = order.tiket_info?.shoppe_code;
            if (shoppeCode.NotEmpty())
            {
                data.feedLine(1);
                data.printBarcode(shoppeCode, true);
            }
            //额外走纸行
            int extraFeedLineCount = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
            if (extraFeedLineCount > 0)
            {
                data.feedLine(extraFeedLineCount);
            }
            //是否切纸
            if (GlobalSetting.Get().DeviceSetting.CutPaper)
            {
                data.paperCut();
            }

            return data.getPrintData();
        }

        /// <summary>
        /// Same structure as the online-order ticket, without the QR code or barcode.
        /// </summary>
        public static List<string[]> FormatTQRefundOrder(Map<string, string> map, bool isReprint, model.Printer printer)
        {
            string formatText = TicketFormat.FormatTQRefunOrder(map, isReprint, printer.spe, null);
            util.PrintData data = new util.PrintData();
            string title = ShopConfigUtils.Get().GetShop().name;
            string set_title = ShopConfigUtils.Get().GetTicketTitleText();
            if (set_title.NotEmpty())
            {
                title = Regex.Replace(set_title, "{\\$店名}", title);
            }
            data.Center(title, printer.spe, "小号");
            if (isReprint)
                data.Center("重打单", printer.spe, "小号");

            data.print(formatText, true);

            //额外走纸行
            int extraFeedLineCount = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
            if (extraFeedLineCount > 0)
                data.feedLine(extraFeedLineCount);
            //是否切纸
            if (GlobalSetting.Get().DeviceSetting.CutPaper)
                data.paperCut();

            return data.getPrintData();
        }

        /// <summary>
        /// A null or empty map returns empty print data with no title. Missing keys print their
        /// label with an empty value because of the ?. calls.
        /// </summary>
        public static List<string[]> Format(ParamsMap map, model.Printer printer)
        {
            util.PrintData data = new util.PrintData();
            if (map == null || map.Count <= 0)
                return data.getPrintData();
            string title = ShopConfigUtils.Get().GetShop().name;
            string set_title = ShopConfigUtils.Get().GetTicketTitleText();
            if (set_title.NotEmpty())
            {
                title = Regex.Replace(set_title, "{\\$店名}", title);
            }
            data.Center(title, printer.spe, "小号");
            data.print("\n", true);
            data.print("原充值单号：" + map.Get("no")?.ToString(), true);
            data.print("退款时间：" + map.Get("create_time")?.ToString(), true);
            data.print("退款方式：" + map.Get("pay_method")?.ToString(), true);
            data.print("退款金额：" + map.Get("price")?.ToString(), true);
            data.print("扣款金额：" + map.Get("original_price")?.ToString(), true);
            data.printLine();
            string vip_no = map.Get("vip_no").ToString();
            ParamsMap param = new ParamsMap();
			param.Put("phone", vip_no).Put("vip_no", vip_no);
			// A blocking member query that sends vip_no as both phone and vip_no. The 10 is passed
			// as the request timeout argument.
			QueryMemberResult result = HttpRequester.PostSync<QueryMemberResult>(ApiClient.QUERY_MEMBER, param, 10, "");
            Member member = result.result;
            // When no member is found, a new empty list is returned and the refund lines already
            // added are dropped.
            if (member == null)
                return new List<string[]>();

			{
				//修正后台会员列表数据异常：缺少vip_no使用card_no兼容
				if(string.IsNullOrEmpty(member.vip_no)){
					member.vip_no = member.card_no;
				}
				
				string name = member.name;
				var Length = name.Length;
				// Uses the same name masking as the POS member block.
				name = Length switch
				{
					2 => "*" + name.Substring(1),
					>= 3 => name.Substring(0, 1) + "*" + name.Substring(Length - 1),
					_ => name
				};

				string vipNo = member.vip_no;
				var voLength = vipNo.Length;
				// 11 or more characters keep the first 3 plus the 4 from index 7, and 4–10 keep 2
				// at each end. Shorter numbers are not masked, unlike the POS block, which also
				// masks lengths 2–3.
				vipNo = voLength switch
				{
					>= 11 => vipNo.Substring(0, 3) + "****" + vipNo.Substring(7, 4),
					>= 4 and < 11 => vipNo.Substring(0, 2) + "****" + vipNo.Substring(voLength - 2, 2),
					_ => vipNo
				};

				data.print("会员：" + name, true);
				data.print("会员号：" + vipNo, true);
				// Balance and points print without the offline-mode masking used on POS receipts.
				data.print("会员余额：" + member.wallet, true);
				data.print("会员积分：" + member.bonus, true);
			}
            data.printLine();
            //额外走纸行
            int extraFeedLineCount = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
            if(extraFeedLineCount>0)
            {
                data.feedLine(extraFeedLineCount);
            }
            //是否切纸
            if(GlobalSetting.Get().DeviceSetting.CutPaper)
            {
                data.paperCut();
            }

            return data.getPrintData();

		}
    }
    
    
}
