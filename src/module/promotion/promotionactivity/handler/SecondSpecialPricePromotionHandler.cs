/*
 * Sells every second unit of the same product and style at a special price. It records the gap
 * between the line price and that price in SecondSpecialPriceDiffPrice and leaves Price as it is.
 * setup counts eligible units per ProId+StyleId key and halves the count. A first pass records the
 * gap on that many units, splitting lines with Copy where only part qualifies. A second pass tags
 * the same number of other units with the activity id at full price. cancelPromotion zeroes the
 * gap and clears the tag on every line carrying this id.
 */
using System.Linq;
using System.Collections.Generic;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler {     /**
 * 第二件特价
 **/
    public class SecondSpecialPricePromotionHandler : PromotionHandler {     /**
         * 构造方法
         *
         * @param promotion 优惠对象
         */
        public SecondSpecialPricePromotionHandler( PromotionActivity promotion ) : base( promotion ){
        }

        public override bool cancelPromotion() {
            bool b = false;
            List<OrderPro> pros = OrderManager.Get().GetPros();
            foreach (OrderPro order in pros) {
                if ( string.IsNullOrEmpty( order.PromotionId ) || !order.PromotionId.Equals( GetPromotionId() ) ) {
                    continue;
                }
                order.SecondSpecialPriceDiffPrice = 0;
                order.PromotionId = "";
                b = true;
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
                // Num is truncated to int, and lines sharing a key add up.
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

                // Example: 3 units give a count of 1, so one unit gets the special price, one is
                // tagged at full price and one is left alone.
                int half = thisTotalNum / 2;
                productNum.Put( s, half, KeyAlreadyExistAction.REPLACE );
                globalResultProductNum.Put( s, half, KeyAlreadyExistAction.REPLACE );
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

                // Without a configured price the gap is zero, because resultPrice defaults to the
                // line's own price. A configured price is trimmed to 2 decimals.
                float resultPrice = pro.Price;
                if ( conditionProMap.ContainsKey( proAndStyle ) ) {
                    PromotionPro promotionPro = conditionProMap.Get(proAndStyle);
                    if ( !string.IsNullOrEmpty( promotionPro.price ) )
                        resultPrice = DecimalUtils.Trim( promotionPro.price, 2 );
                }

                if ( thisNum >= thisBuyNum ) {
                    // The gap never goes below zero: price 30 with special price 20 gives 10, and
                    // special price 35 gives 0.
                    pro.SecondSpecialPriceDiffPrice = pro.Price - resultPrice > 0 ? pro.Price - resultPrice : 0;
                    pro.PromotionId = GetPromotionId();
                    changed = true;
                    flag = true;
                } else if ( thisNum > 0 ) {
                    // Partial case: the original keeps the surplus units untagged, and the copy
                    // with the counted units gets the gap and the tag. i is advanced past the
                    // inserted copy.
                    pro.Num = thisBuyNum - thisNum;
                    pro.PromotionId = "";
                    OrderPro pro2 = pro.Copy();
                    pro2.Num = thisNum;
                    pro2.SecondSpecialPriceDiffPrice = pro.Price - resultPrice > 0 ? pro.Price - resultPrice : 0;
                    pro2.PromotionId = GetPromotionId();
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
            // Tagging pass for the full-price units, using the count kept in
            // globalResultProductNum.
            for (int i = 0; i < pros.Count; ++i) {
                OrderPro order = pros[i];
                string proAndStyle = order.ProId + order.StyleId;
                if ( !globalResultProductNum.ContainsKey( proAndStyle ) ) {
                    continue;
                }
                if ( !isOnSale( order ) ) {
                    continue;
                }
                if ( !string.IsNullOrEmpty( order.PromotionId ) || order.IsGift || order.IsDiscounted() ) {
                    continue;
                }
                if ( order.IsUnDiscount() ) {
                    continue;
                }
                int thisNum = globalResultProductNum.Get(proAndStyle);
                if ( thisNum <= 0 ) {
                    continue;
                }
                int thisBuyNum = (int)order.Num;
                // The tag is set before Copy, so on a split the inserted copy keeps it and the
                // original, now at i+1, is cleared. By then the key has been removed, so the
                // original is skipped.
                order.PromotionId = mPromotion.id;
                if ( thisNum >= thisBuyNum ) {
                    changed = true;
                } else if ( thisBuyNum > thisNum ) {
                    flag = true;
                    OrderPro order1 = order.Copy();
                    order1.Num = thisNum;
                    order.Num = thisBuyNum - thisNum;
                    order.PromotionId = "";
                    pros.Insert( i, order1 );
                }
                thisNum -= thisBuyNum;
                if ( thisNum <= 0 ) {
                    globalResultProductNum.Remove( proAndStyle );
                } else {
                    globalResultProductNum.Put( proAndStyle, thisNum, KeyAlreadyExistAction.REPLACE );
                }
            }
            // Merging and re-sorting run only after a split or a recorded gap; the order is marked
            // discounted when any line changed.
            if ( flag )
                OrderManager.Get().MergeAndResortPros( true, true );

            if ( changed ) {
                OrderManager.Get().GetOrder().SetIsDiscount( true );
            }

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
