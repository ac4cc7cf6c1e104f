using lorverel.util;

namespace lorverel.module.shop.model
{
    /// <summary>
    /// 门店收银设置(GET_CONFIG); 开关为 "是"/"否"
    /// </summary>
    public class ShopSetConfig
    {
        /// <summary>
        /// 是否走天阙(直连)支付通道, "True" 为是
        /// </summary>
        public string is_tq_mch { get; set; }

        /// <summary>
        /// 购物卡是否允许使用赠送金
        /// </summary>
        public string shopping_card_handsel { get; set; } = "否";

        /// <summary>
        /// 购物卡消费时赠送金可抵扣商品金额的比例(百分比, 如 "10" 为 10%)
        /// </summary>
        public string shopping_card_handsel_rate { get; set; }

        /// <summary>
        /// 全部商品参与赠送金抵扣(否则仅无优惠的商品)
        /// </summary>
        public string shopping_card_handsel_all_pro { get; set; } = "否";

        /// <summary>
        /// 购物卡优先使用本金
        /// </summary>
        public string shopping_card_uses_principal_first { get; set; } = "否";

        public bool allowShoppingCardHandsel() => "是".Equals(shopping_card_handsel);

        public bool handselAllPro() => "是".Equals(shopping_card_handsel_all_pro);

        public bool getShoppingCardUsesPrincipalFirst() => "是".Equals(shopping_card_uses_principal_first);

        /// <summary>
        /// 百分比转为比例, 如 "10" -> 0.1; 空或不在 0~100 之间为 0(不抵扣)
        /// </summary>
        public float handselReduceRate()
        {
            float number = DecimalUtils.Trim(shopping_card_handsel_rate, 2);
            return number > 0 && number <= 100 ? DecimalUtils.Trim((double)(number / 100.0f), 4) : 0f;
        }
    }
}
