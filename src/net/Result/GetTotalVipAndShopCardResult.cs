/*
 * Totals for members and stored-value cards: one field each for balance, recharge and spending.
 * All values are strings, so parse them before comparing or adding, because string order differs
 * from numeric order.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetTotalVipAndShopCardResult : BaseResult
    {
        public TotalVipAndShopCard result { get; set; }
    }

    public class TotalVipAndShopCard
    {
        // 会员余额合计
        public string vip_wallet { get; set; }

        // 会员充值合计
        public string vip_recharge_amount { get; set; }

        // 会员消费合计
        public string vip_consume_amount { get; set; }

        // 储值卡余额合计
        public string shopping_card_wallet { get; set; }

        // 储值卡充值合计
        public string shopping_card_recharge_amount { get; set; }

        // 储值卡消费合计
        public string shopping_card_consume_amount { get; set; }
    }
}
