/*
 * Applies a trade-in-bonus promotion to the current order's lines. setup walks the line list from
 * OrderManager and filters lines through isOnSale. It then works out a reduced unit price
 * according to the activity's condition type (all, category, supplier, brand or product) and marks
 * each accepted line through setBonus. A per-order quantity quota is tracked in a local map keyed
 * by a grouping id, and a line over its quota is split so only the allowed quantity gets the deal.
 * cancelPromotion undoes what setBonus set for lines tagged with this activity's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.member.model;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler

{
    public class BonusTradePromotionHandler : PromotionHandler
    {
        public BonusTradePromotionHandler(PromotionActivity promotion)
            : base(promotion)
        {
        }

        /// <summary>
        /// Resets each line whose PromotionId matches the activity id, zeroing bonus and reduction
        /// and dropping the tip text. Returns true when at least one line was reset, and false for
        /// an order with no matching lines.
        /// </summary>
        public override bool cancelPromotion()
        {
            bool result = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros.Where(pro => pro.PromotionId.NotEmpty() && pro.PromotionId.Equals(mPromotion.id)))
            {
                pro.trade_bonus = 0;
                pro.trade_price = 0;
                pro.SetUseBonus(false);
                pro.PromotionId = "";
                pro.RemoveAttachValue("tip");
                result = true;
            }
            return result;
        }

        public override bool setup()
        {
            if (mPromotion == null)
            {
                return false;
            }

            var result = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            Member member = OrderManager.Get().GetOrder()?.member;
            Map<string, PromotionPro> resultProMap = GetResultProMap();
            string conditionType = GetConditionType();
            var isAll = conditionType.Equals("all");
            var isCategory = conditionType.Equals("category");
            var isSupplier = conditionType.Equals("supplier");
            var isProduct = conditionType.Equals("product");
            var isBrand = conditionType.Equals("brand");
            Map<string, PromotionCondition> conditionMap = GetConditionMap();
            // Holds the remaining quota per grouping id. It is filled on first sight of an id and
            // reduced after each accepted line. Lines under one category condition, supplier or
            // brand draw from one quota, while for "all" and "product" the id is the
            // product-plus-style key, so each product has its own quota.
            Map<string, decimal> limitMap = new Map<string, decimal>();
            var priceSet = mPromotion.active_price_set;
            float bonusRate = mPromotion.per_yuan_need_bonus;
            // The rate is the fraction taken off the price: 0.2 means the customer pays 80%.
            float discountRate = DecimalUtils.Trim(mPromotion.discount_rate, 4);
            for (var i = 0; i < pros.Count; i++)
            {
                OrderPro pro = pros[i];
                if (!isOnSale(pro))
                {
                    continue;
                }

                // VIP pricing is cancelled for every line that passes isOnSale, before the
                // remaining eligibility checks, so a line rejected just below still loses its VIP
                // price.
                if (pro.UseVipPrice())
                    pro.CancelVipPrice();

                // A line can join only if no promotion already owns it, it is not a gift, it has
                // no discount or promotion reduction yet, and it is not marked as
                // non-discountable.
                bool couldline = TextUtils.isEmpty(pro.PromotionId) && !pro.IsGift && !pro.IsDiscounted() && !pro.HasReduceOfPromotion();
                if (!couldline || pro.IsUnDiscount())
                {
                    continue;
                }

                string proKey = pro.ProId + pro.StyleId;
                string check_id = proKey;
                // The line's category id is replaced by the id of a condition whose subset list
                // contains it. If several conditions match, the last one enumerated wins, so
                // subcategory lines share that condition's quota.
                if (isCategory)
                {
                    check_id = pro.CateId;
                    foreach (var b in conditionMap.Values.Select(condition => new { condition = condition, subsetCatIds = condition.subset_cat_ids }).Where(b => b.subsetCatIds != null && b.subsetCatIds.Contains(check_id)).Select(b => b.condition))
                    {
                        check_id = b.id;
                    }
                }
                else if (isSupplier)
                {
                    check_id = pro.SupplierId;
                }
                else if (isBrand)
                {
                    check_id = pro?.BrandId;
                }
                if (!limitMap.ContainsKey(check_id))
                {
                    var limit = 0f;
                    if (isAll)
                    {
                        if (mPromotion.per_order_limit != 0)
                        {
                            limit = mPromotion.per_order_limit;
                        }
                    }
                    else if (isCategory || isSupplier || isBrand)
                    {
                        if (conditionMap.ContainsKey(check_id))
                        {
                            var tempCond = conditionMap.Get(check_id);
                            if (tempCond.per_order_limit != 0)
                            {
                                limit = tempCond.per_order_limit;
                            }
                        }
                    }
                    else if (isProduct)
                    {
                        if (resultProMap.ContainsKey(proKey))
                        {
                            var tempCond = resultProMap.Get(proKey);
                            if (tempCond.per_order_limit != 0)
                            {
                                limit = tempCond.per_order_limit;
                            }
                        }
                    }
                    // A limit of 0 means no cap was set, and the quota becomes 1000000 units.
                    if (limit == 0)
                    {
                        limit = 1000000;
                    }

                    limitMap.Put(check_id, DecimalUtils.Trim2decimal(limit, 5), KeyAlreadyExistAction.REPLACE);
                }

                var orderProLimit = limitMap.Get(check_id);
                // A quota already used up by earlier lines (zero or negative) skips the line.
                if (orderProLimit <= 0)
                {
                    continue;
                }

                float unitPrice = pro.Price;
                float newUnitPrice = 0;
                float bonus = 0;
                BonusTrade bonusTrade = new BonusTrade();
                // Example: price 100, discount_rate 0.2 and per_yuan_need_bonus 10 give a factor
                // of 0.8, a new price of 80, a reduction of 20 and a bonus cost of 200 per unit.
                if (isAll)
                {
                    float c = DecimalUtils.Trim(1 - discountRate, 4);
                    newUnitPrice = DecimalUtils.mul(unitPrice, c, 2).ToFloat();
                    bonusTrade.reduce_price = DecimalUtils.Trim(unitPrice - newUnitPrice);
                    bonusTrade.trade_bonus = DecimalUtils.Trim(bonusRate * bonusTrade.reduce_price);
                }
                else if (conditionMap.Count != 0)
                {
                    bool hitSubsetCatCondition = false;
                    if (!TextUtils.isEmpty(check_id))
                    {
                        foreach (var b in conditionMap.Values.Select(c => new { c = c, subsetCatIds = c.subset_cat_ids }).Where(b => b.subsetCatIds != null && b.subsetCatIds.Contains(check_id)).Select(b => b.c))
                        {
                            hitSubsetCatCondition = true;
                            check_id = b.id;
                            break;
                        }
                        if (hitSubsetCatCondition || conditionMap.ContainsKey(check_id))
                        {
                            PromotionCondition cond = conditionMap.Get(check_id);
                            var tempRate = DecimalUtils.Trim(cond.discount_rate, 4);
                            float c = DecimalUtils.Trim(1 - tempRate, 4);
                            newUnitPrice = DecimalUtils.mul(unitPrice, c, 2).ToFloat();
                            bonusTrade.reduce_price = DecimalUtils.Trim(unitPrice - newUnitPrice);
                            bonusTrade.trade_bonus = DecimalUtils.Trim(bonusRate * bonusTrade.reduce_price);
                        }
                    }
                }
                else if (resultProMap.ContainsKey(proKey))
                {
                    var temp = resultProMap.Get(proKey);
                    newUnitPrice = DecimalUtils.Trim(temp.price);
                    bonusTrade.reduce_price = DecimalUtils.Trim(unitPrice - newUnitPrice);
                    bonusTrade.trade_bonus = DecimalUtils.Trim(temp.bonus);
                }

                float temp1 = newUnitPrice;
                // The price setting can round the new price up. The first option lifts any
                // fraction to the next whole unit (80.35 becomes 81). The second rounds down to
                // one decimal with DecimalUtils.Down and adds 0.1 (80.35 becomes 80.4). Any other
                // value leaves the price unchanged.
                if (!TextUtils.isEmpty(priceSet))
                {
                    switch (priceSet)
                    {
                        case "去掉角和分":
                            if (newUnitPrice.ToDecimal(2) % 1f.ToDecimal(2) > 0)
                            {
                                temp1 = (float)Math.Ceiling(newUnitPrice);
                            }
                            break;
                        case "去掉分":
                            if (newUnitPrice.ToDecimal(2) % 0.1f.ToDecimal(2) > 0)
                            {
                                temp1 = DecimalUtils.Down(newUnitPrice, 1) + 0.1f;
                            }
                            break;
                    }
                }

                // The reduction is recomputed from the rounded price, while trade_bonus keeps the
                // value computed from the unrounded reduction.
                bonusTrade.reduce_price = DecimalUtils.Trim(unitPrice - temp1);

                // A line gets nothing when the final price is not below the original price or is
                // negative.
                if (temp1 >= unitPrice || temp1 < 0)
                    continue;
                decimal num = pro.Num.ToDecimal(5);
                // When the whole quantity fits the quota, the line is accepted only if a member is
                // on the order. The member's bonus balance must also cover the bonus already
                // committed by all lines plus num times this line's per-unit bonus.
                if (orderProLimit >= num)
                {
                    if (member == null || IsMoreThanMemberBouns(member.bonus.ToDecimal(5), num * DecimalUtils.Trim(bonusTrade.trade_bonus, 2).ToDecimal(5)))
                        continue;
                    setBonus(pro, bonusTrade);
                }
                else
                {
                    // 大于限定数量拆分
                    float stock = DecimalUtils.Trim(orderProLimit, 5);
                    // Example: with quota 3 and quantity 5, this line keeps 3 units with the deal.
                    // A 2-unit copy with no promotion id goes right after it, and ++i plus the
                    // loop increment step over the copy in this pass. The quota then drops to 3 −
                    // 5 = −2, so later lines with the same id are skipped.
                    float stockLost = DecimalUtils.Trim(num - orderProLimit, 5);
                    OrderPro pro2 = pro.Copy();
                    pro.Num = stock;
                    pro2.Num = stockLost;
                    pro2.PromotionId = "";
                    setBonus(pro, bonusTrade);
                    pros.Insert(++i, pro2);
                }

                //减少已参加活动数量
                limitMap.Put(check_id, orderProLimit - num, KeyAlreadyExistAction.REPLACE);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns true when the bonus committed across all order lines plus the given extra would
        /// exceed the balance passed as the first argument.
        /// </summary>
        private bool IsMoreThanMemberBouns(decimal date, decimal bouns)
        {
            List<OrderPro> pros = OrderManager.Get().GetPros();
            var trade_bonus = (decimal)pros.Sum(pro => pro.Trade_bonus) + bouns;
            return trade_bonus > date;
        }

        /// <summary>
        /// Trial pricing gives no preview for this promotion: the current price is returned
        /// unchanged.
        /// </summary>
        public override double TrialDiscount(OrderPro pro)
        {
            return pro.Price;
        }

        /// <summary>
        /// Marks the line as paying with bonus and stores the bonus cost and the per-unit price
        /// reduction, not the new price. It also tags the line with this promotion's id and the
        /// activity name for display.
        /// </summary>
        private void setBonus(OrderPro pro, BonusTrade bonusTrade)
        {
            pro.SetUseBonus(true);
            pro.trade_bonus = bonusTrade.trade_bonus;
            pro.trade_price = bonusTrade.reduce_price;
            pro.PromotionId = GetPromotionId();
            pro.PutAttachValue("tip", mPromotion.activity_name);
        }

        /// <summary>
        /// Pre-filter used before any pricing. Hand-priced and excepted lines never qualify, and
        /// "all" accepts the rest. "product" needs the product-plus-style key in the result map.
        /// Other types need a condition keyed by the line's category, supplier or brand id, and
        /// categories may also match through a condition's subset list. An unknown type looks up
        /// the empty id.
        /// </summary>
        private bool isOnSale(OrderPro pro)
        {
            if (pro.IsHandChangePrice)
            {
                return false; //手动改了价格，不参与改价
            }


            if (IsExcept(pro))
            {
                return false;
            }

            var type = GetConditionType();
            if (type.Equals("all"))
            {
                return true;
            }

            if (type.Equals("product"))
            {
                var key = pro.ProId + pro.StyleId;
                return GetResultProMap().ContainsKey(key);
            }
            var id = type switch
            {
                "category" => pro.CateId,
                "supplier" => pro.SupplierId,
                "brand" => pro?.BrandId,
                _ => ""
            };
            var conditionMap = GetConditionMap();
            if (type.Equals("category"))
            {
                return conditionMap.Values.Select(condition => condition.subset_cat_ids).Any(subsetCatIds => subsetCatIds != null && subsetCatIds.Contains(id)) ||
                conditionMap.ContainsKey(id);
            }
            return conditionMap != null && conditionMap.ContainsKey(id);
        }
    }
}
