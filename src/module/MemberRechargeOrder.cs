/*
 * Shapes a member recharge order: the member, order number, amounts and creation time as strings,
 * and a list of payment lines, each pairing a pay method with a price.
 */
#region using

using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.module.order.model;

#endregion

namespace lorverel.module
{
    public class MemberRechargeOrder
    {
        public Member vip { get; set; }
        public string no { get; set; } //订单编号
        public string recharge_price { get; set; }
        public string real_price { get; set; } //实际充值金额
        public string create_time { get; set; } //创建时间
        public List<Pay> paydetail { get; set; } //支付详情
    }
    public class Pay {
        public string pay_method { get; set; }
        public string price { get; set; }
    }
}
