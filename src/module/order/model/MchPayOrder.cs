/*
 * All four fields are strings with no defaults, so an unset field is null rather than empty.
 */
namespace lorverel.module.order.model
{
    /// <summary>
    /// 支付平台的支付单(QUERY_PAY_ORDER); pay_method 为空表示还未支付
    /// </summary>
    public class MchPayOrder
    {
        public string no { get; set; }
        public string price { get; set; }
        public string pay_method { get; set; }
        public string auth_code { get; set; }
    }
}
