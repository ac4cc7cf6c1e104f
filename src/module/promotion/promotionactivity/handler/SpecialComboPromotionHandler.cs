/*
 * Applies combination prices. When the cart holds enough of every product group (team) configured
 * in the activity, each listed line is marked as using the combo. That line also gets the gap
 * between its price and its special price in PromotionSpecialComboDiffPrice. setup fills two
 * caches from the activity's product list, one grouped by team and one keyed by proid plus SKU
 * number, then checks each cart line and recounts the order's discount total. cancelPromotion
 * restores Price to OriginalPrice and clears the gap, tag, combo flag and tip on tagged lines.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler
{     /**
 * 特价组合
 **/
    public class SpecialComboPromotionHandler : PromotionHandler
    {     /**
         * 组合优惠商品列表
         */
        private Map<string, List<PromotionPro>> mListProMap;
        /**
         * 组合优惠商品映射表
         */
        private Map<string, PromotionPro> mProMap;
        /**
         * 构造方法
         *
         * @param promotion 优惠对象
         */
        public SpecialComboPromotionHandler(PromotionActivity promotion) : base(promotion)
        {
        }
        public override bool cancelPromotion()
        {
            bool b = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            //筛选适用了特价组合优惠的商品
            foreach (var orderPro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(GetPromotionId())))
            {
                b = true;
                orderPro.PromotionSpecialComboDiffPrice = 0;
                orderPro.PromotionId = "";
                orderPro.Price = orderPro.OriginalPrice;
                orderPro.UseSpecialCombo(false);
                orderPro.RemoveAttachValue("tip");
            }
            //重计算总优惠金额并修改价格显示状态
            if (b)
                OrderManager.Get().MergeAndResortPros(true, true);

            return b;
        }
        public override bool setup()
        {
            PromotionActivity promotionActivity = mPromotion;

            bool promotion = false;

            if (promotionActivity != null)
            {

                //初始化组合数据
                SetSpecialComboPro();

                // With no configured products nothing happens, and recountDiscountPrice is not
                // called either.
                if (mListProMap != null && mListProMap.Count != 0)
                {
                    List<OrderPro> orderPros = OrderManager.Get().GetPros();
                    foreach (OrderPro orderPro in orderPros)
                    {
                        //判断该商品是否在活动配置中的条件商品当中
                        if (!isOnSale(orderPro))
                        {
                            continue;
                        }

                        //判断是不是满足组合优惠的需求
                        bool isMeetAll = mListProMap.Keys.Select(team => mListProMap.Get(team)).Select(
                            promotionPros => promotionPros.Select(
                                promotionPro => new {
                                        promotionPro,
                                        num = orderPros.Select(pro => new { pro, proId = pro.ProId })
                                            .Where(b => {
                                                return b.proId.Equals(promotionPro.proid);
                                            })
                                            .Sum(b => {
                                                return b.pro.Num;
                                            })
                                    }
                                )
                                .Where(b => !(b.num < b.promotionPro.need_num))
                                .Select(b => b.promotionPro)
                                .Any()).All(isMeetNum => isMeetNum);
                        // isMeetAll holds when every team has at least one entry whose need_num is
                        // reached by the summed Num of cart lines with the same ProId, style
                        // ignored. Example: team A lists p1 needing 2 and team B lists p2 needing
                        // 1. Cart lines p1×1, p1×1 and p2×1 sum to 2 and 1, so both teams pass.
                        if (!isMeetAll)
                        {
                            // A failing line is reset the same way cancelPromotion resets one, so
                            // a combo applied earlier comes off when the cart no longer meets it.
                            orderPro.PromotionSpecialComboDiffPrice = 0;
                            orderPro.PromotionId = "";
                            orderPro.Price = orderPro.OriginalPrice;
                            orderPro.UseSpecialCombo(false);
                            orderPro.RemoveAttachValue("tip");
                            continue;
                        }

                        string thisSpecialComboId = orderPro.ProId + orderPro.StyleId;

                        // mProMap was filled by getProMap when isOnSale ran above, and isOnSale
                        // has already checked this key.
                        PromotionPro specialCombo = mProMap.Get(thisSpecialComboId);

                        // Lines already using the combo keep the gap recorded earlier.
                        if (orderPro.UseSpecialCombo())
                        {
                            continue;
                        }

                        // The gap has no floor, e.g. price 30 and special price 24 give 6, while a
                        // special price above the line price gives a negative gap.
                        orderPro.PromotionSpecialComboDiffPrice = orderPro.Price - specialCombo.special_price;
                        orderPro.PromotionId = GetPromotionId();
                        orderPro.UseSpecialCombo(true);
                        promotion = true;
                    }
                    //重计算总优惠金额并修改价格显示状态
                    OrderManager.Get().GetOrder().recountDiscountPrice();
                    if (promotion) OrderManager.Get().GetOrder().SetIsDiscount(true);
                }
            }
            return promotion;
        }
        /**
         * 是不是在优惠范围（这里的条件包含全部，商品，分类和品牌等）
         *
         * @param pro 商品信息
         * @return 是在优惠范围则返回true，反之返回false
         */
        private bool isOnSale(OrderPro pro)
        {
            if (pro.IsHandChangePrice)
            {
                return false;
            }

            if (IsExcept(pro))
            {
                return false;
            }

            // ProId+StyleId must match a key built from proid+getSkuNo. The return below also
            // rejects tagged lines, gifts and promotion-reduced lines, plus discounted lines whose
            // DiscountFrom is not the member-discount label.
            string productAndStyle = pro.ProId + pro.StyleId;
            if (!getProMap().ContainsKey(productAndStyle))
            {
                return false;
            }
            //增加判断，如果以及适用了其他优惠则不再适用最低折扣
            return TextUtils.isEmpty(pro.PromotionId) && (!pro.IsDiscounted() || pro.DiscountFrom.Equals("会员折扣")) && !pro.HasReduceOfPromotion() && !pro.IsGift;
        }



        /**
         * 组合优惠列表数据,以商品ID加颜色和规格的值加ID为键，以商品对象为值的map集
         */
        public Map<string, PromotionPro> getProMap()
        {
            // Cached once non-empty; an empty map is rebuilt on each call. A null product list
            // leaves it empty, and duplicate keys keep the last entry.
            if (mProMap != null && mProMap.Count != 0)
                return mProMap;
            if (mProMap == null)
                mProMap = new Map<string, PromotionPro>();

            List<PromotionPro> pros = mPromotion.product_list;

            if (pros == null)
                return mProMap;

            foreach (PromotionPro pro in pros)
            {
                mProMap.Put(pro.proid + pro.getSkuNo(), pro, KeyAlreadyExistAction.REPLACE);
            }
            return mProMap;
        }
        public override double TrialDiscount( OrderPro pro ) {
            return pro.Price;
        }

        /**
         * 特价组合列表数据,以组合ID为键，以商品对象为值的map集
         */
        public void SetSpecialComboPro()
        {
            // Uses the same caching rule as getProMap. Entries are grouped by team, and each
            // team's list keeps the product-list order.
            if (mListProMap != null && mListProMap.Count != 0)
                return;
            if (mListProMap == null)
                mListProMap = new Map<string, List<PromotionPro>>();

            List<PromotionPro> pros = mPromotion.product_list;

            //判断是否存在组合商品，有则按组合分组
            if (pros == null || pros.Count == 0)
                return;

            foreach (PromotionPro pro in pros)
            {
                if (!mListProMap.ContainsKey(pro.team))
                {
                    mListProMap.Put(pro.team, new List<PromotionPro>(), KeyAlreadyExistAction.REPLACE);
                    mListProMap.Get(pro.team).Add(pro);
                }
                else
                {
                    mListProMap.Get(pro.team).Add(pro);
                }
            }
        }

    }
}
