/*
 * One member price level, with the price kept as a string. GetPrice parses it to a float rounded
 * to 2 places, and a blank or unparsable price gives 0. Copy returns a new instance that holds the
 * same three values.
 */
using lorverel.util;

namespace lorverel.module.product.model
{
    /// <summary>
    /// 商品的一级会员价; index 从 1 开始
    /// </summary>
    public class VipPrice
    {
        public int index { get; set; }
        public string name { get; set; }
        public string price { get; set; }

        public float GetPrice()
        {
            return DecimalUtils.Trim(price, 2);
        }

        public VipPrice Copy()
        {
            return new VipPrice { index = index, name = name, price = price };
        }
    }
}
