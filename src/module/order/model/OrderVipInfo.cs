/*
 * Holds an order's VIP number, app id and payment info JSON as plain settable values.
 */
namespace lorverel.module.order.model
{
    public class OrderVipInfo
    {
        public string pay_info_json { get; set; }
        public string appid { get; set; }
        public string vip_no { get; set; }
        public int id { get; set; }
    }
}
