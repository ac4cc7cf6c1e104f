/*
 * Base for the promotion handlers. It keeps the activity passed to the constructor and forwards
 * condition maps, result lists, tier lists and exclusion checks to it. Subclasses implement setup
 * to apply the activity to the order's lines and cancelPromotion to take it off again. SetDiscount
 * applies a rate and tags a line with the activity id in one step.
 */
using System.Collections.Generic;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionplan;
using lorverel.util;

namespace lorverel.module.promotion.promotionactivity.handler
{
    public abstract class PromotionHandler
    {
        protected PromotionActivity mPromotion;
        protected PromotionHandler( PromotionActivity promotion ) {
            mPromotion = promotion;
        }
        /// <summary>
        /// The tag set here is what the subclasses' cancel and skip checks look for.
        /// </summary>
        public void SetDiscount( OrderPro product, float discount_rate, string discount_from ) {
            product.SetDiscountRate( discount_rate, discount_from );
            product.PromotionId = mPromotion.id;
        }
        public abstract  bool cancelPromotion();
        public abstract  bool setup();
        public bool HasResultPro() {
            return mPromotion.HasResultPro();
        }
        public abstract double TrialDiscount( OrderPro pro );
        /**
         * 获取商品和条件对应的相关数据
         *
         * @return 返回阶梯式优惠、第二件折扣和第二件特价等活动的商品和条件数据
         */
        public List<PromotionPro> GetProCondition() {
            return mPromotion.GetConditionPro();
        }
        /**
         * 获取结果对应的相关数据
         *
         * @return 返回阶梯式优惠、第二件折扣和第二件特价等活动的结果数据
         */
        public List<PromotionPro> GetProResult() {
            return mPromotion.GetResultPro();
        }
        /**
         * 获取商品和条件对应的相关数据
         *
         * @return 返回阶梯式优惠、第二件折扣和第二件特价等活动的商品和条件数据
         */
        public Map<string, PromotionPro> GetConditionProMap() {
            return mPromotion.GetConditionProMap();
        }
        /**
         * 获取结果对应的相关数据
         *
         * @return 返回阶梯式优惠、第二件折扣和第二件特价等活动的结果数据
         */
        public Map<string,PromotionPro>  GetResultProMap() {
            return mPromotion.GetResultProMap();
        }
        public Map<string,PromotionCondition>  GetConditionMap() {
            return mPromotion.GetConditionMap();
        }
        /// <summary>
        /// Null from the activity becomes an empty string, so callers can switch on the result
        /// without a null check.
        /// </summary>
        public string GetConditionType() {
            string type = mPromotion.GetConditionType();
            return type != null ? type : "";
        }
        /**
         * 获取条件商品是否存在
         *
         * @return 当存在条件商品时，返回true
         */
        public bool HasConditionPro() {
            return mPromotion.HasConditionPro();
        }
        public string GetPromotionId() {
            return mPromotion.id;
        }
        /**
         * 是否被排除
         *
         * @param pro 商品信息
         * @return 当被排除时返回true，反之返回false
         */
        public bool IsExcept( OrderPro pro ) {
            return mPromotion.IsExcept( pro );
        }
        public List<FullFold> GetFullFold() {
			return mPromotion.GetFullFold();
		}
    }
}
