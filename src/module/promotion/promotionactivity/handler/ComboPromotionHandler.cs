/*
 * Applies bundle pricing to the order. setup tries each configured combo, repeatedly picking
 * enough eligible units from the order lines to fill it and passing the chosen product keys to
 * applyCombo. applyCombo splits lines into single units, spreads the combo price over them and
 * groups them where the first matched line stood. A combo may name a fixed product, which is held
 * back to fill the last slot, and the activity's combo limit caps applications across all combos.
 * Eligibility comes from isOnSale, which relies on the product map that getProMap caches.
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
    public class ComboPromotionHandler : PromotionHandler
    {
        /// <summary>
        /// Cache of every product found in any combo, keyed by product id plus SKU number and
        /// filled on demand by getProMap.
        /// </summary>
        private Map<string, PromotionPro> mProMap;
        public ComboPromotionHandler(PromotionActivity promotion) : base(promotion)
        {
        }

        /// <summary>
        /// Tagged lines get their original price back and the combo difference cleared. Because
        /// applyCombo splits lines into single units, the order manager is asked to merge and
        /// resort the lines, but only when some line was reset.
        /// </summary>
        public override bool cancelPromotion()
        {
            var result = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(GetPromotionId())))
            {
                result = true;
                pro.PromotionComboDiffPrice = 0;
                pro.PromotionId = "";
                pro.Price = pro.OriginalPrice;
                pro.RemoveAttachValue("tip");
            }
            if (result)
            {
                OrderManager.Get().MergeAndResortPros(true, true);
            }
            return result;
        }

        public override bool setup()
        {
            PromotionActivity item = mPromotion;
            if (item == null)
            {
                return false;
            }


            var result = false;
            // The limit counts applications across all combos of the activity. Zero or less means
            // no cap.
            int limit = item.GetComboLimit();
            var count = 0;
            List<PromotionCombo> comboList = item.GetComboList();
            if (comboList == null || comboList.Count == 0)
            {
                return false;
            }

            List<OrderPro> orderProList = OrderManager.Get().GetPros();
            foreach (var combo in comboList)
            {
                Map<string, PromotionPro> needPros = combo.getProMap();
                if (needPros == null || needPros.Count == 0)
                {
                    continue;
                }

                var comboId = combo.combination_id;
                if (TextUtils.isEmpty(comboId))
                {
                    continue;
                }
                // need is the number of units that one application of this combo takes.
                var need = DecimalUtils.ParseInt(combo.combination_count);
                // A working copy of the line list, so the fixed-product lines can be reordered
                // without moving the real order lines.
                var orderPros = new List<OrderPro>(orderProList);
                var fixedProId = combo.getFixedProId();
                var containsFixProId = !TextUtils.isEmpty(fixedProId);
                var checkAvailable = false;
                // Every eligible fixed-product line with at least one unit is moved to the end of
                // the working list, so other products fill the combo first. If no such line
                // exists, the combo is skipped.
                if (containsFixProId)
                {
                    for (var i = 0; i < orderPros.Count; i++)
                    {
                        var pro = orderPros[i];
                        var key = pro.ProId + pro.StyleId;
                        if (!fixedProId.Equals(key))
                        {
                            continue;
                        }
                        var available = isOnSale(pro);
                        if (!available)
                        {
                            continue;
                        }

                        var num = pro.Num;
                        if (num < 1)
                        {
                            continue;
                        }

                        orderPros.Remove(pro);
                        orderPros.Add(pro);
                        checkAvailable = true;
                    }
                    if (!checkAvailable)
                    {
                        continue;
                    }
                }

                var index = 0;
                var flag = false;
                // Each pass tries to fill one application of the combo. Lines tagged by an earlier
                // pass fail isOnSale, so each pass works on the units that are left.
                while (!flag)
                {
                    index++;
                    // The counter reaches 40 at the start of the 40th pass, so at most 39
                    // selection passes run per combo before the error is logged and the combo is
                    // abandoned.
                    if (index == 40)
                    {
                        //记录异常信息
                        LogHelper.Error(new Exception("组合活动遍历次数超出40次，活动id:" + item.id), "异常信息");
                        break;
                    }
                    bool findFixPro = !containsFixProId;
                    bool succ = false;
                    string proIds = "";
                    var choosed = 0;
                    foreach (var pro in orderPros)
                    {
                        var available = isOnSale(pro);
                        if (!available)
                        {
                            continue;
                        }

                        var num = pro.Num;
                        if (num < 1)
                        {
                            continue;
                        }
  
                        string key = pro.ProId + pro.StyleId;
                        if (!findFixPro)
                        {
                            if (key.Equals(fixedProId))
                            {
                                findFixPro = true;
                            }
                        }

                        var containKey = needPros.ContainsKey(key);
                        if (!containKey)
                        {
                            continue;
                        }
                        // Each unit of a matching line takes one slot. Until the fixed product is
                        // reached, the last slot is kept free for it and the rest of that line's
                        // units are skipped. Example: with need 3 and lines A×1, B×2, F×1 (F
                        // fixed, at the end), A takes slot 1 and B's first unit slot 2. B's second
                        // unit is skipped and F takes slot 3, giving "A,B,F,".
                        for (var i = 0; i < num; i++)
                        {
                            if (!findFixPro && choosed == need - 1)
                            {
                                continue;
                            }
                            choosed++;
                            proIds += key + ",";
                            if (choosed >= need)
                            {
                                succ = true;
                                break;
                            }
                        }
                        if (succ)
                        {
                            break;
                        }
                    }

                    if (succ)
                    {
                        // Trimming the trailing comma before splitting leaves one key per chosen
                        // unit. A product that gave several units appears several times.
                        string[] split = proIds.Trim(',').Split(',');
                        if (split.Length == need)
                        {
                            var ids = new List<string>(split);
                            applyCombo(ids, orderProList, combo);
                            // A rejected set leaves every id unused; nothing changed, so this combo stops.
                            if (ids.Count == split.Length)
                            {
                                flag = true;
                                continue;
                            }
                            count++;
                            result = true;
                            // When a cap is set, reaching it recounts the order's discounts and
                            // ends setup at once, so the remaining combos are never tried.
                            if (limit <= 0 || count < limit)
                            {
                                continue;
                            }
                            OrderManager.Get().GetOrder().recountDiscountPrice();
                            return true;
                        }
                        flag = true;
                    }
                    else
                    {
                        flag = true;
                    }
                }
            }
            if (result) OrderManager.Get().GetOrder().recountDiscountPrice();
            return result;
        }

        public override double TrialDiscount(OrderPro pro)
        {
            return pro.Price;
        }

        /// <summary>
        /// Turns the chosen keys into priced single-unit lines in the real line list, removing one
        /// key from ids for each unit taken, which lets setup see how many were used.
        /// </summary>
        private void applyCombo(List<string> ids, List<OrderPro> pros, PromotionCombo combo)
        {

            try
            {
                List<PromotionPro> productList = combo.product_list;
                // When the combo lists more than one product, a selection made only of one key
                // that appears inside the fixed product id is rejected with no changes. Any
                // exception thrown by this check is caught, and the combo is applied anyway.
                if (!(productList != null && productList.Count == 1))
                {
                    bool allIsFirstProid = ids.All(x => x == ids.First());
                    string fixedProId = combo.getFixedProId();
                    if (allIsFirstProid && fixedProId.Contains(ids[0]))
                        return;
                }
            }
            catch (Exception)
            {
            }
            float comboPrice = combo.getComboPrice();
            float totalPrice = 0;
            List<OrderPro> newProList = new List<OrderPro>();
            var insertIndex = -1;
            string fixedProId2 = combo.getFixedProId();
            // A line with more than one unit has one unit copied off, and the index steps back so
            // the same line is examined again for further copies of that key. Example: key K
            // listed twice and a line K×3 give two one-unit copies and leave the line at 1 unit.
            for (var x = 0; x < pros.Count; x++)
            {
                OrderPro pro = pros[x];
                string key = pro.ProId + pro.StyleId;
                if (!ids.Contains(key))
                    continue;
                var available = isOnSale(pro);
                if (!available)
                    continue;
                var num = pro.Num;
                if (num < 1)
                    continue;
                if (insertIndex == -1)
                    insertIndex = pros.IndexOf(pro);
                var orgPrice = pro.OriginalPrice;
                ids.Remove(key);
                OrderPro tempPro;
                // A quantity within a tiny tolerance of 1 counts as exactly one unit, and the line
                // itself is used.
                if (Math.Abs(num - 1) < 0.000002f)
                {
                    tempPro = pro;
                }
                else
                {
                    tempPro = pro.Copy();
                    tempPro.Num = 1;
                    pro.Num = num - 1;
                    if (pro.Num >= 1)
                        x--;
                }

                tempPro.PromotionId = GetPromotionId();
                tempPro.PutAttachValue("tip", combo.getComboName());
                // totalPrice sums the original prices of the chosen units and is the base for
                // splitting the combo price.
                totalPrice += orgPrice;
                // The fixed product goes to the front of the new list, so it gets a proportional
                // share and the last unit takes the leftover.
                if (!TextUtils.isEmpty(fixedProId2) && key.Equals(fixedProId2))
                {
                    newProList.Insert(0, tempPro);
                }
                else
                {
                    newProList.Add(tempPro);
                }
            }
            var accPrice = 0f;
            var size = newProList.Count;
            var tempIndex = insertIndex;
            // Each unit except the last gets comboPrice times its share of the original total, and
            // the last gets what remains, so the shares add up to comboPrice. Example: with combo
            // price 90 and originals 60 and 40, the first gets 0.6 × 90 = 54 and the last gets 90
            // − 54 = 36.
            for (var i = 0; i < size; i++)
            {
                OrderPro pro1 = newProList[i];
                var orgPrice = pro1.OriginalPrice;
                float proPrice = 0;
                if (i == size - 1)
                {
                    proPrice = DecimalUtils.Trim(comboPrice - accPrice);
                }
                else
                {
                    var rate = DecimalUtils.Trim(orgPrice / totalPrice, 5);
                    proPrice = DecimalUtils.Trim(comboPrice * rate);
                    accPrice += proPrice;
                }

                // A share at or above the original price becomes the new price. A lower share
                // leaves Price as it is and records the gap in PromotionComboDiffPrice.
                if (proPrice >= orgPrice)
                {
                    pro1.Price = proPrice;
                }
                else
                {
                    pro1.PromotionComboDiffPrice = pro1.Price - proPrice;
                }
                pro1.CancelDiscount();
                // Lines already in the list are swapped into consecutive slots starting at the
                // first matched position. Copies are inserted at the current slot without
                // advancing it.
                if (pros.Contains(pro1))
                {
                    int index = pros.IndexOf(pro1);
                    ListUtils.Swap(pros, index, tempIndex++);
                }
                else
                {
                    pros.Insert(tempIndex, pro1);
                }
            }
        }

        /// <summary>
        /// Besides the hand-price and exception rules, a line qualifies only when its product
        /// belongs to some combo and it carries no promotion id. It must also have no promotion
        /// reduction, not be a gift, and either have no discount or a discount from the source
        /// named by the literal here.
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

            var id = pro.ProId + pro.StyleId;
            if (!getProMap().ContainsKey(id))
            {
                return false;
            }

            return TextUtils.isEmpty(pro.PromotionId) && (!pro.IsDiscounted() || pro.DiscountFrom.Equals("会员折扣")) && !pro.HasReduceOfPromotion() && !pro.IsGift;
        }

        /// <summary>
        /// The cache is rebuilt whenever it is empty, so an activity with no combo products rescans
        /// on every call. A product found in several combos keeps the entry from the last one
        /// enumerated.
        /// </summary>
        public Map<string, PromotionPro> getProMap()
        {
            if (mProMap != null && mProMap.Count != 0) return mProMap;
            if (mProMap == null)
                mProMap = new Map<string, PromotionPro>();
            List<PromotionCombo> comboList = mPromotion.GetComboList();
            if (comboList == null)
                return mProMap;
            foreach (PromotionPro pro in comboList.Where(combo => combo != null).Select(combo => combo.product_list).Where(productList => productList != null).SelectMany(productList => productList, (productList, p) => p))
            {
                mProMap.Put(pro.proid + pro.getSkuNo(), pro, KeyAlreadyExistAction.REPLACE);
            }
            return mProMap;
        }
    }
}
