/*
 * Applies a spend-threshold reduction to the order. setup totals the cart's original prices and
 * picks the largest reduction whose threshold the eligible lines reach. It adds that reduction to
 * the order's pay list as a payment tagged with the promotion id, then tags each eligible line
 * with the same id. cancelPromotion undoes both halves. Eligibility comes from isOnSale, which
 * reads the activity's condition type and maps through the base class.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {     /**
 * 满价减
 **/
    public class MeetPriceReducePromotionHandler : PromotionHandler {
        /**
         * 构造方法
         *
         * @param promotion 优惠对象
         */
        public MeetPriceReducePromotionHandler( PromotionActivity promotion ) : base( promotion ){
        }
        /**
         * 取消优惠
         *
         * @return 是否有变更
         */
        public override bool cancelPromotion() {
            bool changed = false;

            Order order = OrderManager.Get().GetOrder();
            List<PayMethod> pay_list = order.pay_list;
            string promotionId = GetPromotionId();
            // Removes only payments that carry this promotion's id and are meet-price-reduce
            // payments; any other kind of payment with the same id stays in the list.
            pay_list.RemoveAll(payMethod => {
                string promotion_id = payMethod.promotion_id;
                if ( TextUtils.isEmpty( promotion_id )  ||  !promotionId.Equals( promotion_id ) ) {
                    return false;
                }
                if ( !payMethod.isMeetPriceReducePromotionPay() ){
                    return false;
                }
                changed = true;
                return true;
            });

            List<OrderPro> orderPros = order.pro_list;
            // Every line tagged with this id is cleared, and clearing a tag on its own counts as a
            // change.
            foreach ( OrderPro pro in orderPros ) {
                if ( !TextUtils.isEmpty( pro.PromotionId ) && pro.PromotionId.Equals( promotionId ) ) {
                    pro.PromotionId = "";
                    changed = true;
                }
            }
            return changed;
        }
        /**
         * 搜索并添加优惠
         *
         * @return 是否有变更
         */
        public override bool setup() {
            if ( mPromotion == null ) {
                return false;
            }

            bool changed = false;

            List<OrderPro> pros = OrderManager.Get().GetPros();
            // price_total covers every line, eligible or not, and only caps the reduction;
            // price_total_available covers the lines that pass the filters below and is compared
            // with each threshold.
            float price_total_available = 0f;
            float price_total = 0f;
            List<OrderPro> target_list = new List<OrderPro>();

            foreach (OrderPro pro in pros) {
                price_total += pro.GetTotalOriginalPrice();
                if ( !isOnSale( pro ) ) {
                    continue;
                }
                // Lines already tagged by any promotion or already carrying discounts are left out
                // of both the available total and the tagging.
                if ( !TextUtils.isEmpty( pro.PromotionId ) || pro.HasDiscounts() ) {
                    continue;
                }
                if ( pro.IsUnDiscount() ) {
                    continue;
                }
                price_total_available += pro.GetTotalOriginalPrice();
                target_list.Add( pro );
            }
            List<FullFold> fullFolds = GetFullFold();
            // Sorts the tiers by reduction value, largest first, so the first tier that passes is
            // the biggest one reached. With 50→10, 100→25, 150→50 and 120 available, the order is
            // 50, 25, 10. The 150 threshold fails and the 100 threshold passes, so 25 is applied.
            fullFolds.Sort( (o1, o2) => o2.getValue().CompareTo(o1.getValue()) );
            string promotion_id = GetPromotionId();
            /*
            满50减10
            满100减25
            满150减50
            判断满天了，满150减50
            满100减25
            满50减10
             */
            foreach ( float reducePrice in fullFolds
                .         Select( fold => new { fold, limit = fold.getCount() } )
                .         Where( b => price_total_available >= b.limit )
                .         Select( b => b.fold.getValue() )
                .         Where( reduce_price => price_total > reduce_price && reduce_price > 0 )) {
                // Because of the break below, only one tier is applied. It must also be positive
                // and below the full cart total.
                OrderManager.Get().AddPay( PayMethod.newMeetPriceReducePayMethod( reducePrice, promotion_id ) );
                foreach ( OrderPro pro in target_list ) {
                    pro.PromotionId = promotion_id;
                    changed = true;
                }
                break;
            }

            return changed;
        }
        /// <summary>
        /// Returns the line price unchanged; no per-line estimate is made.
        /// </summary>
        public override double TrialDiscount( OrderPro pro ) {
            return pro.Price;
        }
        /**
         * 是不是在优惠范围（这里的条件包含全部，商品，分类和品牌等）
         *
         * @param pro 商品信息
         * @return 是在优惠范围则返回true，反之返回false
         */
        private bool isOnSale( OrderPro pro ) {
            if ( pro.IsHandChangePrice ) {
                return false;
            }
            if ( IsExcept( pro ) ) {
                return false;
            }
            string conditionType = GetConditionType();
            // An unset type arrives as an empty string, falls to the inner default and looks up an
            // empty id. Product conditions match on ProId concatenated with StyleId; a missing
            // condition map makes the category, supplier and brand checks fail.
            switch ( conditionType ) {
                case "all":
                    return true;
                case "product":
                    string proAndStyle = pro.ProId + pro.StyleId;
                    return GetConditionProMap().ContainsKey( proAndStyle );
                default:
                    string id;
                    switch (conditionType) {
                        case "category":
                            id = pro.CateId;
                            break;
                        case "supplier":
                            id = pro.SupplierId;
                            break;
                        case "brand":
                            id = pro.BrandId;
                            break;
                        default:
                            id = "";
                            break;
                    }
                    var conditionMap = GetConditionMap();
                    return conditionMap != null && conditionMap.ContainsKey(id);
            }
        }
    }

}
