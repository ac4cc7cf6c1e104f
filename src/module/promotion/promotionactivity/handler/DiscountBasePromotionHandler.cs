/*
 * Applies a percentage-discount promotion to the current order's product lines and can also
 * estimate the discounted price of a single line. setup walks the order lines in order and filters
 * each with isOnSale. It picks a per-line discount rate from the promotion, its conditions and the
 * subclass's calcDiscountRate, then applies any price rounding rule. Quantity limits are tracked
 * per product style, and a line bigger than its remaining limit is split in two. The subclass
 * decides how the rate is stored on a line through setDiscount, while cancelPromotion undoes what
 * setup and the bulk-weighed plan pricing left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {
    public abstract class DiscountBasePromotionHandler : PromotionHandler {
        /// <summary>
        /// 白名单，折扣特价，整单打折，会员折扣可叠加
        /// </summary>
        private static string[] WHITE_LIST = new string[] { "特价促销", "打折促销", "整单打折", "会员折扣" };

        private static string[] WHITE_LIST_NO_LIMIT = new string[] { "特价促销", "打折促销", "整单打折", "第二件打折", "满件折扣", "会员折扣" };

        public DiscountBasePromotionHandler(PromotionActivity promotion) : base(promotion) {
        }

        /// <summary>
        /// Clears every line tagged with this promotion's id, and also resets bulk-weighed lines
        /// whose plan number equals the promotion id; returns true if at least one line was
        /// touched.
        /// </summary>
        public override bool cancelPromotion() {
            bool flag = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(mPromotion.id))) {
                pro.CancelDiscount();
                flag = true;
                pro.PromotionId = "";
            }
            foreach (OrderPro pro in pros.Where(pro => pro.Type.Equals("散称") && !string.IsNullOrEmpty(pro.PromotionPlanNo) && pro.PromotionPlanNo.Equals(mPromotion.id))) {
                pro.PromotionDiffPrice = 0;
                flag = true;
                pro.PromotionPlanNo = "";
            }
            return flag;
        }

        /// <summary>
        /// Returns true when at least one line received the discount; lines can be inserted into
        /// the order's list while it runs.
        /// </summary>
        public override bool setup() {
            if (mPromotion == null) return false;

            bool changed = false;

            Map<string, PromotionPro> map_result_pro = GetResultProMap();

            List<OrderPro> orderPros = OrderManager.Get().GetPros();
            // Null when there is no order or no member, in which case day-based limits fall back
            // to an empty list below.
            List<LimitSurplus> booking_left_limits = OrderManager.Get().GetOrder()?.member?.activity_product_left_num;
            var limitUsageDateExist = mPromotion.LimitedQuantitySystemIsDays();

            string conditionType = GetConditionType();
            bool isAll = conditionType.Equals("all");
            bool isCategory = conditionType.Equals("category");
            bool isSupplier = conditionType.Equals("supplier");
            bool isProduct = conditionType.Equals("product");
            bool isBrand = conditionType.Equals("brand");

            Map<string, PromotionCondition> map_condition = GetConditionMap();

            bool promotionPricePriority = ShopConfigUtils.Get().PromotionPricePriority();
            bool shared = mPromotion.SharedVipDiscount();

            // Remaining discountable quantity keyed by ProId + StyleId, so all lines of the same
            // product style draw from one shared limit.
            Map<string, decimal> limitUsageQuantityRecord = new Map<string, decimal>();

            var promoPriority = mPromotion.priority;

            for (int i = 0; i < orderPros.Count; ++i) {
                var orderPro = orderPros[i];

                if (!isOnSale(orderPro)) continue;

                //如果使用的是会员活动优惠的话，没有活动限制，需要重置数量
                if (ShopConfigUtils.Get().GetSpecialPromotionscale() && mPromotion.template_id.Equals("21") && orderPro.Type.Equals("散称") && orderPro.PromotionPlanNo.NotEmpty() && orderPro.PromotionDiffPrice > 0) {
                    orderPro.PromotionPlanNo = "";
                    orderPro.PromotionDiffPrice = 0;
                }

                // Gifts and lines already reduced by another promotion are never discounted here.
                if (orderPro.IsGift || orderPro.HasReduceOfPromotion()) continue;

                string key = orderPro.ProId + orderPro.StyleId;

                string cond_key = "";
                if (isCategory) {
                    cond_key = orderPro.CateId;
                } else if (isSupplier) {
                    cond_key = orderPro.SupplierId;
                } else if (isBrand) {
                    cond_key = orderPro?.BrandId;
                }

                // Day-based limits come from the member's remaining quantities for this activity,
                // matched by barcode; with no match, or no member, the limit stays 0 and the line
                // is skipped.
                if (limitUsageDateExist) {
                    if (!limitUsageQuantityRecord.ContainsKey(key)) {
                        float left_num_ = 0f;
                        var barcode = orderPro.Barcode;
                        if (orderPro.Type.Equals("散称")) {
                            // For bulk-weighed items the barcode is cut to five characters from
                            // index 2, e.g. "2312345" becomes "12345", before matching.
                            if (barcode.Length.Equals(7)) barcode = barcode.Substring(2, barcode.Length - 2);
                            if (barcode.Length > 7) barcode = barcode.Substring(2, 5);
                        }
                        // If several entries match, the last one wins.
                        foreach (LimitSurplus limitSurplus in (booking_left_limits ?? new List<LimitSurplus>()).Where(limitSurplus => limitSurplus.activity_id.Equals(mPromotion.id) && limitSurplus.bar_code.Equals(barcode))) {
                            left_num_ = limitSurplus.left_num;
                        }
                        limitUsageQuantityRecord.Put(key, DecimalUtils.Trim2decimal(left_num_));
                    }
                } else {
                    // Otherwise the per-order limit comes from the promotion, the matching
                    // condition or the product entry, depending on the condition type.
                    if (!limitUsageQuantityRecord.ContainsKey(key)) {
                        float per_order_limit_ = 0f;
                        if (isAll) {
                            per_order_limit_ = mPromotion.per_order_limit;
                        } else if (isCategory || isSupplier || isBrand) {
                            if (map_condition.ContainsKey(cond_key)) {
                                var condition = map_condition.Get(cond_key);
                                per_order_limit_ = condition.per_order_limit;
                            }
                        } else if (isProduct) {
                            if (map_result_pro.ContainsKey(key)) {
                                var promotionPro = map_result_pro.Get(key);
                                per_order_limit_ = promotionPro.per_order_limit;
                            }
                        }
                        // A zero limit means unlimited and is stored as 1000000.
                        if (per_order_limit_ == 0f) per_order_limit_ = 1000000;
                        limitUsageQuantityRecord.Put(key, DecimalUtils.Trim2decimal(per_order_limit_));
                    }
                }

                decimal limitCount = limitUsageQuantityRecord.Get(key);
                if (limitCount <= 0) continue;

                float discount_buf = DecimalUtils.Trim(mPromotion.discount_rate);
                // A condition entry for the line's category, supplier or brand overrides the
                // promotion-wide rate; calcDiscountRate may then override it again.
                if (map_condition.Count != 0) {
                    if (!string.IsNullOrEmpty(cond_key)) {
                        if (map_condition.ContainsKey(cond_key)) {
                            var condition = map_condition.Get(cond_key);
                            var discount_rate_temp = DecimalUtils.Trim(condition.discount_rate);
                            discount_buf = DecimalUtils.Trim(discount_rate_temp);
                        }
                    }
                }

                var discount = calcDiscountRate(map_result_pro, discount_buf, orderPro);

                var active_price_set = mPromotion.active_price_set;
                if (!string.IsNullOrEmpty(active_price_set)) {
                    var price = orderPro.Price;
                    // The rounding rules work on the discounted unit price, then turn the rounded
                    // price back into a rate.
                    var discount_price = DecimalUtils.Trim(price * discount, 2);
                    var price_temp = discount_price;
                    switch (active_price_set) {
                        case "去掉角和分":
                            if ((discount_price.ToDecimal() % 1.0f.ToDecimal()) > 0) {
                                // Above 1 the fraction is dropped, e.g. 20 × 0.88 = 17.6 becomes
                                // 17, giving a rate of 17 / 20 = 0.85; at or below 1 only the
                                // second decimal is cut.
                                if (price_temp > 1f) {
                                    price_temp = (float)Math.Floor(discount_price);
                                } else if ((discount_price.ToDecimal() % 0.1f.ToDecimal()) > 0 && price_temp > 0.1) {
                                    price_temp = DecimalUtils.Down(discount_price, 1);
                                }
                            }
                            break;
                        case "去掉分":
                            if ((discount_price.ToDecimal() % 0.1f.ToDecimal()) > 0 && price_temp > 0.1) {
                                price_temp = DecimalUtils.Down(discount_price, 1);
                            }
                            break;
                    }

                    // The rate is recomputed only when rounding actually changed the price.
                    if ((DecimalUtils.Diff(price_temp, discount_price)) != 0) {
                        discount = DecimalUtils.Trim(price_temp / price, 6);
                    }
                }

                // Rates of 1 or more (no saving) or below 0 are not applied.
                if (discount >= 1 || discount < 0) continue;

                bool isDiscounted = orderPro.IsDiscounted();
                var discountFrom = orderPro.DiscountFrom;
                // For a line that already has a discount, an existing member discount is reset to
                // 1 so it can be replaced. A better existing rate, or a single-item discount, is
                // kept.
                if (isDiscounted) {
                    if (ShopConfigUtils.Get().GetSpecialPriceNotDiscountPrice() && !discountFrom.Equals("会员折扣")) continue;
                    if (discountFrom.Equals("会员折扣")) orderPro.SetDiscountRate(1f);
                    if (orderPro.GetDiscountRate().Lt(discount) || discountFrom.Equals("单品打折")) continue;

                    // A limit above 10000 only arises from an unlimited or very large limit, which
                    // selects the wider white list.
                    var exceedsCountLimit = limitCount > 10000;
                    if (promotionPricePriority) {
                        var whiteList = (exceedsCountLimit) ? WHITE_LIST_NO_LIMIT : WHITE_LIST;
                        if (!discountFrom.EqualsAnyOne(whiteList))continue;
                    }
                }

                // Without price priority, a line already owned by any promotion is left alone.
                if (!promotionPricePriority && orderPro.PromotionId.NotEmpty()) continue;

                if (promoPriority == 0 && (orderPro.IsDiscounted() && discountFrom.Equals("会员折扣") && orderPro.GetDiscountRate() < discount)) continue;

                var num = orderPro.Num;
                // If the remaining limit covers the whole quantity, the line is discounted as is.
                if (limitCount >= num.ToDecimal(4)) {
                    setDiscount(orderPro, discount);
                }else {
                    // Otherwise the line is split: it keeps the limited quantity and gets the
                    // discount, and a copy holds the rest without a promotion id.
                    float  buf_0 = DecimalUtils.Trim(limitCount, 4);
                    float  buf_1 = DecimalUtils.Trim(num.ToDecimal(4) - limitCount, 4);
                    OrderPro productCopyData = orderPro.Copy();
                    orderPro.Num = buf_0;
                    productCopyData.Num = buf_1;
                    productCopyData.PromotionId = "";
                    setDiscount(orderPro, discount);
                    // The copy goes right after the current line, and ++i makes the loop skip it.
                    // For example, with a limit of 2 and a quantity of 5, the line becomes 2
                    // discounted and the copy 3 undiscounted.
                    orderPros.Insert(++i, productCopyData);
                }
                // Subtracts the original quantity, so in the example above the record drops to -3
                // and later lines of the same style are skipped.
                limitUsageQuantityRecord.Put(key, DecimalUtils.Trim2decimal(limitCount.ToFloat(4) - num, 4));
                changed = true;
            }

            return changed;
        }

        protected abstract void setDiscount(OrderPro product, float discount_rate);

        protected abstract float calcDiscountRate(Map<string, PromotionPro> map_result_pro, float discount, OrderPro pro);

        /// <summary>
        /// Lines with a hand-changed price or an exclusion never qualify. "all" accepts the rest,
        /// and "product" needs the line's style in the result map.
        /// </summary>
        private bool isOnSale(OrderPro pro) {
            if (pro.IsHandChangePrice) return false;
            if (IsExcept(pro)) return false;

            string condition_type = GetConditionType();
            switch (condition_type) {
                case "all":
                    return true;
                case "product":
                    string key = pro.ProId + pro.StyleId;
                    return GetResultProMap().ContainsKey(key);
            }

            // Any other condition type yields an empty key, which matches only if the condition
            // map has an empty key.
            string con_key = condition_type switch
            {
                "category" => pro.CateId,
                "supplier" => pro.SupplierId,
                "brand" => pro?.BrandId,
                _ => "",
            };
            var conditionMap = GetConditionMap();
            return conditionMap != null && conditionMap.ContainsKey(con_key);
        }

        /// <summary>
        /// Estimates the unit price after this promotion for one line without changing the order;
        /// ineligible lines return their own price.
        /// </summary>
        public override double TrialDiscount(OrderPro pro) {
            if (!pro.IsGift && !pro.HasReduceOfPromotion() && !pro.IsUnDiscount()) {
                string conditionType = GetConditionType();

                bool isAll = conditionType.Equals("all");
                bool isCategory = conditionType.Equals("category");
                bool isSupplier = conditionType.Equals("supplier");
                bool isProduct = conditionType.Equals("product");

                Map<string, PromotionCondition> map_condition = GetConditionMap();

                Map<string, PromotionPro> map_result_pro = GetResultProMap();

                bool shared = mPromotion.SharedVipDiscount();

                // Quantity limits and the priority are not used in the estimate.
                Map<string, decimal> limitUsageQuantCache = new Map<string, decimal>();

                var priority = mPromotion.priority;

                string cond_key = "";
                if (isCategory) {
                    cond_key = pro.CateId;
                } else if (isSupplier) {
                    cond_key = pro.SupplierId;
                } else if (conditionType.Equals("brand")) {
                    cond_key = pro?.BrandId;
                }

                float discount_buf = DecimalUtils.Trim(mPromotion.discount_rate);

                if (map_condition.Count != 0) {
                    if (!string.IsNullOrEmpty(cond_key)) {
                        if (map_condition.ContainsKey(cond_key)) {
                            var condition = map_condition.Get(cond_key);
                            var discount_rate_temp = DecimalUtils.Trim(condition.discount_rate);
                            discount_buf = DecimalUtils.Trim(discount_rate_temp);
                        }
                    }
                }

                var discount = calcDiscountRate(map_result_pro, discount_buf, pro);

                var active_price_set = mPromotion.active_price_set;
                if (!string.IsNullOrEmpty(active_price_set)) {
                    var price = pro.Price;
                    // Here the discounted price is taken as price × discount × 0.1, and rounding
                    // goes upward: up to the next whole unit, or up to the next tenth.
                    var discount_price = DecimalUtils.Trim(price * discount * 0.1f, 2);
                    var price_temp = discount_price;
                    switch (active_price_set) {
                        case "去掉角和分":
                            if ((discount_price.ToDecimal() % 1.0f.ToDecimal()) > 0) {
                                price_temp = (float)Math.Ceiling(discount_price);
                            }
                            break;
                        case "去掉分":
                            if ((discount_price.ToDecimal() % 0.1f.ToDecimal()) > 0) {
                                price_temp = DecimalUtils.Down(discount_price, 1) + (0.1f);
                            }
                            break;
                    }

                    // The rate is rescaled only when rounding raised the price.
                    if ((DecimalUtils.Diff(price_temp, discount_price)) > 0) {
                        discount = DecimalUtils.Trim((price_temp / price) * 10, 4);
                    }
                }

                // As in setup, a rate of 1 or more, or below 0, leaves the price unchanged.
                if (discount >= 1 || discount < 0) return pro.Price;
                return pro.Price * discount;
            }
            return pro.Price;
        }
    }
}
