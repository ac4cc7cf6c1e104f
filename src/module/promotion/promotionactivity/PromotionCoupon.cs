namespace lorverel.module.promotion.promotionactivity
{
    /// <summary>
    /// 优惠券
    /// </summary>
    public class PromotionCoupon
    {
        /// <summary>
        /// 满足金额
        /// </summary>
        public float full { get; set; }

        /// <summary>
        /// 优惠券面值
        /// </summary>
        public float price { get; set; }

        /// <summary>
        /// 优惠券编号
        /// </summary>
        public string coupon_id { get; set; }

        /// <summary>
        /// 优惠券标题
        /// </summary>
        public string title { get; set; }

        /// <summary>
        /// 优惠券名称
        /// </summary>
        public string name { get; set; }
    }
}
