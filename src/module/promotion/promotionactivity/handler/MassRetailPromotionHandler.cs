/*
 * Applies tiered unit prices to order lines of the products listed in the promotion's product
 * conditions. setup builds the tier map, totals the eligible quantity of each product and style,
 * and picks the highest tier whose quantity threshold that total reaches. It then stores, on each
 * eligible line, the gap between the line price and the tier price, and tags the line with the
 * promotion id. cancelPromotion clears both fields on lines carrying this promotion's id.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler
{
    public class MassRetailPromotionHandler : PromotionHandler
    {
        /// <summary>
        /// Tier lists keyed by product id plus SKU. Every GetProMap call replaces this with a fresh
        /// map, including each isOnSale check.
        /// </summary>
        private Map<string, List<PromotionPro>> mProMap;
        

        public MassRetailPromotionHandler(PromotionActivity promotion) : base(promotion)
        {
          
        }

        public override bool cancelPromotion()
        {
            bool changed = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(GetPromotionId())))
            {
                pro.MassRetailDiffPrice = 0;
                pro.PromotionId = "";
                changed = true;
            }

            return changed;
        }

        public override bool setup()
        {
            if (mPromotion == null)
            {
                return false;
            }

            var isChanged = false;
            
            // An empty or null pro_condition list yields an empty map, and setup then returns
            // false without touching any line.
            GetProMap();
            if (mProMap == null || mProMap.Count <= 0)
            {
                return false;
            }
            
            var pros = OrderManager.Get().GetPros();

            foreach (var promotionPro in pros)
            {
                if (!isOnSale(promotionPro))
                {
                    continue;
                }
                
                string keys = promotionPro.ProId + promotionPro.StyleId;
                var list = mProMap.Get(keys);
                
                //按照数量进行降序排序
                list.Sort((o1,o2) => o2.num.CompareTo(o1.num));
                
                // The tier threshold is compared with the total quantity of the eligible lines of
                // this item only. With 3 units of one item and 2 of another, both eligible, the
                // count for the first item is 3.
                var filterPros = pros.Select(pro => new {pro, keys = pro.ProId + pro.StyleId}).Where(b => b.keys.Equals(keys)).Select(b => b.pro).Where(isOnSale).ToList();
                var count = filterPros.Sum(pro => pro.Num);
                foreach (var pro in filterPros)
                {
                    // The tiers are in descending num order, so the first match is the largest
                    // threshold the total reaches. Example: tiers of 10 at 8.00 and 5 at 9.00 with
                    // a total of 7 select the 5-unit tier; a total of 4 selects none, and the line
                    // is left untouched.
                    var optionalPro = list.FirstOrDefault(pro1 => count >= pro1.num);
                    if (optionalPro == null)
                    {
                        continue;
                    }
                    
                    pro.PromotionId = mPromotion.id;
                    // The gap is TrialDiscount (the line Price) minus the tier price after
                    // DecimalUtils.Trim(…, 2), floored at zero. Price 12 against tier 9 stores 3;
                    // price 8.5 stores 0 but still tags the line.
                    pro.MassRetailDiffPrice = 
                        (float)TrialDiscount(pro) - DecimalUtils.Trim(optionalPro.price, 2) > 0 ? 
                            (float)TrialDiscount(pro) - DecimalUtils.Trim(optionalPro.price, 2) : 0;
                    isChanged = true;
                }
            }


            return isChanged;
        }
        //check是否有活动
        private bool isOnSale(OrderPro pro)
        {
            // A line qualifies only if all of these hold: its price was not changed by hand, it
            // has a barcode, its key has tiers, it carries no promotion id, it is undiscounted or
            // its discount source is the 会员折扣 label, it has no promotion reduction, and it is not
            // a gift. Lines tagged earlier in setup therefore fail here.
            if (pro.IsHandChangePrice)
                return false;

            if (pro.Barcode.IsEmpty())
                return false;
            string keys = pro.ProId + pro.StyleId;
            if (!GetProMap().ContainsKey(keys))
                return false;
            return TextUtils.isEmpty(pro.PromotionId) && (!pro.IsDiscounted() || pro.DiscountFrom.Equals("会员折扣")) &&
                   !pro.HasReduceOfPromotion() && !pro.IsGift;
        }

        public Map<string, List<PromotionPro>> GetProMap()
        {
            mProMap = new Map<string, List<PromotionPro>>();
            
            var list = mPromotion.pro_condition;

            if (list == null || list.Count <= 0)
            {
                return mProMap;
            }
                

            foreach (var curPro in list)
            {
                var key = curPro.proid;
                // An empty sku_no is replaced by "0" in the key. Conditions that share a key are
                // grouped into one tier list.
                key += curPro.sku_no.IsEmpty() ? "0" : curPro.sku_no;

                if (!mProMap.ContainsKey(key))
                {
                    mProMap.Put(key, new List<PromotionPro>(), KeyAlreadyExistAction.REPLACE);
                    mProMap.Get(key).Add(curPro);
                }
                else
                {
                    mProMap.Get(key).Add(curPro);
                }
            }

            return mProMap;
        }

        public override double TrialDiscount(OrderPro pro)
        {
            return pro.Price;
        }
    }
}
