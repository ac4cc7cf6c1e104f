/*
 * Gives products a special price once the order holds more than a required quantity of them,
 * recording the saving as a per-line difference instead of a rate. setup groups eligible lines by
 * product id and checks each matching promotion entry. In the sale-type mode it leaves the first
 * required units at the normal price, splitting a line if needed, and prices the rest.
 * cancelPromotion restores the original price, clears the difference and merges the lines back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {
    public class ExtraSpecialPricePromotionHandler : PromotionHandler {
        /// <summary>
        /// Product entries taken from the promotion's pro_result when the handler is built.
        /// </summary>
        private List<PromotionPro> promotionProList { get; set; }

        public ExtraSpecialPricePromotionHandler(PromotionActivity promotion) : base(promotion) {
            if (promotionProList == null) {
                promotionProList = mPromotion.pro_result;
            }
        }

        /// <summary>
        /// Any line tagged with this promotion gets its original price back and loses its "tip"
        /// value; the order lines are merged and resorted only if something changed.
        /// </summary>
        public override bool cancelPromotion() {
            bool flag = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros.Where(pro => !string.IsNullOrEmpty(pro.PromotionId) && pro.PromotionId.Equals(GetPromotionId()))) {
                flag = true;
                pro.PromotionId = "";
                pro.ExtraSpecialDiffPrice = 0;
                pro.Price = pro.OriginalPrice;
                pro.RemoveAttachValue("tip");
            }
            if (flag) {
                OrderManager.Get().MergeAndResortPros(true, true);
            }
            return flag;
        }

        public override bool setup() {
            if (mPromotion == null) return false;
            bool changed = false;
            List<OrderPro> orderPros = OrderManager.Get().GetPros();
            // Iteration uses this snapshot, so copies added to the order during setup are not
            // revisited.
            var orderProList = new List<OrderPro>(orderPros);
            var proIds = new List<string>();
            // Each product id is handled once. A promotion entry applies only when the eligible
            // quantity of that product is strictly greater than its need_num.
            foreach (OrderPro orderPro in orderProList.Where(orderPro => isOnSale(orderPro) && !proIds.Contains(orderPro.ProId))) {
                proIds.Add(orderPro.ProId);
                foreach (var promotionPro in promotionProList.Where(promotionPro => promotionPro.proid.Equals(orderPro.ProId)).Select(promotionPro => new { promotionPro, num = orderProList.Where(pro => pro.ProId.Equals(orderPro.ProId) && isOnSale(pro)).Sum(pro => pro.Num) }).Where(b => b.num > b.promotionPro.need_num).Select(b => b.promotionPro)) {
                    changed = true;
                    bool isSaleType = mPromotion.ExtraSpecialPriceSaleType();
                    List<OrderPro> needList = orderProList.Where(p => p.ProId.Equals(promotionPro.proid) && isOnSale(p)).ToList();
                    if (isSaleType) {
                        // Sale type: the first need_num units are consumed in line order and keep
                        // the normal price.
                        float remainNum = promotionPro.need_num;
                        var combineOrderPro = new List<OrderPro>(needList);
                        if (remainNum > 0) {
                            foreach (OrderPro orderPros1 in combineOrderPro) {
                                remainNum -= orderPros1.Num;
                                // A line crossing the boundary is split, e.g. with need_num 2 and
                                // lines of 1 and 3 units, the second becomes 1 at normal price
                                // plus a 2-unit copy that is added to the order and priced
                                // specially.
                                if (remainNum < 0) {
                                    OrderPro copy = orderPros1.Copy();
                                    orderPros1.Num += remainNum;
                                    copy.Num = -remainNum;
                                    needList.Remove(orderPros1);
                                    needList.Add(copy);
                                    orderPros.Add(copy);
                                    break;
                                }
                                needList.Remove(orderPros1);
                                if (remainNum <= 0) {
                                    break;
                                }
                            }
                        }

                        foreach (OrderPro orderPro1 in needList) {
                            orderPro1.PromotionId = mPromotion.id;
                            // The saving is price minus special price, floored at 0 so a special
                            // price above the current price gives no negative difference.
                            orderPro1.ExtraSpecialDiffPrice = orderPro1.Price - promotionPro.special_price < 0 ? 0 : orderPro1.Price - promotionPro.special_price;
                        }
                    } else {
                        // Non-sale type: every eligible line of the product gets the special price
                        // difference.
                        foreach (OrderPro orderPro1 in needList) {
                            orderPro1.PromotionId = mPromotion.id;
                            orderPro1.ExtraSpecialDiffPrice = orderPro1.Price - promotionPro.special_price < 0 ? 0 : orderPro1.Price - promotionPro.special_price;
                        }
                    }
                }
            }

            if (!changed) return false;

            // Order totals are recomputed only when some entry applied.
            OrderManager.Get().GetOrder().recountDiscountPrice();
            OrderManager.Get().GetOrder().SetIsDiscount(true);
            return true;
        }

        /// <summary>
        /// No estimate is made; the line's own price is returned.
        /// </summary>
        public override double TrialDiscount(OrderPro pro) {
            return pro.Price;
        }

        private bool isOnSale(OrderPro pro) {
            if (pro.IsHandChangePrice) return false;
            if (IsExcept(pro)) return false;
            // Lines already tied to a promotion, undiscountable, carrying discounts, or gifts are
            // excluded.
            if (!TextUtils.isEmpty(pro.PromotionId) || pro.IsUnDiscount() || pro.HasDiscounts()) return false;
            return !pro.IsGift;
        }
    }
}
