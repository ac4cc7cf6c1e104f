/*
 * Recharge reply with the shop name and order detail directly on the envelope, not wrapped under
 * result.
 */
using lorverel.net.Result;
using lorverel.module;
using lorverel.module.shop.model;

namespace lorverel.net.result
{
    public class MemberRechargeResult : BaseResult
    {
        // 门店名
        public string shop_name { get; set; }
        // 充值详情
        public MemberRechargeOrder order_detail { get; set; }
    }
}
