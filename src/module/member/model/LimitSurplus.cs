/*
 * Holds the remaining purchasable quantity as a float, keyed by activity id and bar code.
 */
namespace lorverel.module.member.model
{
    /// <summary>
    /// 会员在某限量活动中某商品(条码)剩余可购数量
    /// </summary>
    public class LimitSurplus
    {
        public string activity_id { get; set; }
        public string bar_code { get; set; }
        public float left_num { get; set; }
    }
}
