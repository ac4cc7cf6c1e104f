/*
 * Validates vouchers against an order and picks the one to apply. isEnable runs a chain of checks
 * and throws through Err on the first failure, so it never returns false. It also caps the
 * voucher's price at the amount the voucher may cover, which changes the voucher object.
 * CheckPriceAllow handles the spending-threshold part of that chain. GetBestOne sorts the
 * candidates by price, highest first, and returns the first one that passes isEnable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.coupon;
using lorverel.module.order.model;

namespace lorverel.util
{
    public static class CouponUtils
    {
        public static Voucher GetBestOne(List<Voucher> coupon_list, Order order)
        {
            try
            {
                // Sorts the caller's list in place, highest price first. If the sort throws, the
                // error is logged and the list is tried in its current order.
                coupon_list.Sort((v1, v2) => DecimalUtils.Trim(v2.price).CompareTo(DecimalUtils.Trim(v1.price)));
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "Sort异常");
            }

            Voucher voucher = null;
            string errMsg = null;
            foreach (var coupon in coupon_list)
            {
                try
                {
                    if (isEnable(coupon, order))
                    {
                        voucher = coupon;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A failing voucher is skipped. Only the message of the last failure is kept
                    // for the final exception.
                    errMsg = e.Message;
                }
            }

            if (voucher != null) return voucher;
            throw new Exception(TextUtils.isEmpty(errMsg) ? "优惠券不可用" : "优惠券不可用：" + errMsg);
        }
        
        public static bool isEnable(Voucher voucher, Order order , List<Voucher> mVoucherList = null)
        {
            var status = voucher.status;
            if (!string.IsNullOrEmpty(status) && !status.Equals("未使用")) Err("该券" + status);

            var week_days = voucher.week_days;
            if (!string.IsNullOrEmpty(week_days))
            {
                var day = (int) DateTime.Now.DayOfWeek;
                // DayOfWeek numbers Sunday as 0. Mapping it to 7 gives Monday 1 through Sunday 7,
                // so week_days "1,3,7" allows Sunday. The check is a plain substring match on that
                // string.
                day = day == 0 ? 7 : day;
                if (!week_days.Contains(day + "")) Err("该券在当前时间不可用");
            }

            var notOther = !TextUtils.isEmpty(voucher.allow_other_discount) && voucher.allow_other_discount.Equals("否");
            // Fails when the voucher forbids other discounts and the order already has any "优惠"
            // payment other than one named "抹零".
            foreach (var m_ in order.pay_list.Where(
                payMethod => payMethod.type.Equals("优惠") && !payMethod.name.Equals("抹零")))
            {
                if (notOther) Err("该券不与它优惠共享");
            }

            if (voucher.stack_num != 0)
            {
                // Counts coupon payments already on the order whose card_no starts with "SV" or
                // "sv". With stack_num 2 and two such payments, a third coupon is refused.
                var cardNoNum = order.pay_list.Count(payMethod =>
                    payMethod.type.Equals("优惠") && payMethod.is_coupon && (payMethod.card_no.StartsWith("SV") ||
                                                                            payMethod.card_no.StartsWith("sv")));
                if (voucher.stack_num <= cardNoNum) Err("该类型券最多可用" + voucher.stack_num + "张");
            }

            var listPro = 0f;
            var voucherPrice = DecimalUtils.Parse(voucher.price);
            var except_cate_id = voucher.except_cate_id;
            if (!string.IsNullOrEmpty(except_cate_id))
            {
                // Wrapping both sides in commas makes the match exact, so category 1 does not
                // match ",12,". With no except_cate_id, listPro stays 0 and is later replaced by
                // the unpaid amount.
                listPro += order.pro_list
                    .Where(pro => !("," + except_cate_id + ",").Contains("," + pro.CateId + ","))
                    .Sum(pro => pro.GetRealPrice());
            }

            var type = voucher.type;
            if (!string.IsNullOrEmpty(type) && type.Equals("套餐券"))
            {
                OrderPro orderPro = null;
                // For a "套餐券", the voucher's value becomes the single original price of the first
                // combo line whose ProId matches package_proid.
                foreach (var pro in order.pro_list.Where(pro => pro.ProId.Equals(voucher.package_proid) && pro.IsCombo()))
                {
                    orderPro = pro;
                    voucherPrice = orderPro.GetSingleOriginalPrice();
                    break;
                }

                if (orderPro == null) Err("未找到套餐商品:" + voucher.name);
            }

            listPro = DecimalUtils.Trim(listPro);
            var unpaidPrice = order.getUnpaidPrice();
            // The amount the voucher may cover is capped at the unpaid price; for example, 80
            // eligible with 50 unpaid gives 50.
            if (listPro == 0 || listPro > unpaidPrice) listPro = unpaidPrice;
            CheckPriceAllow(voucher, order, mVoucherList);
            // Shrinks the voucher's stored price to what it may cover. For example, a voucher
            // worth 50 against a cap of 30 has its price set to the string for 30.
            if (voucherPrice > listPro) voucher.price = DecimalUtils.Trim2Str(listPro);
            return true;
        }

        public static void CheckPriceAllow(Voucher voucher, Order order, List<Voucher> mVoucherList = null)
        {
            var limit = DecimalUtils.Parse(voucher.limit);
            var allow = voucher.allow_other_discount;
            // Any non-empty value other than "是" removes already discounted, gift and
            // promotion-reduced products from the threshold sum. An empty value keeps them in.
            bool exclude_discount_pro = !string.IsNullOrEmpty(allow) && !allow.Equals("是");
            var except_categorys = voucher.range_except_categorys;
            var except_pros = voucher.range_except_pros;
            if (!string.IsNullOrEmpty(except_categorys))
            {
                except_categorys = "," + except_categorys + ",";
            }

            if (!string.IsNullOrEmpty(except_pros))
            {
                except_pros = "," + except_pros + ",";
            }

            string rang_pro_ids = "";
            string rang_cate_ids = "";
            var range_type = voucher.range_type;
            var range_list = voucher.range_list;
            // A range type containing "分类" restricts the sum to the listed categories; otherwise
            // one containing "商品" restricts it to the listed products. Any other type applies no
            // restriction.
            if (!TextUtils.isEmpty(range_type) && !TextUtils.isEmpty(range_list))
            {
                range_list = "," + range_list + ",";
                if (range_type.Contains("分类"))
                {
                    rang_cate_ids = range_list;
                }
                else if (range_type.Contains("商品"))
                {
                    rang_pro_ids = range_list;
                }
            }

            var listPro = order.pro_list.Where(pro => !exclude_discount_pro || !pro.IsDiscounted() && !pro.IsGift && !pro.HasReduceOfPromotion())
                .Select(pro => new {pro, cate_id = "," + pro.CateId + ","})
                .Select(a => new {tm = a, pro_id = "," + a.pro.ProId + ","})
                .Where(b => TextUtils.isEmpty(except_categorys) || !except_categorys.Contains(b.tm.cate_id))
                .Where(b => TextUtils.isEmpty(except_pros) || !except_pros.Contains(b.pro_id))
                .Where(b => TextUtils.isEmpty(rang_cate_ids) || rang_cate_ids.Contains(b.tm.cate_id))
                .Where(b => TextUtils.isEmpty(rang_pro_ids) || rang_pro_ids.Contains(b.pro_id))
                .Sum(b => b.tm.pro.GetRealPrice());
            if (mVoucherList != null && mVoucherList.Count > 0)
            {
                // Limits of vouchers already marked "已使用" are deducted from the eligible sum. For
                // example, 100 eligible minus used limits of 30 leaves 70, which fails a limit of
                // 80.
                var totalUserPrice= mVoucherList.Where(voucher1 => voucher1.status.NotEmpty() && voucher1.status.Equals("已使用")).Sum(vou => DecimalUtils.Trim(vou.limit));
                listPro = listPro - totalUserPrice;
            }

            if (listPro < limit) Err("不满足优惠门槛" + limit + "元");
        }

        /// <summary>
        /// Every check reports failure by throwing a plain Exception, and GetBestOne passes its
        /// message on.
        /// </summary>
        private static void Err(string errMsg)
        {
            throw new Exception(errMsg);
        }
    }
}
