/*
 * Two plain string properties with no checks, so null or empty values pass through unchanged.
 */
namespace lorverel.module.order.model
{
    /// <summary>
    /// 门店自定义收款通道(shop_conf.diy_pay_channel): 通道类型与该通道的商户号, 扫码支付时随单上送
    /// </summary>
    public class DiyPayChannel
    {
        public string mch_type { get; set; }
        public string mch_id { get; set; }
    }
}
