/*
 * Scan-to-pay reply with the pay number, method, price and discount directly on the envelope, plus
 * a nested FeeInfo that holds the fee and fee-back amounts as strings.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class MicroPayResult : BaseResult
    {
        public FeeInfo fee_info { get; set; }

        // 收银单号
        public string pay_no { get; set; }
        public string pay_method { get; set; }
        public string price { get; set; }

        // 微信(服务商)-int
        public string first_no { get; set; }
        public string openid { get; set; }

        // 支付宝优惠金额
        public string discount_price { get; set; }
    }

    public class FeeInfo
    {
        public string fee { get; set; }
        public string fee_back_price { get; set; }
    }
}
