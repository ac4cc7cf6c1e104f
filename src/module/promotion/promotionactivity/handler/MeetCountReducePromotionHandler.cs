/*
 * Gives a fixed result price to eligible lines of the promotion's result products, but only for
 * quantity that fills whole groups of per_order_limit. setup first totals the eligible quantity
 * per product and style and rounds it down to a multiple of that limit. It then walks the order
 * lines, storing the price gap on each until that quantity is used, and splits the line that
 * straddles the boundary. cancelPromotion clears the stored gap and the promotion id.
 */
using System.Linq;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler
{
    public class MeetCountReducePromotionHandler : PromotionHandler
    {
        public MeetCountReducePromotionHandler(PromotionActivity promotion) : base(promotion)
        {
        }

        public override bool cancelPromotion()
        {
            bool changed = false;
            var pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(GetPromotionId())))
            {
                pro.PromotionStagedDiffPrice = 0;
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
            var pros = OrderManager.Get().GetPros();

            // Supplies the result price and per_order_limit for each key. Lines whose key is
            // absent are neither counted nor priced.
            Map<string, PromotionPro> resultMap = GetResultProMap();
            Map<string, float> countMap = new Map<string, float>();
            Map<string, float> limitCountMap = new Map<string, float>();
            Map<string, float> resultPriceMap = new Map<string, float>();
            foreach (OrderPro pro in pros)
            {
                if (!isOnSale(pro))
                    continue;

                // The counting pass only requires no promotion id and no discounts. The pricing
                // pass also excludes gifts and lines with a promotion reduction, so such lines add
                // to the total without being priced.
                if (!(TextUtils.isEmpty(pro.PromotionId) && !pro.HasDiscounts()) || pro.IsUnDiscount())
                {
                    continue;
                }

                string keys = pro.ProId + pro.StyleId;

                if (!resultMap.ContainsKey(keys))
                {
                    continue;
                }

                PromotionPro promotionPro = resultMap.Get(keys);

                float count = pro.Num;
                if (!countMap.ContainsKey(keys))
                {
                    countMap.Put(keys, 0f, KeyAlreadyExistAction.REPLACE);
                }

                if (!limitCountMap.ContainsKey(keys))
                {
                    limitCountMap.Put(keys, promotionPro.per_order_limit, KeyAlreadyExistAction.REPLACE);
                }

                if (!resultPriceMap.ContainsKey(keys))
                {
                    // The result price is stored after DecimalUtils.Trim to two places, once per
                    // key from the first eligible line seen.
                    resultPriceMap.Put(keys, DecimalUtils.Trim(promotionPro.price, 2), KeyAlreadyExistAction.REPLACE);
                }

                countMap.Put(keys, countMap.Get(keys) + count, KeyAlreadyExistAction.REPLACE);
            }


            Map<string, float> passCountMap = new Map<string, float>();
            foreach (var map in countMap)
            {
                var key = map.Key;
                if (!limitCountMap.ContainsKey(key))
                {
                    continue;
                }
                var allCount = map.Value;
                var limitCount = limitCountMap.Get(key);

                // The integer cast drops partial groups. Example: 7 units with a per_order_limit
                // of 3 give 2 groups, so 6 units get the result price and 1 keeps its own.
                int optionalCount = (int)(allCount / limitCount);

                passCountMap.Put(key, optionalCount * limitCount, KeyAlreadyExistAction.REPLACE);
            }


            for (int index = 0; index < pros.Count; index++)
            {
                var pro = pros[index];

                if (!isOnSale(pro))
                    continue;

                if (!(TextUtils.isEmpty(pro.PromotionId) && !pro.IsGift && !pro.HasReduceOfPromotion() && !pro.HasDiscounts()) || pro.IsUnDiscount())
                {
                    continue;
                }

                string keys = pro.ProId + pro.StyleId;

                if (!passCountMap.ContainsKey(keys))
                    continue;

                float limitCount = limitCountMap.Get(keys);

                float count = pro.Num;
                var passCount = passCountMap.Get(keys);
                if (passCount <= 0)
                {
                    continue;
                }

                float curCount = passCount;
                var price = resultPriceMap.Get(keys);
                var price1 = pro.Price;

                // A result price at or above the line price would not lower it, so the line is
                // skipped and the pass count is left for later lines.
                if (price >= price1)
                    continue;
                var diffPrice = price1 - price;
                // When the remaining pass quantity covers the whole line, the whole line gets the
                // gap, and the pass count drops by the line quantity.
                if (DecimalExtensions.ToDecimal(curCount, 4) >= DecimalExtensions.ToDecimal(count, 4))
                {
                    pro.PromotionId = GetPromotionId();
                    pro.PromotionStagedDiffPrice = diffPrice;
                    curCount = count;
                }
                else
                {
                    // Otherwise the line keeps the remaining pass quantity and gets the gap, and a
                    // copy holding the rest, with no promotion id, is inserted.
                    float oldNum = DecimalUtils.Trim(curCount, 4);
                    float diffNum = DecimalUtils.Trim(count - curCount, 4);
                    OrderPro dest = pro.Copy();

                    pro.Num = oldNum;
                    dest.Num = diffNum;
                    dest.PromotionId = "";

                    pro.PromotionStagedDiffPrice = diffPrice;
                    pro.PromotionId = GetPromotionId();

                    // index++ yields the old index, so the copy lands in front of the current line
                    // and the priced line shifts to the new index. The loop's own increment then
                    // steps past both, so the copy is not priced in this pass. Example: a 7-unit
                    // line with 6 qualifying units becomes a 1-unit copy followed by the 6-unit
                    // priced line.
                    var i1 = index++;
                    pros.Insert(i1, dest);
                }

                // In the split case curCount equals the pass count, so this sets the pass count
                // for the key to zero.
                passCount -= curCount;
                passCountMap.Put(keys, passCount, KeyAlreadyExistAction.REPLACE);
                isChanged = true;
            }


            if (isChanged)
                OrderManager.Get().GetOrder().SetIsDiscount(true);


            return isChanged;
        }

        public override double TrialDiscount(OrderPro pro)
        {
            return pro.Price;
        }

        bool isOnSale(OrderPro pro)
        {
            if (pro.IsHandChangePrice)
                return false;

            if (IsExcept(pro)) //排除商品
            {
                return false;
            }

            string conditionType = GetConditionType();
            switch (conditionType)
            {
                case ("all"):
                    return true;
                case "product":
                    string keys = pro.ProId + pro.StyleId;
                    // For "product" conditions, eligibility is checked against the result product
                    // map, so only products with a result price qualify.
                    return GetResultProMap().ContainsKey(keys);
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
