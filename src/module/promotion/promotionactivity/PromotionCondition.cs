using System.Collections.Generic;

namespace lorverel.module.promotion.promotionactivity
{
    /// <summary>
    /// One category, brand or supplier condition. Its id is the map key used in isOnSale.
    /// </summary>
    public class PromotionCondition
    {
        /// <summary>
        /// 编号
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 折扣
        /// </summary>
        public string discount_rate { get; set; }

        /// <summary>
        /// 每单限价
        /// </summary>
        public float per_order_limit { get; set; }

        /// <summary>
        /// 子分类
        /// </summary>
        public List<string> subset_cat_ids { get;set; }
    }
}
