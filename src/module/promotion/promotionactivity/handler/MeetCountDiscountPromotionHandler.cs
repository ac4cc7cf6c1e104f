/*
 * Discounts order lines whose quantity or value meets the thresholds returned by GetFullFold. For
 * a non-combination promotion, setup totals the eligible quantity per product and style and cuts
 * it into bundles, rule by rule. It then walks the order lines, applying each bundle's rate and
 * splitting a line when a bundle covers only part of it. A combination promotion goes instead to
 * SetCombinationMeetDiscount. That method pools every eligible line matching the result products
 * and applies the single highest tier met. cancelPromotion cancels the discount on lines carrying
 * this promotion's id.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler
{
    /// <summary>
    /// 满件折扣 的处理逻辑
    /// </summary>
    public class MeetCountDiscountPromotionHandler : PromotionHandler
    {
        public MeetCountDiscountPromotionHandler(PromotionActivity promotion) : base(promotion)
        {
        }

        public override bool cancelPromotion()
        {
            bool changed = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            // Returns true when at least one line carried this promotion's id.
            foreach (OrderPro pro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(GetPromotionId())))
            {
                pro.CancelDiscount();
                pro.PromotionId = "";
                changed = true;
            }

            return changed;
            
        }

        public override bool setup()
        {
            
            if (mPromotion == null)
                return false;
            
            bool isChanged = false;
            List<FullFold> list = GetFullFold();
            if (list == null || list.Count == 0)
                return false;

            if (mPromotion.isCombination)
            {
                //复合规则的处理方式
                return SetCombinationMeetDiscount(list);
            }
            
            float rate = mPromotion.discount_rate;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            Order order = OrderManager.Get().GetOrder();

            //配置是否允许会员+活动
            bool bLogin = order.isLogined();
            bool bShareVip = mPromotion.SharedVipDiscount();

            bool bDiscountAfter = mPromotion.GetDiscountAfterDiscount();

            bool bCanVipDiscountAfter = bLogin && bShareVip && bDiscountAfter;

            //是否按照金额折扣
            bool isDiscountWithAmoutType = !TextUtils.isEmpty(mPromotion.rule_type) &&
                                           mPromotion.rule_type.Equals("full_amount");


            // countMap holds the eligible quantity per product/style key that is still unbundled,
            // and bundling consumes it. itemMap keeps the last eligible line seen for each key;
            // its unit price is the one used for amount thresholds.
            Map<string, float> countMap = new Map<string, float>();
            Map<string, OrderPro> itemMap = new Map<string, OrderPro>();
            foreach (OrderPro pro in pros)
            {
                string key = pro.ProId + pro.StyleId;
                if (!isOnSale(pro))
                    continue;
                // Besides passing isOnSale, a line must carry no promotion id and must not be a
                // gift, discounted, a promotion markdown or marked undiscountable. The application
                // pass repeats this test, so both passes see the same lines.
                if (!(string.IsNullOrEmpty(pro.PromotionId) && !pro.IsGift && !pro.IsDiscounted() && !pro.IsMarkdownOfPromotion()) || pro.IsUnDiscount())
                {
                    continue;
                }

                float num = pro.Num;
                if (countMap.ContainsKey(key))
                {
                    num += countMap.Get(key);
                }
                countMap.Put(key, num, KeyAlreadyExistAction.REPLACE);
                itemMap.Put(key, pro, KeyAlreadyExistAction.REPLACE);
            }

            Map<string, List<FullFold>> foldMap = new Map<string, List<FullFold>>();
            // Rules are taken in GetFullFold's order. Each rule keeps cutting bundles from every
            // key until the remainder falls below its threshold, so leftover quantity passes to
            // later rules. Count-mode example: a rule of 2 units at 0.8 on 5 units yields bundles
            // of 2 and 2, leaving 1 unit.
            foreach (FullFold fullFold in list)
            {
                // The keys are copied to an array because countMap entries are removed inside this
                // loop.
                string[] keys = countMap.Keys.ToArray();
                foreach (string key in keys)
                {
                    if (isDiscountWithAmoutType)
                    {
                        float allCount;
                        while ((allCount = countMap.Get(key)) > 0)
                        {
                            float amount = fullFold.getAmount();
                            OrderPro pro = itemMap.Get(key);
                            float price = pro.Price;
                            if (allCount * price < amount)
                            {
                                break;
                            }

                            float rateNext = DecimalUtils.Trim(fullFold.getValue(), 4);
                            // A trimmed rate outside the open range from 0 to 1 ends bundling for
                            // this key under this rule, so a rate of 0 or 1 never produces a
                            // bundle.
                            if (rateNext <= 0 || rateNext >= 1)
                            {
                                break;
                            }

                            // Finds the smallest number of units whose trimmed total reaches the
                            // amount. Example: price 30, amount 100, 5 units gives totals 30, 60,
                            // 90 and 120, so the bundle is 4 units. The 1 unit left is worth 30,
                            // which is below 100, and that ends the loop.
                            int index = 1;
                            for (; index <= allCount; index++)
                            {
                                float totalPrice = DecimalUtils.Trim(index * price, 2);
                                if (totalPrice >= amount)
                                {
                                    break;
                                }
                            }

                            if (!foldMap.ContainsKey(key))
                            {
                                foldMap.Put(key, new List<FullFold>(), KeyAlreadyExistAction.REPLACE);
                            }
                            var fullFolds = foldMap.Get(key);
                            FullFold fullFoldNext = new FullFold();
                            fullFoldNext.setCount(index);
                            fullFoldNext.setDiscountRate(rateNext);
                            fullFolds.Add(fullFoldNext);

                            float curCount1 = allCount - index;
                            // A remainder that trims to zero at four places removes the key,
                            // rather than leaving a tiny positive count behind.
                            if (DecimalUtils.Trim2decimal(curCount1, 4) <= 0)
                            {
                                countMap.Remove(key);
                            }
                            else
                            {
                                countMap.Put(key, curCount1, KeyAlreadyExistAction.REPLACE);
                            }
                        }
                    }
                    else
                    {
                        float allCount;
                        while ((allCount = countMap.Get(key)) > 0)
                        {
                            float count = fullFold.getCount();
                            if (allCount <= 0 || count <= 0 || allCount < count)
                            {
                                break;
                            }

                            float rateNext = DecimalUtils.Trim(fullFold.getValue(), 4);
                            if (rateNext <= 0 || rateNext >= 1)
                            {
                                break;
                            }

                            if (!foldMap.ContainsKey(key))
                            {
                                foldMap.Put(key, new List<FullFold>(), KeyAlreadyExistAction.REPLACE);
                            }
                            var fullFolds = foldMap.Get(key);
                            FullFold fullFoldNext = new FullFold();
                            fullFoldNext.setCount(count);
                            fullFoldNext.setDiscountRate(rateNext);
                            fullFolds.Add(fullFoldNext);

                            float curCount1 = allCount - count;
                            if (DecimalUtils.Trim2decimal(curCount1, 4) <= 0)
                            {
                                countMap.Remove(key);
                            }
                            else
                            {
                                countMap.Put(key, curCount1, KeyAlreadyExistAction.REPLACE);
                            }
                        }
                    }
                }
            }

            if (foldMap.Count == 0)
                return false;
            // The loop is indexed because split-off remainders are inserted just after the current
            // line and must be visited in this same pass.
            for (int index = 0; index < pros.Count; index++)
            {
                var pro = pros[index];
                
                if (!isOnSale(pro))
                    continue;
                if (!(string.IsNullOrEmpty(pro.PromotionId) && !pro.IsGift && !pro.IsDiscounted() && !pro.IsMarkdownOfPromotion()) || pro.IsUnDiscount())
                {
                    continue;
                }

                string key = pro.ProId + pro.StyleId;

                if (!foldMap.ContainsKey(key))
                    continue;
                var fullFolds = foldMap.Get(key);
                // The first bundle of this key with units left is used; bundles already at zero or
                // below are skipped.
                foreach (FullFold fullFold in fullFolds)
                {
                    float count = fullFold.getCount();
                    if (count <= 0)
                    {
                        continue;
                    }

                    float count1 = pro.Num;
                    float rate1 = fullFold.getValue();
                    // In amount mode the whole line is discounted whatever the bundle holds, and
                    // the bundle count may go negative, which retires the bundle. In count mode
                    // the whole line is discounted only when the bundle covers its quantity.
                    if (isDiscountWithAmoutType || DecimalExtensions.ToDecimal(count, 4) >= DecimalExtensions.ToDecimal(count1, 4))
                    {
                        SetDiscount(pro, rate1, "满件折扣");
                        count -= count1;
                    }
                    else
                    {
                        // The line keeps the bundle's quantity and gets the rate, and a copy
                        // holding the rest, with no promotion id, goes right after it. Example:
                        // bundles of 2 and 2 against a 3-unit line discount 2 units here; the
                        // 1-unit copy then takes 1 unit from the second bundle on the next
                        // iteration.
                        float count2 = DecimalUtils.Trim(count, 4);
                        float reduce = DecimalUtils.Trim(count1 - count2, 4);
                        count -= count2;
                        OrderPro dest = pro.Copy();

                        pro.Num = count2;
                        dest.Num = reduce;
                        dest.PromotionId = "";
                        SetDiscount(pro, rate1, "满件折扣");
                        
                        int i1 = index + 1;
                        pros.Insert(i1, dest);
                    }
                    // Writing back the reduced count lets later lines of the same key see what is
                    // left of this bundle.
                    fullFold.setCount(count);
                    break;
                }
                isChanged = true;
            }

            if (isChanged)
                OrderManager.Get().GetOrder().SetIsDiscount(true);


            return isChanged;
        }

        /// <summary>
        /// Compares the pooled quantity, or pooled original-price total, of eligible lines whose
        /// product id appears in pro_result against the tiers. It returns true as soon as one tier
        /// is applied, and false when none is met.
        /// </summary>
        public bool SetCombinationMeetDiscount(List<FullFold> list)
        {
            List<OrderPro> pros = OrderManager.Get().GetPros();
            List<PromotionPro> proResult = mPromotion.pro_result;
            Order order = OrderManager.Get().GetOrder();
            //配置是否允许会员+活动
            bool bLogin = order.isLogined();
            bool bShareVip = mPromotion.SharedVipDiscount();
            //是否按照金额折扣
            bool isDiscountWithAmoutType = !TextUtils.isEmpty(mPromotion.rule_type) &&
                                           mPromotion.rule_type.Equals("full_amount");
            if (isDiscountWithAmoutType)
            {
                //按照满额进行降序排序
                list.Sort((o1, o2) => o2.getAmount().CompareTo(o1.getAmount()));
            }
            else
            {
                //按照满件进行降序排序
                list.Sort((o1, o2) => o2.getCount().CompareTo(o1.getCount()));
            }

            float count = 0;
            float allPrice = 0;

            List<OrderPro> filterPros = new List<OrderPro>();
            // This cross join pairs each result entry with each eligible line, then keeps pairs
            // whose proid matches. A line matched by two result entries is counted once.
            var filters = from proPro in proResult
                from pro in pros
                where isOnSale(pro)
                where string.IsNullOrEmpty(pro.PromotionId) && !pro.IsGift && !pro.IsDiscounted() &&
                      !pro.IsMarkdownOfPromotion() && !pro.IsUnDiscount()
                select new {promotionPro = proPro, pro};

            var optionalPros = filters.Select(b => new {b, cur = b.pro.ProId + b.pro.StyleId})
                .Where(b => b.b.promotionPro.proid.Equals(b.b.pro.ProId)).Select(b => b.b.pro).Distinct();

            foreach (OrderPro pro in optionalPros)
            {
                filterPros.Add(pro);
                // Amount thresholds are compared with each line's original total price trimmed to
                // two places, not with its current price.
                allPrice += DecimalUtils.Trim(pro.GetTotalOriginalPrice(), 2);
                count += pro.Num;
            }

            if (isDiscountWithAmoutType)
            {
                /*存在满 N 件可折扣的折扣有：9折、8折，那么按照9折执行。*/
                foreach (FullFold fullFold in list.Where(fullFold => allPrice >= fullFold.amount))
                {
                    foreach (OrderPro pro in filterPros)
                    {
                        // When the promotion does not share the VIP discount, a line's VIP price
                        // is cancelled before the promotion rate is set.
                        if (!bShareVip)
                        {
                            if (pro.UseVipPrice())
                            {
                                pro.CancelVipPrice();
                            }
                        }

                        float rate = DecimalUtils.Trim(fullFold.rate, 4);
                        SetDiscount(pro, rate, "满件折扣");
                    }

                    return true;
                }
            }
            else
            {
                /*存在满 N 件可折扣的折扣有：9折、8折，那么按照9折执行。*/
                foreach (FullFold fullFold in list.Where(fullFold => count >= fullFold.count))
                {
                    foreach (OrderPro pro in filterPros)
                    {
                        if (!bShareVip)
                        {
                            if (pro.UseVipPrice())
                            {
                                pro.CancelVipPrice();
                            }
                        }

                        // Unlike the amount branch, the rate is passed as stored, without trimming
                        // to four places.
                        SetDiscount(pro, fullFold.rate, "满件折扣");
                    }

                    return true;
                }
            }

            return false;
        }

        public override double TrialDiscount(OrderPro pro)
        {
            return pro.Price;
        }

        bool isOnSale(OrderPro pro)
        {
            // Hand-priced lines and excluded lines never qualify, whatever the condition type.
            if (pro.IsHandChangePrice)
                return false;

            if (IsExcept(pro)) //排除商品
            {
                return false;
            }

            // "all" admits every remaining line, and "product" looks up the product/style key in
            // GetConditionProMap. For category, supplier or brand, the line's matching id is
            // looked up in GetConditionMap; any other type looks up an empty string.
            string conditionType = GetConditionType();
            switch (conditionType)
            {
                case ("all"):
                    return true;
                case "product":
                    string keys = pro.ProId + pro.StyleId;
                    return GetConditionProMap().ContainsKey(keys);
            }

            string cateId;

            switch (conditionType)
            {
                case "category":
                    cateId = pro.CateId;
                    break;
                case "supplier":
                    cateId = pro.SupplierId;
                    break;
                case "brand":
                    cateId = pro?.BrandId;
                    break;
                default:
                    cateId = "";
                    break;
            }

            var conditionMap = GetConditionMap();
            return conditionMap != null && conditionMap.ContainsKey(cateId);
        }
    }
}
