/*
 * Shift handover records. A paged list with its staff comes under result, and a single record
 * comes through HandoverHistoryDetial. Each HandoverHistory holds takings per payment method,
 * sales and refund figures, and print data. Its pay_list breaks the figures down per payment name
 * using PayInfo. All money and count fields are strings and need parsing before arithmetic.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class HandoverHistoryListResult : BaseResult
    {
        public HandoverHistoryResult result { get; set; }
    }

    public class HandoverHistoryResult
    {
        public HandoverHistoryList list { get; set; }
        /// <summary>
        /// Staff entries returned beside the page of records.
        /// </summary>
        public List<Staff> staff_list { get; set; }
    }

    public class HandoverHistoryList
    {
        public int total { get; set; }

        public int per_page { get; set; }

        public int current_page { get; set; }

        public int last_page { get; set; }

        /// <summary>
        /// Records on the current page only; the int counters describe paging.
        /// </summary>
        public List<HandoverHistory> data { get; set; }
    }

    /// <summary>
    /// Single-record variant: the same HandoverHistory shape, but placed directly under result
    /// instead of inside a paged list.
    /// </summary>
    public class HandoverHistoryDetial : BaseResult
    {
        public HandoverHistory result { get; set; }
    }

    public class HandoverHistory
    {
        public string id { get; set; }

        public string company_id { get; set; }

        public string shop_id { get; set; }

        public string staff_id { get; set; }

        //交班次数，自动数字
        public string num { get; set; }

        //账面实收
        public string original_price { get; set; }

        //销售金额
        public string price { get; set; }

        //支付宝
        public string alipy_pay { get; set; }

        //微信
        public string wechat_pay { get; set; }

        //银行卡
        public string bankcard_pay { get; set; }

        //余额支付
        public string balance_pay { get; set; }

        //现金支付
        public string cash_pay { get; set; }

        public string custom_pay { get; set; }

        public string create_time { get; set; }

        public string detail { get; set; }

        public string begin_time { get; set; }

        /// <summary>
        /// Joins begin_time and create_time with a full-width tilde, so "08:00" and "16:00" give
        /// "08:00～16:00". A null side becomes empty, leaving just the tilde and the other time.
        /// </summary>
        public string UIClassesTime  => begin_time + "～" + create_time;//班次时间

        //销售金额
        public string sale_price { get; set; }

        //销售单数
        public string sale_num { get; set; }

        //退款订单数
        public string refund_num { get; set; }

        public string refund_price { get; set; }

        //储值卡充值
        public string card_price { get; set; }

        public string status { get; set; }

        public string real_get { get; set; }

        public string sn { get; set; }

        //实收现金
        public string real_cash { get; set; }

        public string remark { get; set; }

        //交班人员
        public string staff_name { get; set; }

        //单独会员和卡消费
        public string card_recharge { get; set; }

        public string vip_recharge { get; set; }

        public string print_data { get; set; }

        /// <summary>
        /// Per-payment breakdown; each PayInfo repeats the takings, sales and refund figures for
        /// one payment name.
        /// </summary>
        public List<PayInfo> pay_list { get; set; }
    }

    public class PayInfo
    {
        public string name { get; set; }
        //实收
        public string real_get { get; set; }
        //销售
        public string sale_price { get; set; }
        //退款
        public string refund_price { get; set; }
        // 销售单数
        public string sale_num { get; set; }
        // 退款单数
        public string refund_num { get; set; }
    }
}
