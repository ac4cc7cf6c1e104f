/*
 * Holds one point-of-sale order: product lines in pro_list and a pay_list where real payments have
 * type "支付" and every price reduction (discounts, gifts, member prices, promotions, bonus trade,
 * 抹零) is stored as a "优惠" entry. Because of this, the sum of all pay entries is what balances
 * against the lines' original total. Most mutating methods change line fields such as discount
 * rate, member-price index or promotion differences, then call recountDiscountPrice, which
 * rebuilds the derived "优惠" entries from the lines. Member login and logout, friend prices and
 * most cancel methods follow that pattern under lock(this). Order and serial numbers are assigned
 * lazily on first request.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.coupon;
using lorverel.module.database.dbhelper;
using lorverel.module.member.model;
using lorverel.module.order.@event;
using lorverel.module.product.model;
using lorverel.module.promotion.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.order.model
{
    public class Order
    {
        /// <summary>
        /// Empty until getNo or regenNo generates a value or setNo assigns one; clear empties it
        /// again, so the next getNo reserves a fresh number.
        /// </summary>
        private string no{ get;set; }
        /// <summary>
        /// -1 means no serial number yet; getSerialNoStr, getSerialNoInt and getHangUpNoStr fill it
        /// on their first call, and clear and the initializer restore -1.
        /// </summary>
        private int serial_no = -1;
        public string remark{ get; set; } = "";
        public string create_time{ get; set; } = "";
        public string finish_time{ get; set; } = "";
        public float change_price{ get; set; } = 0;
        public bool  isFriendPrice{ get; set; } = false;
        /// <summary>
        /// Order kind; clear resets it to this value, and IsRefundOrder and IsCashRefundOrder
        /// compare it against their own literals.
        /// </summary>
        public string type { get; set; } = "销售";
        public bool isSetOrderBargain{ get; set; } = false;
        public bool isQuickPayOrder{ get; set; } = false;
        public bool isManuallyAffirm{ get; set; } = false;

        public Member member { get; set; }
        public Staff sale_staff { get; set; }
        public Staff staff { get; set; }

        /// <summary>
        /// Added to the "支付" total in GetRealPaidPrice together with change_price; clear zeroes it.
        /// </summary>
        public float save_price { get; set; }

        public string shoppe_code { get; set; }
        public string consume_bonus { get; set; }

        public CouponBundle coupon_bundle { get; set; }

        /// <summary>
        /// Lines whose original prices make up getTotalPrice; recountDiscountPrice derives the "优惠"
        /// pay entries from their discount, gift, member-price and promotion fields.
        /// </summary>
        public List<OrderPro> pro_list = new List<OrderPro>();
        /// <summary>
        /// Copy shares this list's items with the new order, and clear leaves it as it is.
        /// </summary>
        public List<OrderPro> gift_pro_list = new List<OrderPro>();
        public List<Product> need_refund_pro_list = new List<Product>();
        /// <summary>
        /// Holds both real payments (type "支付") and reductions (type "优惠"); getPaidPrice sums all
        /// of them, so a reduction counts toward paying the original total.
        /// </summary>
        public List<PayMethod> pay_list = new List<PayMethod>();
        public bool IsDiscount = false;

        /// <summary>
        /// True while recountDiscountPrice runs: a line it splits off through OrderManager.addPro is
        /// added without starting another recount.
        /// </summary>
        [JsonIgnore]
        public bool IsRecounting { get; private set; }

        public bool IsRefundOrder()
        {
            // NotEmpty guards the comparison against a null or empty type.
            return StringExtensions.NotEmpty(type) && StringExtensions.EqualsAnyOne(type, "退货单");
        }

        public bool IsCashRefundOrder()
        {
            return StringExtensions.NotEmpty(type) && type.Equals("现金退货单");
        }

        /// <summary>
        /// Sums only the "优惠" entries, i.e. the reductions, and trims to two decimals; an empty
        /// pay_list gives 0.
        /// </summary>
        public float getDiscountsPrice() { 

            float price = 0;
            foreach (PayMethod method in pay_list)
            {
                if (method.type.Equals("优惠")) {
                    price += method.price;
                }
            }
            return DecimalUtils.Trim(price, 2);
        }

        /// <summary>
        /// Sums every entry regardless of type, so reductions count as paid; isPayup and
        /// getUnpaidPrice depend on this.
        /// </summary>
        public float getPaidPrice()
        {
            float price = 0;
            foreach (var method in pay_list)
            {
                price += method.price;
            }

            return DecimalUtils.Trim(price, 2); 
        }

        /// <summary>
        /// Original line total minus all pay entries. Both operands are cast to decimal before
        /// subtracting, so the difference is taken in decimal, e.g. 10.3 − 10.1 gives 0.2 after
        /// trimming. The result is negative when the pay entries exceed the total.
        /// </summary>
        public float getUnpaidPrice()
        {
            float totalPrice = getTotalPrice();
            float paidPrice  = getPaidPrice();

            return DecimalUtils.Trim((decimal)totalPrice - (decimal)paidPrice, 2);
        }

        /// <summary>
        /// Sums only the "支付" entries, the money actually tendered.
        /// </summary>
        public float getPayTypePrice()
        {
            float price = 0;
            foreach (var method in pay_list)
            {
                if (method.type.Equals("支付"))
                    price += method.price;
            }

            return DecimalUtils.Trim(price, 2);
        }

        /// <summary>
        /// Tendered amount plus change_price and save_price, e.g. 50 in "支付" entries with
        /// change_price 2 and save_price 0 gives 52.
        /// </summary>
        public float GetRealPaidPrice()
        {
            return DecimalUtils.Trim(getPayTypePrice() + change_price + save_price, 2);
        }

        /// <summary>
        /// Adjusts the single "抹零" reduction. The first matching entry is removed when
        /// fraction_price is 0, overwritten when reset is true, or otherwise increased, e.g. 0.30
        /// plus 0.20 gives 0.50. The method returns right after touching that entry, so the Remove
        /// does not continue the enumeration. With no existing entry, a nonzero amount adds a new
        /// one, and isAuto reaches only that factory call.
        /// </summary>
        public void Fraction(float fraction_price, bool isAuto = false, bool reset = false)
        {

            foreach (var method in pay_list.Where(method => method.name.Equals("抹零") && method.type.Equals("优惠")))
            {
                if (fraction_price == 0)
                {
                    pay_list.Remove(method);
                }
                else
                {
                    method.price = DecimalUtils.Trim(reset ? fraction_price : method.price + fraction_price, 2);
                }
                return;
            }

            if (fraction_price != 0) pay_list.Add(PayMethod.newCleanFractionPaymethod(fraction_price, isAuto));
        }

        /// <summary>
        /// The first "议价优惠" reduction is removed and a new entry for fraction_price is appended at
        /// the end of pay_list, even when fraction_price is 0. Only when no such entry exists does
        /// a zero amount add nothing.
        /// </summary>
        public void NegotiatedPrice(float fraction_price, bool isAuto = false, bool reset = false)
        {
            foreach (var method in pay_list)
            {
                if (method.name.Equals("议价优惠") && method.type.Equals("优惠"))
                {
                    pay_list.Remove(method);
                    pay_list.Add(PayMethod.newNegotiatedPricePaymethod(fraction_price));
                    return;
                }
            }
            if (fraction_price != 0) pay_list.Add(PayMethod.newNegotiatedPricePaymethod(fraction_price));
        }

        /// <summary>
        /// Returns the first "抹零" reduction trimmed to two decimals, or 0 when there is none.
        /// </summary>
        public float getFractionPrice()
        {
            foreach (var method in pay_list)
            {
                if (method.name.Equals("抹零") && method.type.Equals("优惠"))
                    return DecimalUtils.Trim(method.price, 2);
            }

            return 0;
        }


        /// <summary>
        /// Each coupon reduction is trimmed before summing; the sum itself is returned as
        /// accumulated.
        /// </summary>
        public float getCouponDiscountPrice()
        {
            float price = 0;
            foreach (var method in pay_list)
            {
                if(method.is_coupon && method.type.Equals("优惠"))
                    price += DecimalUtils.Trim(method.price, 2);

            }
            return price;
        }

        /// <summary>
        /// Counts coupon entries with that name whatever their type, returning the count as a
        /// float.
        /// </summary>
        public float getCouponDiscountCountByName( string name)
        {
            int count = 0;
            foreach (var method in pay_list)
            {
                if (method.is_coupon && method.name.Equals(name) )
                    count = count + 1;

            }
            return count;
        }

        /// <summary>
        /// Set from outside the class; Copy carries it over and clear resets it to 0.
        /// </summary>
        public float orderRealityPrice { get; set; }

        /// <summary>
        /// The order total is the lines' original price before any reduction, because reductions
        /// are settled as "优惠" pay entries instead.
        /// </summary>
        public float getTotalPrice()
        {
            return getProOriginalPrice();
        }

        /// <summary>
        /// Sum of each line's GetRealPrice, i.e. after line-level pricing, trimmed to two decimals;
        /// getRealPrice trims it again without change.
        /// </summary>
        public float getProRealPrice()
        {
            float price = 0;
            foreach (var pro in pro_list) {
                price += pro.GetRealPrice();
            }

            return DecimalUtils.Trim(price, 2);
        }

        public float getRealPrice()
        {
            return DecimalUtils.Trim(getProRealPrice(), 2);
        }

        public float getProOriginalPrice()
        {
            float price = 0;
            foreach (var pro in pro_list)
            {
                price += pro.GetTotalOriginalPrice();
            }

            return DecimalUtils.Trim(price, 2);
        }

       /// <summary>
       /// Applies discountRate to lines that are undiscounted or were discounted by "整单打折", have no
       /// PromotionId and are not undiscountable; force skips all three tests. A rate above 1 first
       /// resets Price to OriginalPrice and multiplies it, e.g. original 10 at 1.2 gives 12, before
       /// the rate and discount_from go to SetDiscountRate. The reductions are rebuilt afterwards.
       /// </summary>
       public void Discount(float discountRate, bool force = false, string  discount_from= "整单打折")
       {

            foreach (var pro in pro_list.Where(pro => (force || (!pro.IsDiscounted() || pro.DiscountFrom == "整单打折") && string.IsNullOrEmpty(pro.PromotionId) && !pro.IsUnDiscount())))
            {
                if (discountRate > 1f)
                {
                    pro.Price = pro.OriginalPrice;
                    pro.Price = DecimalUtils.Trim(discountRate * pro.Price, 2);
                }
                pro.SetDiscountRate(discountRate, discount_from);
            }

            recountDiscountPrice();
        }

        public void SetIsDiscount(bool isDiscount = false)
        {
            this.IsDiscount = isDiscount;
        }

        public bool GetIsDiscount()
        { return IsDiscount; }

        /**
         * 重统计折扣
         */
        public void recountDiscountPrice(){
            // Rebuilds the derived "优惠" entries in three passes. First, totals per reduction
            // category are summed over the lines. Next, existing entries of each category are
            // updated or removed. Last, entries are appended for categories that still have a
            // total but no entry. An entry matching none of the category checks is left as it is.
            IsRecounting = true;
            float discount = 0;
            float gift     = 0;
            float vip_diff = 0;
            float promotion_diff = 0;
            float par_money_diff = 0;
            float part_combo_diff = 0;
            float special_combo_diff = 0;
            float pro_vip_diff_date = 0;
            float extra_special_diff = 0;
            float second_special_diff = 0;
            float mass_retail_diff = 0;

            float calc_bonus = 0;
            float calc_trade_price = 0;

            float friend_pro_vip_diff = 0;

            float friend_pro_diff = 0;

            //本单除掉赠品后的原价统计
            foreach (OrderPro pro in pro_list) {
                // Gift lines contribute only their gift price and are skipped for every other
                // category.
                if (pro.IsGift)
                {
                    gift += pro.GetGiftPrice();
                    continue;
                }
                // Discounted lines add to the discount total and still fall through to the
                // member-price or promotion checks below.
                if (pro.IsDiscounted())
                {
                    discount += pro.getDiscountedPrice();
                    // 会员价参加了特价促销（原价等于特价促销后的价格）
                    if (pro.isFriendPro && pro.DiscountFrom.Equals("特价促销")) {
                        friend_pro_diff += pro.getDiscountedPrice();
                    }
                }

                // A line counts toward member price or toward the promotion categories, never
                // both; every promotion difference sits in the else branch.
                if (pro.UseVipPrice())
                {
                    // The member-price reduction per line is the original total minus getVipPrice,
                    // e.g. 30 against 27 adds 3.
                    vip_diff += DecimalUtils.Trim(pro.GetTotalOriginalPrice() - pro.getVipPrice(), 2);
                    if (pro.isFriendPrice) friend_pro_vip_diff += DecimalUtils.Trim(pro.GetTotalOriginalPrice() - pro.getVipPrice(), 2);
                }
                else
                {
                    float num                     = pro.Num;
                    float diff_price              = pro.PromotionDiffPrice;
                    float meetPrice               = 0;

                    // A promotion difference above 0 at two decimals is counted as original total
                    // minus GetSingleRealPriceV2, and only when positive. Otherwise the per-unit
                    // staged difference times Num goes to par_money_diff, e.g. 1.5 × 4 = 6.
                    if (DecimalUtils.Diff(diff_price, 0, 2) > 0)
                    {
                        float old_price = pro.GetTotalOriginalPrice();
                        float new_price = pro.GetSingleRealPriceV2();
                        if (old_price > new_price)
                            promotion_diff += DecimalUtils.Trim(old_price - new_price, 2);
                    }
                    else {
                        float staged_diff_price = pro.PromotionStagedDiffPrice;
                        if (staged_diff_price > 0)
                        {
                            par_money_diff += DecimalUtils.Trim(staged_diff_price * num, 2);
                        }
                    }
                   

                    // Combo, special-combo, extra-special, second-special and mass-retail
                    // differences are per-unit amounts multiplied by Num, e.g. 2 × 3 units adds 6.
                    meetPrice = pro.PromotionComboDiffPrice;
                    if (meetPrice > 0)
                    {                        
                       part_combo_diff += DecimalUtils.Trim(meetPrice * num, 2);
                    }

                    meetPrice = pro.PromotionSpecialComboDiffPrice;
                    if (meetPrice > 0)
                    {
                        special_combo_diff += DecimalUtils.Trim(meetPrice * num, 2);
                    }

                    // Bonus trade counts only for lines with a positive trade_price that use
                    // bonus. calc_bonus is the points required and calc_trade_price the amount
                    // covered, both scaled by Num.
                    float trade_diff_price = pro.trade_price;
                    if (trade_diff_price > 0 && pro.UseBonus())
                    {
                        calc_bonus             += DecimalUtils.Trim(pro.trade_bonus * num, 2);
                        calc_trade_price       += DecimalUtils.Trim(trade_diff_price * num, 2);
                    }

                    meetPrice = 0;
                    if (meetPrice > 0)
                    {
                        pro_vip_diff_date += DecimalUtils.Trim(meetPrice * num, 2);
                    }

                    float extra_diff = pro.ExtraSpecialDiffPrice;
                    if (extra_diff > 0)
                    {
                        
                        extra_special_diff += DecimalUtils.Trim(extra_diff * num, 2);
                    }

                    meetPrice = pro.SecondSpecialPriceDiffPrice;
                    if (meetPrice > 0)
                    {
                        second_special_diff += DecimalUtils.Trim(meetPrice * num, 2);
                    }

                    meetPrice = pro.MassRetailDiffPrice;
                    if (meetPrice > 0)
                    {
                        mass_retail_diff += DecimalUtils.Trim(meetPrice * num, 2);
                    }
                }
            }
            // Friend amounts are taken out of the discount and member-price totals and recombined
            // into friend_vip_price_diff, so each reduction lands in exactly one entry.
            if (friend_pro_diff > 0) discount -= friend_pro_diff;
            if (friend_pro_vip_diff > 0) vip_diff -= friend_pro_vip_diff;

            float friend_vip_price_diff = friend_pro_vip_diff + friend_pro_diff;

            bool hasAddDiscount = false;
            bool hasAddGift = false;
            bool hasAddVipPriceDiscount = false;
            bool hasAddPromotionPay = false;
            bool hasAddParMoneyPay = false;
            bool hasAddComboReducePay = false;
            bool hasAddSpecialComboReducePay = false;
            bool hasAddBonusTradePay = false;
            bool hasAddProVipDiacountDatePay = false;
            bool hasAddProExtraSpecialDiffPrice = false;
            bool hasAddProSecondSpecialPriceDiffPrice = false;
            bool hasAddProMassRetailPriceDiffPrice = false;

            //先移除之前的计算结果
            RemovePayByName("好友会员价优惠");

            // The friend entry was removed just before this loop and is recreated from the fresh
            // total after it. RemoveAt(i--) steps the index back so the element that slides into
            // slot i is not skipped. A category whose total is not positive loses its entry.
            for (int i = 0; i < pay_list.Count; i++) {
                PayMethod method = pay_list[i];
                if (method.isDiscount())
                {
                    if (discount > 0)
                    {
                        method.price = discount;
                        hasAddDiscount = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isGift())
                {
                    if (gift > 0)
                    {
                        method.price = gift;
                        hasAddGift = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isVipPriceDiscount())
                {
                    if (vip_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(vip_diff, 2);
                        hasAddVipPriceDiscount = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isPromotionPay())
                {
                    if (promotion_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(promotion_diff, 2);
                        hasAddPromotionPay = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isMeetCountReducePromotionPay())
                {
                    if (par_money_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(par_money_diff, 2);
                        hasAddParMoneyPay = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isComboReducePromotionPay())
                {
                    if (part_combo_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(part_combo_diff, 2);
                        hasAddComboReducePay = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isSpecialComboReducePromotionPay())
                {
                    if (special_combo_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(special_combo_diff, 2);
                        hasAddSpecialComboReducePay = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isBonusTrade())
                {
                    // The entry is kept and updated only when a member is attached and their bonus
                    // covers calc_bonus. With trade value but too little bonus, the entry is left
                    // unchanged and its flag stays false, so the partial allocation after the loop
                    // rewrites it. Without a member or trade value, it is removed.
                    if (calc_trade_price > 0 && isLogined())
                    {
                        if (this.member.bonus >= calc_bonus)
                        { 
                            method.price          = DecimalUtils.Trim(calc_trade_price, 2);
                            method.deduct_bonus   = DecimalUtils.Trim(calc_bonus, 2);
                            hasAddBonusTradePay   = true;
                        }
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isVipDiscountQuotaReduce())
                {
                    // Entries of this kind are dropped on every recount and are not added back
                    // here.
                    pay_list.RemoveAt(i--);
                }
                else if (method.isProVipDiacountDatePay())
                {
                    if (pro_vip_diff_date > 0)
                    {
                        method.price = DecimalUtils.Trim(pro_vip_diff_date, 2);
                        hasAddProVipDiacountDatePay = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isProExtraSpecialDiffPrice())
                {
                    if (extra_special_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(extra_special_diff, 2);
                        hasAddProExtraSpecialDiffPrice = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isProSecondSpecialPriceDiffPrice())
                {
                    // 分出去之后的价差 加 分之后参加二次特价后的价差
                    if (second_special_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(second_special_diff, 2);
                        hasAddProSecondSpecialPriceDiffPrice = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
                else if (method.isMassRetailPriceDiffPrice())
                {
                    if (mass_retail_diff > 0)
                    {
                        method.price = DecimalUtils.Trim(mass_retail_diff, 2);
                        hasAddProMassRetailPriceDiffPrice = true;
                    }
                    else
                    {
                        pay_list.RemoveAt(i--);
                    }
                }
            }
            
            // Appended after the loop, so the update pass never sees it.
            if(friend_vip_price_diff > 0) pay_list.Add(PayMethod.newFriendVipPricePaymethod(friend_vip_price_diff));

            if (!hasAddDiscount && discount > 0)
            {
                pay_list.Add(PayMethod.newDiscountPaymethod(discount)); ;
            }

            if (!hasAddGift && gift > 0)
            {
                pay_list.Add(PayMethod.newGiftPaymethod(gift));
            }

            // Member-price and promotion entries are appended whenever their totals are nonzero;
            // the other categories need a positive total.
            if (!hasAddVipPriceDiscount && vip_diff != 0)
            {
                pay_list.Add(PayMethod.newVipPricePaymethod(DecimalUtils.Trim(vip_diff, 2)));
            }

            if (!hasAddPromotionPay && promotion_diff != 0)
            {
                pay_list.Add(PayMethod.newPromotionPaymethod(DecimalUtils.Trim(promotion_diff, 2)));
            }

            // When the member's balance is short, bonus is granted greedily. The line with the
            // largest Trade_bonus is taken whole while the balance strictly exceeds it. A line
            // that does not fit goes to per-unit allocation if Num is above 1, or loses its bonus
            // otherwise.
            if (!hasAddBonusTradePay && calc_trade_price > 0 && isLogined())
            {
                float currBonus = this.member.bonus;
                if (currBonus >= calc_bonus) {
                    pay_list.Add(PayMethod.newBonusTradePayMethod(DecimalUtils.Trim(calc_trade_price, 2), DecimalUtils.Trim(calc_bonus, 2), getNo()));
                }
                else {
                    List<OrderPro> ls = new List<OrderPro>();
                    foreach (var pro in pro_list) {
                        if (pro.UseBonus())  ls.Add(pro);;
                    }
                    List<OrderPro> fullBonusPer = new List<OrderPro>();
                    List<OrderPro> singleBonusPer = new List<OrderPro>();
                    if (ls!=null && ls.Count > 0)
                    {
                        bool again = true;
                        while (again)
                        {
                            // E.g. with balance 500 and lines of Trade_bonus 300 and 250, the 300
                            // line is taken whole, leaving 200. The 250 line then goes to per-unit
                            // allocation if its Num exceeds 1; otherwise its bonus is cancelled.
                            // Ties keep the earliest line.
                            OrderPro maxBonus = GetMaxBonus(ls);
                            
                            if (currBonus > maxBonus.Trade_bonus)
                            {

                                fullBonusPer.Add(maxBonus);
                                ls.Remove(maxBonus);
                                currBonus -= maxBonus.Trade_bonus;
                            }
                            else {
                                if (maxBonus.Num > 1) { 
                                    singleBonusPer.Add(maxBonus);
                                    ls.Remove(maxBonus);
                                }
                                else {
                                    CancelBonus(maxBonus);
                                    ls.Remove(maxBonus);
                                }
                                
                            }
                            if (ls.Count < 1) {
                                again = false;
                                break;
                            }
                        }
                    }
                    // Whole-granted lines contribute their Trade_bonus plus trade_price times Num.
                    float calcBonus = 0;
                    float calcBonusTradePrice = 0;
                    if (fullBonusPer.Count > 0) {
                        foreach (var bonusForPro in fullBonusPer)
                        {
                            calcBonus += bonusForPro.Trade_bonus;
                            calcBonusTradePrice += bonusForPro.trade_price * bonusForPro.Num;
                        }
                    }

                    if (singleBonusPer.Count > 0)
                    {
                        bool again2 = true;
                        while (again2)
                        {
                            // Per-unit allocation starts with the smallest trade_bonus and grants
                            // as many units as the balance strictly covers.
                            OrderPro minBonus = GetMinBonus(singleBonusPer);
                            if (currBonus > minBonus.trade_bonus)
                            {
                              // E.g. balance 250, trade_bonus 100, Num 5: vaildNum = floor(2.5) =
                              // 2, adding 200 points and 2 × trade_price and leaving 50. The other
                              // 3 units move to a copied line with its bonus cancelled, added
                              // through OrderManager, while the original line keeps 2 units.
                              int vaildNum = (int)Math.Floor(currBonus / minBonus.trade_bonus);
                                calcBonus += minBonus.trade_bonus * vaildNum;
                                calcBonusTradePrice += minBonus.trade_price * vaildNum;
                                currBonus -= minBonus.trade_bonus * vaildNum;


                                OrderPro pro = minBonus.Copy();
                                pro.Num = minBonus.Num - vaildNum;
                                minBonus.Num = vaildNum;
                                OrderManager.Get().addPro(pro, false);
                                CancelBonus(pro);

                                singleBonusPer.Remove(minBonus);                                
                            }
                            else {
                                singleBonusPer.Remove(minBonus);
                                CancelBonus(minBonus);
                            }
                            if (singleBonusPer.Count < 1)
                            {
                                again2 = false;
                                break;
                            }
                        }
                    }
                    // The update pass may have left a bonus-trade entry with stale amounts; every
                    // such entry is rewritten here, and a new one is appended only if none exists.
                    if (calcBonusTradePrice > 0) {
                        bool hasExit = false;
                        foreach (var bonusTrade in pay_list) {
                            
                            if (bonusTrade.isBonusTrade()) {
                                bonusTrade.price           = DecimalUtils.Trim(calcBonusTradePrice, 2);
                                bonusTrade.deduct_bonus    = DecimalUtils.Trim(calcBonus, 2);
                                hasExit                    = true;
                            }
                        }
                        if(!hasExit) pay_list.Add(PayMethod.newBonusTradePayMethod(DecimalUtils.Trim(calcBonusTradePrice, 2),  DecimalUtils.Trim(calcBonus, 2), getNo()));
                    }
                }
                

            }
            
            if (!hasAddParMoneyPay && par_money_diff > 0)
            {
                pay_list.Add(PayMethod.newMeetCountReducePayMethod(DecimalUtils.Trim(par_money_diff, 2)));
            }

            if (!hasAddComboReducePay && part_combo_diff > 0)
            {
                pay_list.Add(PayMethod.newComboReducePayMethod(DecimalUtils.Trim(part_combo_diff, 2)));
            }
            if (!hasAddSpecialComboReducePay && special_combo_diff > 0)
            {
                pay_list.Add(PayMethod.newSpecialComboReducePayMethod(DecimalUtils.Trim(special_combo_diff, 2)));
            }
            
            if (!hasAddProVipDiacountDatePay && pro_vip_diff_date > 0)
            {
                pay_list.Add(PayMethod.NewProVipDiacountDatePayMethodrice(DecimalUtils.Trim(pro_vip_diff_date, 2)));
            }
            if (!hasAddProExtraSpecialDiffPrice && extra_special_diff > 0)
            {
                pay_list.Add(PayMethod.NewProExtraSpecialDiffPrice(DecimalUtils.Trim(extra_special_diff, 2)));
            }
            if (!hasAddProSecondSpecialPriceDiffPrice && second_special_diff > 0)
            {
                pay_list.Add(PayMethod.NewProSecondSpecialPriceDiffPrice(DecimalUtils.Trim(second_special_diff, 2)));
            }
            if (!hasAddProMassRetailPriceDiffPrice && mass_retail_diff > 0)
            {
                pay_list.Add(PayMethod.NewProMassRetailPriceDiffPrice(DecimalUtils.Trim(mass_retail_diff, 2)));
            }
            IsRecounting = false;
        }

        /// <summary>
        /// Linear scan from the first element, so the list must be non-empty; both allocation loops
        /// stop once their list is empty. Ties keep the earlier line.
        /// </summary>
        private OrderPro GetMaxBonus(List<OrderPro> list)
        {
            OrderPro orderPro = list[0];
            for (int i = 0; i < list.Count; i++)
            {
                if (orderPro.Trade_bonus < list[i].Trade_bonus) orderPro = list[i];
            }
            return orderPro;
        }

        /// <summary>
        /// Same scan as GetMaxBonus but over trade_bonus, picking the smallest.
        /// </summary>
        private OrderPro GetMinBonus(List<OrderPro> list)
        {
            OrderPro orderPro = list[0];
            for (int i = 0; i < list.Count; i++)
            {
                if (orderPro.trade_bonus > list[i].trade_bonus) orderPro = list[i];
            }
            return orderPro;
        }

        /// <summary>
        /// Strips bonus trade from a line by zeroing bonus and trade price, turning off bonus use
        /// and clearing PromotionId and the "tip" attachment, so later recounts no longer count it.
        /// </summary>
        private void CancelBonus(OrderPro pro) {
            pro.trade_bonus = 0;
            pro.trade_price = 0;
            pro.SetUseBonus(false);
            pro.PromotionId = "";
            pro.RemoveAttachValue("tip");
        }
        /**
       * 是否已经登陆
       */
        public bool isLogined(){
            // recountDiscountPrice builds bonus-trade entries only when this holds.
            return member != null;
        }

        public int getProNumberOfCases()
        {
            return pro_list.Count;
        }

        /// <summary>
        /// Quantities may be fractional, so the sum is trimmed to three decimals.
        /// </summary>
        public float getProSum()
        {
            float num = 0;
            foreach (OrderPro pro in pro_list)
            {
                num += pro.Num;
            }
            return DecimalUtils.Trim(num, 3);
        }
        /// <summary>
        /// Weighed lines (type "散称" with a weight unit) count as one item each; other lines add
        /// their quantity parsed as an int, e.g. Num 3 adds 3.
        /// </summary>
        public int getOrderCount()
        {
            int num = 0;
            foreach (OrderPro pro in pro_list)
            {
                if (pro.Type.Equals("散称") && ProductUtils.isUnitOfWeight(pro.UnitName))
                {
                    num++;
                }
                else
                    num += (DecimalUtils.ParseInt(pro.Num.ToString()));
            }
            return num;
        }

        /**
         * 清空订单
         */
        public void clear(){
            // Resets the order for reuse and also empties the "HMG_FAIL_PAY_INFO" local entry.
            // gift_pro_list, staff, IsDiscount and consume_bonus keep their values.
            pro_list.Clear();
            need_refund_pro_list.Clear();
            pay_list.Clear();
            member = null;
            sale_staff = null;
            no = "";
            change_price = 0;
            save_price = 0;
            isQuickPayOrder = false;
            isFriendPrice = false;
            type = "销售";
            isSetOrderBargain = false;
            remark = "";
            serial_no = -1;
            this.isManuallyAffirm = false;
            create_time = finish_time = "";
            shoppe_code = "";
            coupon_bundle = null;
            this.orderRealityPrice = 0.0f;
            LocalData.Put("HMG_FAIL_PAY_INFO", "", 0f);
        }
        
        /// <summary>
        /// Points deducted by the bonus-trade entry, or 0 when there is none.
        /// </summary>
        public float getBonusTrade() {
            PayMethod method = getBonusTradePay();
            if (method != null)
                return method.deduct_bonus;
            return 0;
        }

        public PayMethod getBonusTradePay() {
            // First entry named "积分换购" with type "优惠", or null.
            return pay_list.FirstOrDefault(method => method.name.Equals("积分换购") && method.type.Equals("优惠"));
        }

        /**
       * 登陆会员
       */
        public void LoginMember(Member m, bool IsMemberPay = false) {
            // A null member is ignored. The member is stored and the login event raised before the
            // config check, so when member pricing is limited to member payment and IsMemberPay is
            // false, the member is attached but no price changes or recount happen.
            if (m == null) return;
            this.member = m;
            OrderEventBus.Get().NotifyForMemberLogin(m);
            if (ShopConfigUtils.Get().GetIsOnlyMemberPayApplyVipPirce() && !IsMemberPay) return;
            lock (this)
            {      
                //会员价活动计算
                bool isActivity = PromotionManager.Get().Promotional(this);
                // Applicable promotions are cancelled and set up again, so they are evaluated with
                // the member attached.
                if (isActivity)
                {
                    PromotionManager.Get().cancelAllPromotion();
                    PromotionManager.Get().setupOrder(this);
                }

                //会员折扣
                float vip_discount_rate         = this.member.getDiscountRate();
                bool isEnableVipPrice           = ShopConfigUtils.Get().IsEnableVipPrice();
                // Member discount applies only for a rate strictly between 0 and 1 that is also
                // enabled in the shop config.
                bool isEnableDiscount           = vip_discount_rate > 0 && vip_discount_rate < 1 && ShopConfigUtils.Get().IsEnableDiscount();
                bool isEnableVipPriceAndDiscout = isEnableVipPrice && isEnableDiscount;

                // 开了折扣则执行会员折扣
                if (isEnableDiscount)
                {
                    // Eligible lines are non-gift, discountable, and either undiscounted or
                    // already discounted by "会员折扣". Their current rate must not be below the
                    // member rate, and they must have no PromotionPlanNo. E.g. with member rate
                    // 0.9, a line at 0.95 is updated while one at 0.8 keeps its better rate.
                    foreach (var pro in pro_list.Where(pro => !pro.IsGift && !pro.IsUnDiscount() && (!pro.IsDiscounted() || pro.DiscountFrom.Equals("会员折扣")) && !(pro.GetDiscountRate() < vip_discount_rate) && !StringExtensions.NotEmpty(pro.PromotionPlanNo)))
                    {
                        // A promotion line gets the member discount only if the activity exists
                        // and shares member discounts; lines without ProId or with a hand-changed
                        // price are skipped too.
                        if (!TextUtils.isEmpty(pro.PromotionId))
                        {
                            PromotionActivity activity = PromotionManager.Get().getPromotionById(pro.PromotionId);
                            bool isSupport = (activity != null && activity.SharedVipDiscount());
                            if(!isSupport)
                            {
                                continue;
                            }
                        }
                        if (StringExtensions.NotEmpty(pro.ProId) && !pro.IsHandChangePrice) pro.SetDiscountRate(vip_discount_rate, "会员折扣");
                    }
                }

                if (isEnableVipPrice)
                {
                    int index       = this.member.getVipPriceIndex();
                    // Member price applies only for an index above 0. Discounted lines keep their
                    // discount unless member price and discount are both enabled, and hand-priced
                    // lines are left alone.
                    if (index > 0)
                    {
                        foreach (OrderPro pro in pro_list) {
                            if (!TextUtils.isEmpty(pro.PromotionId))
                            {
                                PromotionActivity activity = PromotionManager.Get().getPromotionById(pro.PromotionId);
                                bool isSupport = (activity != null && activity.SharedVipDiscount());
                                if (!isSupport)
                                {
                                    continue;
                                }
                            }
                            if (!TextUtils.isEmpty(pro.PromotionPlanNo))  continue;
                            if (pro.IsDiscounted())
                            {
                                if(!isEnableVipPriceAndDiscout) continue;
                            }
                            // 如果主动指定是改价，则跳过会员价真确处理
                            if (!pro.IsHandChangePrice) pro.SetVipPriceIndex(index, false);
                        }
                    }
                }

                // Reductions are rebuilt once, after all line changes.
                recountDiscountPrice();
            }
        }

        /// <summary>
        /// (自动进行)切换不同等级的好友会员价格
        /// </summary>
        /// <param name="index"></param>
        public void SetFriendPrice(int index = 0) {
            // Promotions are cancelled before every line switches to the given member-price index
            // with the friend flag. They are set up again if they were active or now apply, so
            // they are evaluated on the new prices.
            lock (this)
            {
                bool isActivity = PromotionManager.Get().Promotional(this);
                if (isActivity) PromotionManager.Get().cancelAllPromotion();

                int vipPriceIndex = index;
                foreach (OrderPro pro in pro_list){
                    pro.SetVipPriceIndex(vipPriceIndex, true);
                }

                if (isActivity || PromotionManager.Get().Promotional(this))
                { 
                    PromotionManager.Get().setupOrder(this);
                }

                recountDiscountPrice();
            }
        }

        /**
         * 退出登陆
         */
        public void LogoutMenber()
        {
            // The logout event receives the member before it is cleared. Lines then lose their
            // member-price index and any discount whose source is "会员折扣"; other discounts stay.
            OrderEventBus.Get().NotifyForMemberLogout(this.member);
            lock (this)
            {
                this.member = null;
                bool dirty = false;
                foreach (OrderPro orderPro in pro_list)
                {
                    if (orderPro.VipPriceIndex != 0)
                    {
                        orderPro.VipPriceIndex = 0;
                        dirty = true;
                    }
                    if (!orderPro.IsDiscounted() || string.IsNullOrEmpty(orderPro.DiscountFrom) || !orderPro.DiscountFrom.Equals("会员折扣")) continue;
                    orderPro.CancelDiscount();
                    dirty = true;
                }


                // Only the first line that PromotionManager reports as promotional is passed to
                // setup before the loop breaks; the recount runs only if something changed.
                foreach (OrderPro pro in pro_list.Where(pro => PromotionManager.Get().promotional(pro)))
                {
                    PromotionManager.Get().setup(pro);
                    dirty = true;
                    break;
                }

                if (dirty)
                    recountDiscountPrice();
            }
        }

        public bool isPayup(){
            // An order with no lines or no pay entries is never paid up. Otherwise all pay
            // entries, reductions included, must match the original total within 0.001.
            if (pro_list.Count == 0 || pay_list.Count == 0) return false;
            return Math.Abs(getPaidPrice() - getTotalPrice()) < 0.001;
        }

        public string getSerialNoStr()
        {
            // Fetched from the config once and cached in serial_no; the brand title from local
            // data is prefixed.
            if (serial_no == -1) serial_no = ShopConfigUtils.Get().createSerialNo();
            string titlePrefix = LocalData.Get("BRAND_TITLE", "");
            return titlePrefix + serial_no.ToString();
        }

        public string getHangUpNoStr()
        {
            // Shares serial_no with the serial-number getters, so whichever runs first on an order
            // decides which configuration counter supplies the number.
            if (serial_no == -1) serial_no = ShopConfigUtils.Get().createHangUpNo();
            return "第" + serial_no.ToString() + "笔挂单";
        }

        public int getSerialNoInt()
        {
            if (serial_no == -1) serial_no = ShopConfigUtils.Get().createSerialNo();
            return serial_no;
        }

       public string getNo()
        {
            // Generated on first request and kept until regenNo, setNo or clear.
            if(string.IsNullOrEmpty(no))
                no = genOrderNo();
            return no;
        }

        public void regenNo() {
            no = genOrderNo();
        }
        public void setNo(string no) { 
            this.no = no;
        }
        public void setCraetTime(string time) {
            create_time = time;
        }

        /// <summary>
        /// Draws numbers until the DAO reports one not yet stored, then inserts it so later calls
        /// treat it as taken.
        /// </summary>
        private static string genOrderNo(){
            string newNo = SetNewOrderNo();

            bool exist = DaoManager.Get().OrderNoDao().Exists(newNo);
            while (exist)
            {
                newNo = SetNewOrderNo();
                exist = DaoManager.Get().OrderNoDao().Exists(newNo);
            }
            DaoManager.Get().OrderNoDao().Insert(newNo);
            return newNo;
        }

        private static string SetNewOrderNo() {
            // The shop id is left-padded with zeros to six characters, e.g. 123 becomes 000123.
            // Random.Next's upper bound is exclusive, so each random part is 1000 to 9998. The
            // result is "B", the padded id, four random digits, the date as yyMMdd and four more
            // random digits: 21 characters when the id has at most six.
            string shopIdStr = ShopConfigUtils.Get().GetShopId().PadLeft(6, '0');
            Random ran = new Random();
            int randomNum = ran.Next(1000, 9999);   //这里返回的是4位随机数int
            int randomNum2 = ran.Next(1000, 9999);


            //店铺id(6位)+ 随机(4位)+ 日期(6位)+ 随机(4位)
            return "B" + shopIdStr + randomNum.ToString() + String.Format("{0:yyMMdd}", DateTime.Now) + randomNum2.ToString();
        }

        /// <summary>
        /// 复制
        /// </summary>
        /// <returns></returns>
        public Order Copy(){
            // Lines and pay entries are duplicated through their own Copy and copy methods, and
            // the member through copy. sale_staff, staff, coupon_bundle and the gift list's items
            // are assigned directly. IsDiscount and consume_bonus are not carried over.
            Order newOrder = new Order();
            newOrder.no = this.no;
            newOrder.serial_no = this.serial_no;

            //拷贝会员
            if (this.member != null)
                newOrder.member = this.member.copy();

            newOrder.sale_staff = this.sale_staff;

            //拷贝赠品
            newOrder.gift_pro_list.AddRange(gift_pro_list);

            //拷贝商品列表
            foreach (OrderPro pro in this.pro_list)
            {
                newOrder.pro_list.Add(pro.Copy());
            }

            newOrder.remark = this.remark;
            newOrder.create_time = this.create_time;
            newOrder.finish_time = this.finish_time;

            newOrder.isQuickPayOrder = this.isQuickPayOrder;
            newOrder.staff = this.staff;

            //拷贝支付方式
            foreach (PayMethod method in pay_list)
            {
                newOrder.pay_list.Add(method.copy());
            }

            newOrder.change_price = this.change_price;
            newOrder.save_price = this.save_price;
            newOrder.isFriendPrice = this.isFriendPrice;
            newOrder.type = this.type;

            newOrder.isSetOrderBargain = isSetOrderBargain;
            newOrder.shoppe_code = shoppe_code;

            newOrder.coupon_bundle = coupon_bundle;
            newOrder.isManuallyAffirm = isManuallyAffirm;
            newOrder.orderRealityPrice = orderRealityPrice;
            return newOrder;
        }

        /// <summary>
        /// Builds a new list under the lock, so callers can iterate the result while pay_list
        /// changes.
        /// </summary>
        public List<PayMethod> GetPayTypePayMethod() {
            lock (this) {
                return pay_list.Where(method => method.type.Equals("支付")).ToList();
            }           
        }

        /// <summary>
        /// 取消单品的所有折扣
        /// </summary>
        public void CancelDiscount() {
            // Cancels every line's discount, then rebuilds the reductions.
            lock (this)
            {
                foreach (OrderPro pro in pro_list) {
                    pro.CancelDiscount();
                }
                recountDiscountPrice();
            }
        }

        /// <summary>
        /// 取消商品赠送
        /// </summary>
        public void CancelGift()
        {
            lock (this)
            {
                // Each gift line is turned back into a normal line, with "普通赠送" passed as the
                // source.
                foreach (var pro in pro_list.Where(pro => pro.IsGift))
                {
                    pro.SetGift(false, "普通赠送");
                }
                recountDiscountPrice();
            }
        }


        /// <summary>
        /// 取消商品折扣
        /// </summary>
        public void CancelDiscountsPrice()
        {
            // Runs without the lock. Every line loses its PromotionId, tip and discount rate. Of
            // the remaining reductions, only the first found in this order is cleared: member
            // price, promotion difference, staged, combo, special combo, trade price, second
            // special.
            foreach (OrderPro pro in pro_list) {
                pro.PromotionId = "";
                pro.RemoveAttachValue("tip");

                pro.DiscountRate = 1.0f;
                if (pro.UseVipPrice())
                {
                    pro.CancelVipPrice();
                }
                else if (pro.PromotionDiffPrice > 0f)
                {
                    pro.PromotionDiffPrice = 0f;
                }
                else if (pro.PromotionStagedDiffPrice > 0f)
                {
                    pro.PromotionStagedDiffPrice = 0f;
                }
                else if (pro.PromotionComboDiffPrice > 0f)
                {
                    pro.PromotionComboDiffPrice = 0f;
                }
                else if (pro.PromotionSpecialComboDiffPrice > 0f)
                {
                    pro.PromotionSpecialComboDiffPrice = 0f;
                }
                else if (pro.use_trade)
                {
                    pro.trade_price = 0f;
                }
                else if (pro.SecondSpecialPriceDiffPrice > 0)
                {
                    pro.SecondSpecialPriceDiffPrice = 0f;
                }
            }
            this.recountDiscountPrice();
        }
        /// <summary>
        /// 取消会员价
        /// </summary>
        public void CancelVipPrice() {
            lock (this) {
                foreach (OrderPro pro in pro_list) {
                    // Index 0 means no member price on the line.
                    pro.VipPriceIndex = 0;
                }
                recountDiscountPrice();
            }
        }

        /// <summary>
        /// 取消满额特价计划差价
        /// </summary>
        public void CancelPromotionPlanDiffPrice()
        {
            lock (this)
            {
                // Clears the plan difference and plan number on every line, whether or not it had
                // one.
                foreach (OrderPro pro in pro_list)
                {
                    pro.PromotionDiffPrice = 0f;
                    pro.PromotionPlanNo = "";
                }
                recountDiscountPrice();
            }
        }

        /// <summary>
        /// 取消满件满额差价
        /// </summary>
        public void CancelMeetPriceReducePrice(string promotionId) {
            // An empty id does nothing. Matching lines lose only their PromotionId; their
            // difference fields stay as they are.
            if (StringExtensions.IsEmpty(promotionId)) return;
            lock (this) {
                var protemp = pro_list.Where(pro => StringExtensions.NotEmpty(pro.PromotionId) && pro.PromotionId.Equals(promotionId));
                foreach (OrderPro pro in protemp)
                {

                    pro.PromotionId = "";
                }
                recountDiscountPrice();
            }
        }
        /// <summary>
        /// 取消加价购差价
        /// </summary>
        public void CancelExtraSpecialDiffPrice()
        {
            lock (this)
            {
              // This and the second-special, staged, combo and special-combo cancels zero the
              // difference on lines that have it, clear PromotionId, restore Price to
              // OriginalPrice and recount.
              IEnumerable<OrderPro> ls = pro_list.Where(pro => pro.ExtraSpecialDiffPrice > 0);
                foreach (OrderPro pro in ls)
                {
                    pro.ExtraSpecialDiffPrice = 0f;
                    pro.PromotionId = "";
                    pro.Price = pro.OriginalPrice;
                }
                recountDiscountPrice();
            }
        }
        /// <summary>
        /// 取消二次特价差价
        /// </summary>
        public void CancelSecondSpecialPriceDiffPrice()
        {
            lock (this)
            {
             IEnumerable<OrderPro> ls = pro_list.Where(pro => pro.SecondSpecialPriceDiffPrice > 0);
                foreach (OrderPro pro in ls)
                {
                    pro.SecondSpecialPriceDiffPrice = 0f;
                    pro.PromotionId = "";
                    pro.Price = pro.OriginalPrice;
                }
                recountDiscountPrice();
            }
        }
        /// <summary>
        /// 取消阶梯差价
        /// </summary>
        public void CancelPromotionStagedDiffPrice() {
            lock (this)
            {
               IEnumerable<OrderPro> ls = pro_list.Where(pro => pro.PromotionStagedDiffPrice > 0);
                foreach (OrderPro pro in ls)
                {
                    pro.PromotionStagedDiffPrice = 0f;
                    pro.PromotionId = "";
                    pro.Price = pro.OriginalPrice;
                }
                recountDiscountPrice();
            }
        }
        /// <summary>
        /// 取消阶梯特价
        /// </summary>
        public void cancelStagePromotionDiffPrice() {
            lock (this)
            {
               // Same as CancelPromotionStagedDiffPrice, except Price is not restored.
               IEnumerable<OrderPro> ls = pro_list.Where(pro => pro.PromotionStagedDiffPrice > 0);
                foreach (OrderPro pro in ls)
                {
                    pro.PromotionStagedDiffPrice = 0f;
                    pro.PromotionId = "";
                }
                recountDiscountPrice();
            }
        }

        /// <summary>
        /// 取消组合特价
        /// </summary>
        public void CancelComboPromotionDiffPrice() {
            lock (this)
            {
                foreach (OrderPro pro in pro_list.Where(pro => pro.PromotionComboDiffPrice>0))
                {
                    pro.PromotionComboDiffPrice = 0f;
                    pro.PromotionId = "";
                    pro.Price = pro.OriginalPrice;

                }
                recountDiscountPrice();
            }
        }
        public void CancelPromotionSpecialComboDiffPrice()
        {
            lock (this)
            {
                foreach (OrderPro pro in pro_list.Where(pro => pro.PromotionSpecialComboDiffPrice > 0))
                {
                    pro.PromotionSpecialComboDiffPrice = 0f;
                    pro.PromotionId = "";
                    pro.Price = pro.OriginalPrice;
                }
                recountDiscountPrice();
            }
        }

        public bool ContainPay(string name) {
            lock (this) {
                // Matches on name only, whatever the type.
                return pay_list.Any(payMethod => payMethod.name.Equals(name));
            }
        }

        public PayMethod GetPayByName(string name){
            lock (this) {
                // Returns the first entry with that name, or null.
                foreach (var method in pay_list.Where(method => method.name.Equals(name))) {
                    return method;
                }
            }
            return null;
        }

        public void RemovePay(PayMethod old)
        {
            lock (this) {
                pay_list.Remove(old);
            }
        }

        private void RemovePayByName(string name) {
            // Removes only the first entry with that name, through RemovePay's lock.
            foreach (var method in pay_list.Where(method => method.Name.Equals(name)))
            {
                this.RemovePay(method);
                return;
            }
        }

        public void RemoveDiscount(){

            // Removes every entry whose type is "优惠", including the 抹零 entries Fraction manages,
            // while "支付" entries stay.
            lock (this) {
                //  先移除掉旧 被动优惠
                pay_list.RemoveAll(method => method.type.Equals("优惠"));
            }
        }
    }
}
