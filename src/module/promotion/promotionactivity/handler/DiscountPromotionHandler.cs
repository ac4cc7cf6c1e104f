/*
 * Concrete percentage-discount promotion built on DiscountBasePromotionHandler. It stores the rate
 * on a line with source "打折促销", picks the product-specific or all-product special price as the
 * rate, and blocks members who already joined the activity within its allowed repeat window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {
    public class DiscountPromotionHandler : DiscountBasePromotionHandler {
        public DiscountPromotionHandler(PromotionActivity promotion) : base(promotion) {
        }

        /// <summary>
        /// A logged-in member who may not join again has the line reset to no discount and no
        /// promotion id; undiscountable lines are untouched.
        /// </summary>
        protected override void setDiscount(OrderPro product, float discount_rate) {
            if (OrderManager.Get().GetOrder().isLogined()) {
                Member member = OrderManager.Get().GetOrder().member;
               
                if (!IsAllowJoinActivity(member)) {
                    product.SetDiscountRate(1f);
                    product.PromotionId = "";
                    return;
                }
            }

            if (product.IsUnDiscount()) return;

            bool shared = mPromotion.SharedVipDiscount();
            // When the promotion is not shared with the VIP discount, a VIP price on the line is
            // removed before the promotion rate is set.
            if (!shared) {
                if (product.UseVipPrice())
                    product.CancelVipPrice();
            }
            product.SetDiscountRate(discount_rate, ("打折促销"));
            product.PromotionId = mPromotion.id;
        }

        /// <summary>
        /// A product entry with a discount string wins. Otherwise a whole-promotion special price
        /// becomes a rate, e.g. special price 8 on a price of 10 gives 0.8, and failing both the
        /// passed-in rate is kept.
        /// </summary>
        protected override float calcDiscountRate(Map<string, PromotionPro> map_result_pro, float discount, OrderPro pro) {
            var all_pro_special_price = mPromotion.all_pro_special_price;
            string key = pro.ProId + pro.StyleId;
            if (map_result_pro.ContainsKey(key)) {
                PromotionPro promotionPro = map_result_pro.Get(key);
                if (!string.IsNullOrEmpty(promotionPro.discount)) {
                    discount = DecimalUtils.Trim(DecimalUtils.Trim(promotionPro.discount, 4), 5);
                }
            } else if (all_pro_special_price > 0 && pro.Price > 0) {
                discount = DecimalUtils.Trim(all_pro_special_price / pro.Price, 5);
            }
            return discount;
        }

        /// <summary>
        /// Empty or "zero" join settings, or a member with no join records, always allow.
        /// </summary>
        public bool IsAllowJoinActivity(Member member) {
            bool allow = true;
            List<JoinActivityData> join_activity_data = member.join_activity_data;
            var set_activity_join_count = mPromotion.set_activity_join_count;
            if (set_activity_join_count.IsEmpty() || set_activity_join_count.Equals("zero") || join_activity_data.Count <= 0) return true;
            var date_today = DateTime.Today;
            // For each record of this activity, the finish date plus the window ("one" ≈ never
            // expires, "day" none, "week" 7, "month" 30 days) blocks the member while it is today
            // or later. For example, a finish 5 days ago with "week" reaches 2 days ahead and
            // blocks.
            foreach (JoinActivityData data in join_activity_data.Where(data => data.activity_id.NotEmpty() && data.activity_id.Equals(mPromotion.id))) {
                // Records without a parseable yyyy-MM-dd prefix are ignored.
                if (data.finish_time == null || data.finish_time.Length < 10) continue;
                var format_time = data.finish_time.Substring(0, 10);
                if (!DateTime.TryParseExact(format_time, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) continue;
                switch (set_activity_join_count) {
                    case "one":
                        date = date.AddDays(10000);
                        break;
                    case "day":
                        break;
                    case "week":
                        date = date.AddDays(7);
                        break;
                    case "month":
                        date = date.AddDays(30);
                        break;
                }
                if (date >= date_today) allow = false;
            }
            return allow;
        }
    }
}
