/*
 * Order statistics reply in which every figure arrives as a string, e.g. "6959.00", so callers
 * must parse values before arithmetic. The fields ending in rate compare the current period with
 * the previous one, while the others are totals, counts, an average price, profit and recharge
 * amounts.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
        /// <summary>
    /// 订单统计数据
    /// </summary>
    public class GetBackendOrderStat : BaseResult
    {
        public BackendOrderStat result { get; set; }//数据记录
    }

    public class BackendOrderStat
    {
        public string original_price { get; set; } // 0.00  原价总价
        public string real_price { get; set; } // 6959.00  优惠后总价
        public string count { get; set; } // 83  商品数量
        public string per_price { get; set; } // 83.84 平均单价
        public string original_price_inc_rate { get; set; } // 0.81  原价金额较上周期增减比（例如：100,上周期10，则增加10倍，返回10.00，若进一步下降返回-10.00）
        public string real_price_rate { get; set; } // 0.60
        public string count_inc_rate { get; set; } // 0.75
        public string per_price_inc_rate { get; set; } // 83.84   较上周期本商品平均售卖增减比
        public string new_member_count { get; set; } // 0  新增会员数
        public string new_member_count_rate { get; set; } // 0.00  新增会员增长比
        public string product_profit { get; set; } // 商品毛利
        public string product_profit_rate { get; set; } // 较上周期增长比
        public string shoppingcard_recharge_amount {get;set;}//购物卡｜计次卡 充值金额
		public string vip_recharge_amount {get;set;}//储值卡充值金额
        
        
    }
}
