/*
 * Member and stored-value card counts and recharge totals, held under result. Counts and amounts
 * both arrive as strings, so any numeric use needs parsing first.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetVipAndCardSummaryResult : BaseResult
    {
        public VipAndCardSummary result { get; set; }
    }

    public class VipAndCardSummary
    {
        // 会员总数
        public string total_member_count { get; set; }

        // 储值卡总数
        public string total_shoppingcard_count { get; set; }

        // 本月新增会员
        public string new_member_count { get; set; }

        // 新办储值卡
        public string new_card_count { get; set; }

        // 储值卡充值
        public string shoppingcard_recharge_amount { get; set; }

        // 会员卡充值
        public string vip_recharge_amount { get; set; }
    }
}
