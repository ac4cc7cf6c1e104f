/*
 * Applies and withdraws a buy-and-get-gift promotion on the current order's lines. setup first
 * regroups the promotion's condition entries (what must be bought) and result entries (what is
 * given) by group id through SectionalizationPro. Then, for each group, it works out how many
 * times the condition is met, splits qualifying lines into unit lines, and tags enough of them
 * with the promotion id as the paid part. It then turns matching cart lines, or new lines added to
 * the OrderManager gift list, into gifts, fetching gift products by barcode through ProPool and
 * applying them inside the lookup callback. Category and supplier conditions take a separate path
 * that sums quantities per condition instead of per product. cancelPromotion removes the tags and
 * drops this promotion's gift lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.promotion.promotionplan;
using lorverel.module.runnable.task.result;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler
{
    /// <summary>
    /// Its group collections are rebuilt on every setup call from the inherited mPromotion, which
    /// supplies id, pro_condition and pro_result.
    /// </summary>
    public class GiftPromotionHandler : PromotionHandler
    {
        /// <summary>
        /// Cache of condition entries keyed by proid plus sku number, built lazily by getProMap and
        /// read by isOnSale for product-type conditions.
        /// </summary>
        private Map<string, PromotionPro> mProMap;
        /// <summary>
        /// Condition entries grouped by group_id: the products and quantities that must be bought
        /// for that group to fire.
        /// </summary>
        private Map<string, List<PromotionPro>> mNeedBuyProMap;
        /// <summary>
        /// Result entries grouped by group_id: the gift products and the quantity given per
        /// fulfilled set.
        /// </summary>
        private Map<string, List<PromotionPro>> mGiftProMap;
        /// <summary>
        /// Group ids in the order their first result entry was seen; both setup paths iterate only
        /// these ids.
        /// </summary>
        private List<string> GroupIdList;

        public GiftPromotionHandler(PromotionActivity promotion) : base(promotion) { }

        /// <summary>
        /// Returns true when any regular line was untagged; removing gift-list lines alone does not
        /// set the result.
        /// </summary>
        public override bool cancelPromotion()
        {
            bool change = false;
            List<OrderPro> normalPros = OrderManager.Get().GetPros();
            List<OrderPro> copyNormalPros = new List<OrderPro>(normalPros);
            foreach (OrderPro pro in copyNormalPros.Where(pro => pro.PromotionId.NotEmpty() && pro.PromotionId.Equals(mPromotion.id)))
            {
                pro.PromotionId = "";
                // Lines that setup turned into gifts get their gift flag cleared and GiftFrom set
                // to the 未赠送 label.
                if (pro.IsGift)
                {
                    pro.IsGift = false;
                    pro.GiftFrom = "未赠送";
                }
                change = true;
            }

            List<OrderPro> giftList = OrderManager.Get().GetGiftPros();
            // A copy is iterated because entries are removed from giftList inside the loop, and
            // changing a List while enumerating it throws.
            List<OrderPro> copyGiftList = new List<OrderPro>(giftList);
            foreach (OrderPro pro in copyGiftList.Where(pro => pro.PromotionId.NotEmpty() && pro.PromotionId.Equals(mPromotion.id)))
            {
                giftList.Remove(pro);
            }
            return change;
        }

        //促销激活处理Method
        public override bool setup()
        {
            // Without an activity there is nothing to apply, so no change is reported.
            if (mPromotion == null)
            {
                return false;
            }

            bool changed = false;

            // The condition type is read once here, but isOnSale reads it again for every line it
            // checks.
            string cType = GetConditionType();
            bool isAll = cType.Equals("all");
            bool isCate = cType.Equals("category");
            bool isSupplier = cType.Equals("supplier");
            bool isPro = cType.Equals("product");
            bool isBrand = cType.Equals("brand");

            // Recreates the group collections from the current activity, so the groups reflect the
            // latest pro_condition and pro_result.
            SectionalizationPro();

            // Category and supplier conditions are not tied to product ids, so they use the
            // per-condition quantity path, and its result is returned directly.
            if (isCate || isSupplier)
                return CalculateCateAndSupplier(isCate, isSupplier);

            List<OrderPro> orderProList = OrderManager.Get().GetPros();
            //多Group时获取有GiftPayPro的GroupId集合
            foreach (string groupId in GroupIdList)
            {
                // giftCal is cleared when a group cannot fire or was already handled by the
                // same-product case; giftCount is how many whole sets the group's conditions
                // allow.
                bool giftCal = true;
                int giftCount = 0;

                // Only groups that have a gift entry are in GroupIdList.
                // Groups without an entry in mNeedBuyProMap are skipped.
                if (mNeedBuyProMap.Get(groupId) == null)
                {
                    continue;
                }
                // A gift list exists for every id in GroupIdList, because an id is added only when
                // a result entry creates its list.
                bool giftIsOnlyOnePro = mGiftProMap.Get(groupId).Count == 1;
                bool needBuyIsOnlyOnePro = mNeedBuyProMap.Get(groupId).Count == 1;

                // Same-product case: one condition entry and one gift entry for the same proid,
                // such as buy 2 get 1 of one item, where the gifted units come out of the quantity
                // bought.
                if (giftIsOnlyOnePro && needBuyIsOnlyOnePro
                    && mNeedBuyProMap.Get(groupId)[0].proid == mGiftProMap.Get(groupId)[0].proid)
                {
                    giftCal = false;

                    PromotionPro needPromotionPro = mNeedBuyProMap.Get(groupId)[0];
                    float num = needPromotionPro.num;
                    PromotionPro giftPro = mGiftProMap.Get(groupId)[0];

                    // Entries of type 散称 are skipped in this case, and the group gets no gift.
                    if (needPromotionPro.type.Equals("散称"))
                    {
                        continue;
                    }

                    //cal sum
                    float sumNum = orderProList.Where(
                        orderPro =>
                            isOnSale(orderPro) && orderPro.ProId.Equals(needPromotionPro.proid)
                        ).Sum(orderPro => orderPro.Num);
                    // Enough units for at least one full set of paid plus gift.
                    if (sumNum >= needPromotionPro.num + mGiftProMap.Get(groupId)[0].num)
                    {

                        //cal how many group
                        float groupSum = sumNum / (needPromotionPro.num + mGiftProMap.Get(groupId)[0].num);
                        float residue = sumNum % (needPromotionPro.num + mGiftProMap.Get(groupId)[0].num);
                        int groupCount = (int)Math.Floor(groupSum);
                        if (residue >= needPromotionPro.num)
                            groupCount++;
                        // The product is cast to int, so any fractional part of the gift total is
                        // dropped.
                        giftCount = (int)(groupCount * DecimalUtils.Trim(mGiftProMap.Get(groupId)[0].num, 2));
                        // This float copy is counted down below and, if units are still owed, read
                        // by the lookup callback.
                        float giftcount = giftCount;

                        //分拆
                        var sectionlizationFor = orderProList.Where(
                            orderPro =>
                            isOnSale(orderPro) && orderPro.ProId.Equals(needPromotionPro.proid)
                            ).ToList();
                        // Each line of the product with Num above 1 is replaced by unit copies so
                        // paid and gift units can be tagged separately; a line of 3 becomes three
                        // lines of 1. The snapshot list is iterated because orderProList itself is
                        // changed.
                        foreach (OrderPro pro in sectionlizationFor.Where(pro => pro.Num > 1))
                        {
                            orderProList.Remove(pro);
                            for (int i = 0; i < pro.Num; i++)
                            {
                                OrderPro orderPro = pro.Copy();
                                orderPro.Num = 1;
                                orderProList.Add(orderPro);
                            }
                        }

                        //Gift-Pay match Promotion
                        float maxNum = groupCount * needPromotionPro.num;
                        // Queried again because the split replaced lines in orderProList.
                        sectionlizationFor = orderProList.Where(
                            orderPro =>
                            isOnSale(orderPro) && orderPro.ProId.Equals(needPromotionPro.proid)
                            ).ToList();
                        foreach (OrderPro orderPro in sectionlizationFor)
                        {
                            maxNum -= orderPro.Num;
                            if (maxNum < 0)
                            {
                                break;
                            }
                            orderPro.PromotionId = mPromotion.id;
                        }

                        // Gift candidates are untagged, barcoded, non-gift lines of the same
                        // product. Lines whose quantity equals the gift quantity are preferred; if
                        // none match exactly, any such line is taken.
                        List<OrderPro> orderPros = orderProList.Where(
                            pro =>
                            pro.PromotionId.IsEmpty()
                            && pro.Barcode.NotEmpty()
                            && !pro.IsGift
                            && pro.ProId.Equals(needPromotionPro.proid)
                            && Math.Abs(pro.Num - giftPro.num) < 0.0001
                            ).ToList();
                        if (!(orderPros != null && orderPros.Count > 0))
                        {
                            orderPros = orderProList.Where(
                            pro =>
                            pro.PromotionId.IsEmpty()
                            && pro.Barcode.NotEmpty()
                            && !pro.IsGift
                            && pro.ProId.Equals(needPromotionPro.proid)).ToList();
                        }
                        // Marks candidates as gifts until the next one would exceed giftcount.
                        // With 9 units, need 2 and gift 1, the three lines left after six are
                        // tagged are all marked, and giftcount ends at 0.
                        foreach (OrderPro orderPro in orderPros)
                        {
                            giftcount -= orderPro.Num;
                            if (giftcount < 0)
                            {
                                break;
                            }
                            orderPro.PromotionId = mPromotion.id;
                            orderPro.IsGift = true;
                            orderPro.GiftFrom = "促销搭赠";
                            changed = true;
                        }
                        // Units still owed are added as a new gift-list line built from the first
                        // product the barcode lookup returns; a failed lookup adds nothing.
                        if (giftcount > 0)
                        {
                            ProPool.Get().FindProByCode(needPromotionPro.bar_code, (result) =>
                            {
                                if (!result.IsSucceed) return;

                                Product product = result.Data.ProList[0];
                                product.num = DecimalUtils.Format3(giftcount);
                                OrderPro pro = new OrderPro(product)
                                {
                                    PromotionId = mPromotion.id,
                                    IsGift = true,
                                    GiftFrom = "促销搭赠"
                                };
                                OrderManager.Get().GetGiftPros().Add(pro);
                            });
                        }
                    }
                    else if (sumNum >= needPromotionPro.num)
                    {
                        //Add  gift pro
                        ProPool.Get().FindProByCode(giftPro.bar_code, (result) =>
                        {
                            // Reached when the bought quantity covers the paid part but not paid
                            // plus gift, for example 2 units with need 2 and gift 1. One set
                            // fires, and all of its work happens in this callback, only after a
                            // successful lookup.
                            if (!result.IsSucceed) return;

                            //Gift-Pay match Promotion
                            List<OrderPro> orderPros = orderProList.Where(
                                orderPro =>
                                isOnSale(orderPro) && orderPro.ProId.Equals(needPromotionPro.proid)
                                ).ToList();
                            // Lines are not split in this branch, so tagging stops at the first
                            // line that would take maxNum below zero. With need 2, a single line
                            // of 2 is tagged, but a line of 3 is not.
                            float maxNum = needPromotionPro.num;
                            foreach (OrderPro orderPro in orderPros)
                            {
                                maxNum -= orderPro.Num;
                                if (maxNum < 0)
                                {
                                    break;
                                }
                                orderPro.PromotionId = mPromotion.id;
                            }

                            orderPros = orderProList.Where(
                            pro =>
                            pro.PromotionId.IsEmpty()
                            && pro.Barcode.NotEmpty()
                            && !pro.IsGift
                            && pro.ProId.Equals(needPromotionPro.proid)
                            && Math.Abs(pro.Num - giftPro.num) < 0.0001
                            ).ToList();
                            if (!(orderPros != null && orderPros.Count > 0))
                            {
                                orderPros = orderProList.Where(
                                pro =>
                                pro.PromotionId.IsEmpty()
                                && pro.Barcode.NotEmpty()
                                && !pro.IsGift
                                && pro.ProId.Equals(needPromotionPro.proid)).ToList();
                            }
                            // Gift quantity for one set. In the 2-unit example both units are
                            // tagged as paid, no candidate remains, and a new gift line of 1 is
                            // added.
                            float giftcount = giftPro.num;
                            foreach (OrderPro orderPro in orderPros)
                            {
                                giftcount -= orderPro.Num;
                                if (giftcount < 0)
                                {
                                    break;
                                }

                                orderPro.PromotionId = mPromotion.id;
                                orderPro.IsGift = true;
                                orderPro.GiftFrom = "促销搭赠";
                                changed = true;
                            }

                            if (giftcount > 0)
                            {
                                Product product = result.Data.ProList[0];
                                product.num = DecimalUtils.Format3(giftcount);
                                OrderPro pro = new OrderPro(product)
                                {
                                    PromotionId = mPromotion.id,
                                    IsGift = true,
                                    GiftFrom = "促销搭赠"
                                };

                                OrderManager.Get().GetGiftPros().Add(pro);
                            }
                        });
                        // Set as soon as the lookup is issued, whatever the callback later finds.
                        changed = true;
                    }
                    else
                    {
                        // Nothing qualifies for this group, so it moves on and keeps the value
                        // left by earlier groups. Line 418 is not reached for this group.
                        continue;
                    }
                }

                // The same-product case has already handled or skipped this group, so the general
                // path below does not run for it.
                if (!giftCal)
                {
                    continue;
                }

                // General case: every condition entry must be met, and giftCount becomes the
                // smallest number of whole sets across the entries. Example: need A×2 and B×1 with
                // 5 A and 1 B bought gives 2 and 1, so giftCount is 1.
                foreach (PromotionPro promotionPro in mNeedBuyProMap.Get(groupId))
                {
                    // Any 散称 entry disables the whole group.
                    if (promotionPro.type.Equals("散称"))
                    {
                        giftCal = false;
                        break;
                    }

                    //cal sum
                    float sumNum = orderProList.Where(
                        orderPro =>
                            isOnSale(orderPro) && orderPro.ProId.Equals(promotionPro.proid)
                        ).Sum(orderPro => orderPro.Num);
                    if (sumNum < promotionPro.num)
                    {
                        giftCal = false;//所有商品都得满足
                        break;
                    }

                    //cal how many group
                    int groupCount = (int)Math.Floor(sumNum / promotionPro.num);
                    // Zero means not yet set, since any entry that reaches this point yields a
                    // groupCount of at least 1.
                    if (giftCount == 0)
                    {
                        giftCount = groupCount;
                    }
                    else
                    {
                        if (giftCount > groupCount)
                            giftCount = groupCount;//取满足条件的N组
                    }
                }
                if (!giftCal)
                {
                    continue;
                }
                // Splits each condition product into unit lines and tags giftCount × entry
                // quantity units as paid, which keeps them out of later isOnSale checks.
                foreach (PromotionPro promotionPro in mNeedBuyProMap.Get(groupId))
                {
                    float num = giftCount * promotionPro.num;
                    //分拆
                    var sectionlizationFor = orderProList.Where(
                            orderPro =>
                            isOnSale(orderPro) && orderPro.ProId.Equals(promotionPro.proid)
                            ).ToList();
                    foreach (OrderPro pro in sectionlizationFor.Where(pro => pro.Num > 1))
                    {
                        orderProList.Remove(pro);
                        for (int i = 0; i < pro.Num; i++)
                        {
                            OrderPro orderPro = pro.Copy();
                            orderPro.Num = 1;
                            orderProList.Add(orderPro);
                        }
                    }

                    //Gift-Pay match Promotion
                    sectionlizationFor = orderProList.Where(
                            orderPro =>
                            isOnSale(orderPro) && orderPro.ProId.Equals(promotionPro.proid)
                            ).ToList();
                    foreach (OrderPro orderPro in sectionlizationFor)
                    {
                        num -= orderPro.Num;
                        if (num < 0)
                        {
                            break;
                        }
                        orderPro.PromotionId = mPromotion.id;
                    }
                }

                // For each gift product, the callback adds a gift line for giftCount times its
                // quantity. It then converts matching untagged cart lines into gifts, taking their
                // quantity off gift-list entries so the total given stays the same.
                foreach (PromotionPro promotionPro in mGiftProMap.Get(groupId))
                {
                    ProPool.Get().FindProByCode(promotionPro.bar_code, (result) =>
                    {
                        if (!result.IsSucceed) return;

                        Product product = result.Data.ProList[0];
                        product.num = DecimalUtils.Format3(promotionPro.num * giftCount);
                        OrderPro pro = new OrderPro(product)
                        {
                            PromotionId = mPromotion.id,
                            IsGift = true,
                            GiftFrom = "促销搭赠"
                        };
                        OrderManager.Get().GetGiftPros().Add(pro);

                        List<OrderPro> orderPros = orderProList.Where(
                            pro =>
                                pro.PromotionId.IsEmpty()
                                && pro.Barcode.NotEmpty()
                                && !pro.IsGift
                                && pro.ProId.Equals(promotionPro.proid)
                                && Math.Abs(pro.Num - promotionPro.num) < 0.0001
                            ).ToList();

                        List<OrderPro> giftList = OrderManager.Get().GetGiftPros();
                        if (!(giftList != null && giftList.Count > 0)) return;

                        if (!(orderPros != null && orderPros.Count > 0))
                        {
                            orderPros = orderProList.Where(
                                pro =>
                                pro.PromotionId.IsEmpty()
                                && pro.Barcode.NotEmpty()
                                && !pro.IsGift
                                && pro.ProId.Equals(promotionPro.proid)).ToList();
                        }

                        // Example: gift C×1 with giftCount 2 adds a gift line of 2. Two untagged C
                        // lines of 1 each take 1 off it; the second brings it to 0 and removes it,
                        // and both cart lines become gifts.
                        foreach (OrderPro p in orderPros)
                        {
                            bool next = false;
                            if (giftList != null && giftList.Count > 0)
                            {
                                // Only the first gift-list entry of the same product with enough
                                // quantity is used. The loop always breaks after it, which also
                                // keeps Remove from disturbing the enumeration.
                                foreach (OrderPro pp in giftList.Where(pro => pro.ProId.Equals(p.ProId) && pro.Num >= p.Num))
                                {
                                    pp.Num -= p.Num;
                                    next = true;

                                    if (pp.Num <= 0)
                                    {
                                        if (pp.Num < 0)
                                            next = false;
                                        giftList.Remove(pp);
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                next = false;
                            }

                            // Stops at the first cart line that no gift entry can cover.
                            if (!next)
                            {
                                break;
                            }

                            p.PromotionId = mPromotion.id;
                            p.IsGift = true;
                            p.GiftFrom = "促销搭赠";
                        }
                    });
                }
                // Set for every group that got this far, once its lookups are issued.
                changed = true;
            }
            return changed;
        }

        private bool CalculateCateAndSupplier(bool isCate = false, bool isSupplier = false)
        {
            // Quantity path for category and supplier conditions: each condition from
            // GetConditionMap must reach its per_order_limit, and giftCount is the smallest number
            // of whole limits across all conditions.
            if (!isCate && !isSupplier) return false;

            bool change = false;

            List<OrderPro> orderProList = OrderManager.Get().GetPros();
            //多Group时获取有GiftPayPro的GroupId集合
            foreach (string groupId in GroupIdList)
            {
                bool giftCal = true;
                int giftCount = 0;
                // Condition sums are not split by group. Lines tagged while handling an earlier
                // group fail isOnSale, so later groups count only what is left.
                Map<string, PromotionCondition> conditionMap = GetConditionMap();

                //cal every total quantity of conditionType and how many group
                foreach (PromotionCondition pMapValue in conditionMap.Values)
                {
                    float sumTotal = 0;
                    // In supplier mode each condition sums the order lines whose supplier maps to
                    // that condition.
                    sumTotal = isCate ? orderProList.Where(orderPro =>
                        isOnSale(orderPro) && pMapValue.subset_cat_ids.Contains(orderPro?.CateId)
                        ).Sum(orderPro => orderPro.Num)
                        : orderProList.Where(orderPro =>
                        isOnSale(orderPro) && conditionMap.Get(orderPro?.SupplierId) == pMapValue
                        ).Sum(orderPro => orderPro.Num);

                    // Example: a limit of 3 with 7 matching units gives floor(7/3) = 2 sets. A
                    // second condition that allows only 1 set lowers giftCount to 1.
                    if (sumTotal < pMapValue.per_order_limit)
                    {
                        giftCal = false;//所有商品都得满足
                        break;
                    }

                    //cal how many group
                    int groupCount = (int)Math.Floor(sumTotal / pMapValue.per_order_limit);
                    if (giftCount == 0)
                    {
                        giftCount = groupCount;
                    }
                    else
                    {
                        if (giftCount > groupCount)
                            giftCount = groupCount;//取满足条件的N组
                    }
                }

                if (!giftCal)
                {
                    continue;
                }

                //计算设置商品促销属性
                foreach (PromotionCondition pMapValue in conditionMap.Values)
                {
                    // Lines are selected the same way they were summed: by supplier mapping or by
                    // category membership.
                    List<OrderPro> orderPros = isSupplier ? orderProList.Where(orderPro =>
                             isOnSale(orderPro) && conditionMap.Get(orderPro?.SupplierId) == pMapValue
                             ).ToList()
                         : orderProList.Where(orderPro =>
                             isOnSale(orderPro) && pMapValue.subset_cat_ids.Contains(orderPro.CateId)
                             ).ToList();

                    // Up to giftCount × limit units of this condition are tagged as paid.
                    float maxNum = giftCount * pMapValue.per_order_limit;
                    //分拆
                    foreach (OrderPro pro in orderPros.Where(pro => pro.Num > 1))
                    {
                        orderProList.Remove(pro);
                        for (int i = 0; i < pro.Num; i++)
                        {
                            OrderPro orderPro = pro.Copy();
                            // Unlike the product path, the last copy keeps any fractional
                            // remainder: a line of 2.5 becomes lines of 1, 1 and 0.5.
                            orderPro.Num = Math.Min(1, pro.Num - i);
                            orderProList.Add(orderPro);
                        }
                    }

                    //Gift-Pay match Promotion
                    orderPros = isSupplier ? orderProList.Where(orderPro =>
                             isOnSale(orderPro) && conditionMap.Get(orderPro?.SupplierId) == pMapValue
                             ).ToList()
                        : orderProList.Where(orderPro =>
                             isOnSale(orderPro) && pMapValue.subset_cat_ids.Contains(orderPro.CateId)
                             ).ToList();
                    // Lines are unit or smaller after the split, so the loop tags lines until the
                    // paid quantity is used up.
                    foreach (OrderPro orderPro in orderPros)
                    {
                        maxNum -= orderPro.Num;
                        if (maxNum < 0)
                        {
                            break;
                        }
                        orderPro.PromotionId = mPromotion.id;
                    }
                }

                // Gift handling matches setup's general path: a gift line of giftCount times each
                // gift quantity is added, then matching cart lines are converted against it.
                foreach (PromotionPro promotionPro in mGiftProMap.Get(groupId))
                {
                    ProPool.Get().FindProByCode(promotionPro.bar_code, (result) =>
                    {
                        // change is also set after this loop, so the return value at line 582
                        // holds even if the lookups complete after this method returns.
                        if (!result.IsSucceed) return; change = true;

                        Product product = result.Data.ProList[0];
                        product.num = DecimalUtils.Format3(promotionPro.num * giftCount);
                        OrderPro pro = new OrderPro(product)
                        {
                            PromotionId = mPromotion.id,
                            IsGift = true,
                            GiftFrom = "促销搭赠"
                        };
                        OrderManager.Get().GetGiftPros().Add(pro);

                        List<OrderPro> orderPros = orderProList.Where(pro =>
                                    pro.PromotionId.IsEmpty()
                                    && pro.Barcode.NotEmpty()
                                    && !pro.IsGift
                                    && pro.ProId.Equals(promotionPro.proid)
                                    && Math.Abs(pro.Num - promotionPro.num) < 0.0001
                                ).ToList();

                        List<OrderPro> giftList = OrderManager.Get().GetGiftPros();
                        if (!(giftList != null && giftList.Count > 0)) return;
                        if (!(orderPros != null && orderPros.Count > 0))
                        {
                            orderPros = orderProList.Where(pro =>
                                    pro.PromotionId.IsEmpty()
                                    && pro.Barcode.NotEmpty()
                                    && !pro.IsGift
                                    && pro.ProId.Equals(promotionPro.proid)).ToList();
                        }

                        foreach (OrderPro p in orderPros)
                        {
                            bool next = false;
                            if (giftList != null && giftList.Count > 0)
                            {
                                foreach (OrderPro pp in giftList.Where(pro => pro.ProId.Equals(p.ProId) && pro.Num >= p.Num))
                                {
                                    pp.Num -= p.Num;
                                    next = true;

                                    if (pp.Num <= 0)
                                    {
                                        if (pp.Num < 0)
                                            next = false;
                                        giftList.Remove(pp);
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                next = false;
                            }

                            if (!next)
                            {
                                break;
                            }
                            p.PromotionId = mPromotion.id;
                            p.IsGift = true;
                            p.GiftFrom = "促销搭赠";
                        }
                    });
                }
                // Reported for every group that passed its conditions, whether or not the lookups
                // succeed.
                change = true;
            }
            return change;
        }

        //试算商品促销优惠
        public override double TrialDiscount(OrderPro pro)
        {
            // Gifting does not change a line's unit price, so the trial price is the current
            // price.
            return pro.Price;
        }

        private bool isOnSale(OrderPro pro)
        {
            // Decides whether a line counts toward this promotion's condition. Lines with a
            // hand-changed price, excluded lines, and lines without a barcode or product id never
            // count.
            if (pro.IsHandChangePrice) return false;
            if (IsExcept(pro))
            {
                return false;
            }
            if (pro.Barcode.IsEmpty()) return false;
            if (pro.ProId.IsEmpty())
            {
                return false;
            }
            string type = GetConditionType();
            bool isCate = type.Equals("category");
            bool isSupplier = type.Equals("supplier");
            bool isPro = type.Equals("product");

            // Only untagged, non-gift lines qualify, and only if they are undiscounted or carry
            // just a member discount ("会员折扣") and no promotion reduction. setup withdraws this
            // promotion's own tags first.
            if (!(TextUtils.isEmpty(pro.PromotionId) && (!pro.IsDiscounted() || pro.DiscountFrom.Equals("会员折扣")) && !pro.HasReduceOfPromotion()) || pro.IsGift)
            {
                return false;
            }

            // Product conditions match on product id plus style id against the condition map.
            if (isPro)
            {
                // Must match the proid plus sku number key built by getProMap.
                string key = pro.ProId + pro.StyleId;
                return getProMap().ContainsKey(key);
            }

            // Supplier and brand ids are looked up as keys in the condition map. Category ids are
            // matched against each condition's subset_cat_ids, and null subsets are ignored.
            string id = type switch
            {
                "category" => pro.CateId,
                "supplier" => pro.SupplierId,
                "brand" => pro.BrandId,
                _ => "",
            };
            var map = this.GetConditionMap();
            return type.Equals("category")
                ? map.Values.Select(condition => condition.subset_cat_ids).Any(subsetCatIds => subsetCatIds != null && subsetCatIds.Contains(id))
                : map != null && map.ContainsKey(id);
        }

        //满赠获取促销计划商品
        public Map<string, PromotionPro> getProMap()
        {
            // Returns the cached map when it already has entries; an empty map is refilled from
            // pro_condition on the next call.
            if (this.mProMap != null && this.mProMap.Count != 0)
            {
                return this.mProMap;
            }

            if (this.mProMap == null)
                this.mProMap = new Map<string, PromotionPro>();
            List<PromotionPro> pros = this.mPromotion.pro_condition;
            if (pros == null)
                return this.mProMap;

            foreach (var pro in pros)
            {
                // Duplicate keys keep the last entry because REPLACE is used.
                this.mProMap.Put(pro.proid + pro.getSkuNo(), pro, KeyAlreadyExistAction.REPLACE);
            }

            return this.mProMap;
        }

        public void SectionalizationPro()
        {
            // All three collections are recreated on each call, so groups from an earlier call do
            // not carry over.
            this.mNeedBuyProMap = new Map<string, List<PromotionPro>>();
            this.mGiftProMap = new Map<string, List<PromotionPro>>();
            this.GroupIdList = new List<string>();

            // With neither result nor condition entries, the collections stay empty and setup
            // finds no groups.
            if ((mPromotion?.pro_result == null || mPromotion?.pro_result.Count <= 0) &&
                (mPromotion?.pro_condition == null || mPromotion?.pro_condition.Count <= 0))
                return;

            var proResult = mPromotion.pro_result;
            var proCondition = mPromotion.pro_condition;
            //多Group时划分组
            //handle giftPay prolist
            if (proResult != null && proResult.Count > 0)
            {
                // Gift entries are grouped by group_id, and a group id is appended to GroupIdList
                // once, when its first gift entry is seen.
                foreach (PromotionPro pro in proResult)
                {
                    if (!mGiftProMap.ContainsKey(pro.group_id))
                    {
                        mGiftProMap.Put(pro.group_id, new List<PromotionPro>(), KeyAlreadyExistAction.REPLACE);
                        mGiftProMap.Get(pro.group_id).Add(pro);
                        GroupIdList.Add(pro.group_id);//赠送和支付结果都存在的Group Id集合
                    }
                    else
                    {
                        mGiftProMap.Get(pro.group_id).Add(pro);
                    }
                }
            }

            if (proCondition != null && proCondition.Count > 0)
            {
                // Condition entries are grouped the same way but add nothing to GroupIdList, so a
                // group with conditions and no gifts is never processed.
                foreach (PromotionPro pro in proCondition)
                {
                    if (!mNeedBuyProMap.ContainsKey(pro.group_id))
                    {
                        mNeedBuyProMap.Put(pro.group_id, new List<PromotionPro>(), KeyAlreadyExistAction.REPLACE);
                        mNeedBuyProMap.Get(pro.group_id).Add(pro);
                    }
                    else
                    {
                        mNeedBuyProMap.Get(pro.group_id).Add(pro);
                    }
                }
            }
        }
    }
}
