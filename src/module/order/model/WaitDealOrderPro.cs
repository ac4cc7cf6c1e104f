/*
 * Product line of a pending order, holding quantity and amounts as strings with no parsing or
 * logic of its own.
 */
namespace lorverel.module.order.model
{
    /// <summary>
    /// 待处理(商城/店内)订单中的商品; 金额、数量按服务端的字符串保存
    /// </summary>
    public class WaitDealOrderPro
    {
        public string proid { get; set; }
        public string name { get; set; }
        public string num { get; set; }
        public string unit_name { get; set; }

        /// <summary>
        /// 商品单价
        /// </summary>
        public string product_price { get; set; }

        /// <summary>
        /// 小计
        /// </summary>
        public string price { get; set; }
        /// <summary>
        /// Kept alongside price; nothing here ties the two together.
        /// </summary>
        public string total_price { get; set; }
    }
}
