/*
 * Applies a special-price promotion to order lines. calcDiscountRate turns the promotion's target
 * price into a rate relative to the line price. setDiscount then applies that rate, after checking
 * the logged-in member's join limit and whether VIP pricing may be combined with it.
 * IsAllowJoinActivity decides the join limit from the member's earlier join records for the same
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {
    public class SpecialPricePromotionHandler : DiscountBasePromotionHandler {
        public SpecialPricePromotionHandler(PromotionActivity promotion) : base(promotion) {
        }
        protected override void setDiscount(OrderPro product, float discount_rate) {
            // The join limit is checked only when a member is logged in; anonymous orders always
            // get the promotion.
            if (OrderManager.Get().GetOrder().isLogined()) {
                Member member = OrderManager.Get().GetOrder().member;
                if (!IsAllowJoinActivity(member)) {
                    // A blocked member gets rate 1 and no promotion id, so the line stays at full
                    // price.
                    product.SetDiscountRate(1);
                    product.PromotionId = "";
                    return;
                }
            }
            // When the promotion does not share VIP discounts, any VIP price is cancelled before
            // the special price is applied.
            bool canPull = mPromotion.SharedVipDiscount();
            if (!canPull) {
                if (product.UseVipPrice()) {
                    product.CancelVipPrice();
                }
            }
            // Scale special offers on loose (散称) lines record a price difference instead of a
            // rate. Price 10 at rate 0.8 gives 10 − 8 = 2, and the plan number is set rather than
            // PromotionId.
            if (mPromotion.IsScaleSpecialOffers() && product.Type.Equals("散称")) {
                product.PromotionDiffPrice =
                        DecimalUtils.Trim(DecimalUtils.Trim(product.Price, 2) - DecimalUtils.Trim(product.Price * discount_rate, 2), 2);
                product.PromotionPlanNo = mPromotion.id;
            } else {
                product.SetDiscountRate(discount_rate, "特价促销");
                product.PromotionId = mPromotion.id;
            }
        }
        protected override float calcDiscountRate(Map<string, PromotionPro> map_result_pro, float discount, OrderPro pro) {
            float all_pro_special_price = mPromotion.all_pro_special_price;
            // The key joins product id and style id, so each style can have its own special price.
            string proId = pro.ProId + pro.StyleId;
            if (map_result_pro.ContainsKey(proId)) {
                PromotionPro item = map_result_pro.Get(proId);
                float atPrice = DecimalUtils.Trim(item.price, 2);
                // A per-product price of 0 or less falls back to the promotion-wide special price.
                if (atPrice > 0) all_pro_special_price = atPrice;
            }
            // Rate = special price ÷ line price, kept to 5 places: 8 ÷ 10 gives 0.8. With no
            // positive special price or a zero line price, the incoming discount is returned
            // unchanged.
            if (all_pro_special_price > 0 && pro.Price > 0) discount = DecimalUtils.Trim(all_pro_special_price / pro.Price, 5);
            return discount;
        }
        public bool IsAllowJoinActivity(Member member) {
            bool isJoin = true;
            List<JoinActivityData> vJoinActivityData = member.join_activity_data;
            string limitRule = mPromotion.set_activity_join_count;
            // No rule, the rule "zero", or no join records means the member may join.
            if (StringExtensions.IsEmpty(limitRule) || limitRule.Equals("zero") || vJoinActivityData.Count <= 0) {
                return true;
            }
            DateTime today = DateTime.Today;
            foreach (JoinActivityData data in vJoinActivityData.Where(data => data.activity_id.NotEmpty() && data.activity_id.Equals(mPromotion.id))) {
                // Records without a finish time that parses as yyyy-MM-dd are ignored.
                if (data.finish_time == null || data.finish_time.Length < 10) continue;
                string dateStr = data.finish_time.Substring(0, 10);
                if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) continue;
                // Blocking window after the last finish: "one" spans 10000 days, "week" 7, "month"
                // 30, and "day" and unknown rules only the finish date itself.
                DateTime end = limitRule switch {
                        "one" => date.AddDays(10000),
                        "day" => date,
                        "week" => date.AddDays(7),
                        "month" => date.AddDays(30),
                        _ => date
                };

                // A window that ends today or later blocks the member. With "week", a finish 5
                // days ago blocks, while one 8 days ago does not.
                if (end < today) continue;
                isJoin = false;
            }
            return isJoin;
        }
    }
}
