/*
 * Wraps a member recharge order two levels deep, so the response reads as the envelope, then
 * result, then order_detail.
 */
using lorverel.net.Result;
using lorverel.module;

namespace lorverel.net.result
{
    public class BelveRioMemberRechargeResult : BaseResult
    {
        public BelveRioMemberRechargeOrder result { get; set; }
    }

    public class BelveRioMemberRechargeOrder
    {
        // 充值详情
        public MemberRechargeOrder order_detail { get; set; }
    }
}
