namespace lorverel.module.member.model
{
    /// <summary>
    /// 积分支付单(BONUS_PAY 返回): price 为抵扣金额, bonus 为扣除积分, left_amount 为会员剩余积分
    /// </summary>
    public class BonusPayOrder
    {
        public string no { get; set; }
        public string order_no { get; set; }
        public string vip_no { get; set; }
        public string price { get; set; }
        public string bonus { get; set; }
        public string left_amount { get; set; }
    }
}
