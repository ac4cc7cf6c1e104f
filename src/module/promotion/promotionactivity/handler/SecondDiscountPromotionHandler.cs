/*
 * Gives a discount rate to every second unit of the same product and style. setup counts eligible
 * units per ProId+StyleId key, halves each count and drops keys with fewer than two units. A first
 * pass applies the rate to that many units, splitting a line with Copy when only part of it
 * qualifies. A second pass tags the same number of remaining units with the activity id at full
 * price. cancelPromotion clears the discount and tag from every line carrying this id, which
 * covers both kinds of tagged units.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {     /**
 * 第二件折扣
 **/
    public class SecondDiscountPromotionHandler : PromotionHandler {     /**
         * 构造方法
         *
         * @param promotion 优惠对象
         */
        public SecondDiscountPromotionHandler( PromotionActivity promotion ) : base( promotion ){
        }

        public override bool cancelPromotion() {
            bool b = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro pro in pros) {
                if ( !string.IsNullOrEmpty( pro.PromotionId ) && pro.PromotionId.Equals( GetPromotionId() ) ) {
                    pro.CancelDiscount();
                    pro.PromotionId = "";
                    b = true;
                }
            }
            return b;
        }

        public override bool setup() {
            if ( mPromotion == null ) {
                return false;
            }

            bool flag = false;

            List<OrderPro> pros = OrderManager.Get().GetPros();
            Map<string, PromotionPro> conditionProMap = GetConditionProMap();
            // The activity rate is scaled by 10, e.g. 0.8 becomes 8. A per-product discount in the
            // condition map replaces it below with the same scaling.
            float resultRate = mPromotion.discount_rate * 10;
            //所有参加优惠的商品数量
            Map<string, int> productNum = new Map<string, int>();
            foreach (OrderPro pro in pros) {
                string proAndStyle = pro.ProId + pro.StyleId;
                if ( !isOnSale( pro ) ) {
                    continue;
                }
                // Tagged lines, gifts, discounted lines and promotion-reduced lines do not count
                // toward pairs.
                if ( !string.IsNullOrEmpty( pro.PromotionId ) || pro.IsGift || pro.IsDiscounted() || pro.HasReduceOfPromotion() ) {
                    continue;
                }
                if ( pro.IsUnDiscount() ) {
                    continue;
                }
                // Num is truncated to int, so a fractional quantity counts only its whole part.
                // Lines of the same product and style add up under one key.
                int thisNum = (int)pro.Num;
                if (productNum.ContainsKey(proAndStyle))
                {
                    thisNum += productNum.Get(proAndStyle);
                }
                productNum.Put( proAndStyle, thisNum, KeyAlreadyExistAction.REPLACE );
            }

            //获取购物车中折扣商品首件商品
            Map<string, int> globalResultProductNum = new Map<string, int>();
            foreach (string s in productNum.Keys.ToArray()) {
                int thisTotalNum = productNum.Get(s);
                if (thisTotalNum < 2) {
                    productNum.Remove( s );
                    continue;
                }

                // Integer halving: 5 units give 2 discounted and 2 tagged at full price, and the
                // fifth stays untouched. productNum is spent by the discount pass and
                // globalResultProductNum by the tagging pass.
                int result = thisTotalNum / 2;

                productNum.Put( s, result, KeyAlreadyExistAction.REPLACE );
                globalResultProductNum.Put( s, result, KeyAlreadyExistAction.REPLACE );
            }

            bool changed = false;
            for (int i = 0; i < pros.Count; ++i) {
                OrderPro pro = pros[i];
                string proAndStyle = pro.ProId + pro.StyleId;
                if ( !productNum.ContainsKey( proAndStyle ) ) {
                    continue;
                }
                if ( !isOnSale( pro ) ) {
                    continue;
                }
                if ( !string.IsNullOrEmpty( pro.PromotionId ) || pro.IsGift || pro.IsDiscounted() || pro.HasReduceOfPromotion() ) {
                    continue;
                }
                if ( pro.IsUnDiscount() ) {
                    continue;
                }

                int thisNum = productNum.Get(proAndStyle);

                float thisBuyNum = pro.Num;

                float thisRate = resultRate;
                if ( conditionProMap.ContainsKey( proAndStyle ) ) {
                    PromotionPro promotionPro = conditionProMap.Get(proAndStyle);
                    if ( !string.IsNullOrEmpty( promotionPro.discount ) ) {
                        // The per-product discount is trimmed to 4 decimals before scaling.
                        thisRate = DecimalUtils.Trim( promotionPro.discount, 4 ) * 10;
                    }
                }

                // The scaled rate is divided by 10 again and trimmed to 5 decimals before
                // SetDiscount, so 8 becomes 0.8.
                if ( 1.0f <= thisRate || thisRate <= 10.0f ) {
                    //换算回折扣率
                    thisRate = DecimalUtils.Trim( thisRate / 10, 5 );
                }

                // If the remaining count covers the whole line, it is discounted as is. Otherwise
                // the line keeps Num minus the count, untagged, and a copy holding the count gets
                // the discount. The copy is inserted right after it, and i moves past the copy so
                // it is not revisited.
                if ( thisNum >= thisBuyNum ) {
                    SetDiscount( pro, thisRate, "第二件打折" );
                    changed = true;
                    flag = true;
                } else if ( thisNum > 0 ) {
                    pro.Num = thisBuyNum - thisNum;
                    pro.PromotionId = "";
                    OrderPro pro2 = pro.Copy();
                    pro2.Num = thisNum;
                    SetDiscount( pro2, thisRate, "第二件打折" );
                    i++;
                    pros.Insert( i, pro2 );

                    flag = true;
                    changed = true;
                }

                // Once the count is spent the key is dropped, so later lines of that product are
                // skipped.
                thisNum = (int)( thisNum - thisBuyNum );
                if ( thisNum <= 0 ) {
                    productNum.Remove( proAndStyle );
                } else {
                    productNum.Put( proAndStyle, thisNum, KeyAlreadyExistAction.REPLACE );
                }
            }

            // Tagging pass. Trace: lines of Num 3 and 1 under one key give a count of 2. The first
            // pass splits the 3 into 1 plain and 2 discounted. Here the plain 1 and the Num 1 line
            // are tagged, so two units are discounted and two are tagged at full price.
            for (int i = 0; i < pros.Count; i++) {
                OrderPro pro = pros[i];
                string proAndStyle = pro.ProId + pro.StyleId;
                if ( !globalResultProductNum.ContainsKey( proAndStyle ) ) {
                    continue;
                }
                if ( !isOnSale( pro ) ) {
                    continue;
                }
                if ( !string.IsNullOrEmpty( pro.PromotionId ) || pro.IsGift || pro.IsDiscounted() ) {
                    continue;
                }
                if ( pro.IsUnDiscount() ) {
                    continue;
                }
                int thisNum = globalResultProductNum.Get(proAndStyle);
                if ( thisNum <= 0 ) {
                    continue;
                }
                int thisBuyNum = (int)pro.Num;
                // The tag is set before Copy. On a split, the copy holding the count keeps the tag
                // and goes in at i, while the original with the rest is cleared and moves to i+1.
                // By then the count is negative and the key removed, so the original is skipped.
                pro.PromotionId = mPromotion.id;
                if ( thisNum >= thisBuyNum ) {
                    changed = true;
                } else if ( thisBuyNum > thisNum ) {
                    flag = true;
                    OrderPro order = pro.Copy();
                    order.Num = thisNum;
                    pro.Num = thisBuyNum - thisNum;
                    pro.PromotionId = "";
                    pros.Insert( i, order );
                }
                thisNum -= thisBuyNum;
                if ( thisNum <= 0 ) {
                    globalResultProductNum.Remove( proAndStyle );
                } else {
                    globalResultProductNum.Put( proAndStyle, thisNum, KeyAlreadyExistAction.REPLACE );
                }
            }

            // Merging and re-sorting run only after a split or discount; SetIsDiscount runs when
            // any line changed.
            if ( flag ) {
                OrderManager.Get().MergeAndResortPros( true, true );
            }

            if ( changed )
                OrderManager.Get().GetOrder().SetIsDiscount( true );

            return changed;
        }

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
