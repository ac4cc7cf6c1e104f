using lorverel.util;

namespace lorverel.module.shoppingcard
{
    /// <summary>
    /// 购物卡(储值卡): price 为本金余额, handsel_price 为赠送金余额
    /// </summary>
    public class ShoppingCard
    {
        public string no { get; set; }
        public string name { get; set; }
        public string price { get; set; }
        public string handsel_price { get; set; }

        /// <summary>
        /// 状态: 预售 / 启用 ...
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// 支付密码, 空为不需要
        /// </summary>
        public string password { get; set; }
        public string end_time { get; set; }

        public float getPrice()
        {
            return DecimalUtils.Trim(price, 2);
        }

        public float getGiftPrice()
        {
            return DecimalUtils.Trim(handsel_price, 2);
        }

        /// <summary>
        /// 预售状态的卡需先出售才能使用
        /// </summary>
        public bool isPreSaleStatus()
        {
            return "预售".Equals(status);
        }
    }
}
