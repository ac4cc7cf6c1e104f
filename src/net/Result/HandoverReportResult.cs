/*
 * Handover report reply with everything directly on the envelope: identifiers, the time span, the
 * staff, an overall TotalStat, a list of named Stat rows, and print_data as lines of string cells.
 * All figures are strings.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.product.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class HandoverReportResult : BaseResult
    {
        // 报告编号
        public string report_no { get; set; }

        // 报告ID
        public string report_id { get; set; }

        // 交班开始时间
        public string begin_time { get; set; }

        // 交班结束时间
        public string end_time { get; set; }

        // 交班人员
        public string staff { get; set; }

        // 统计
        public TotalStat stat { get; set; }

        // 统计列表
        public List<Stat> stat_list { get; set; }

        // 交班单短信信息
        public List<List<string>> print_data { get; set; }
    }

    /// <summary>
    /// One named statistic row. The value is in price, the counts are in order_count and people,
    /// and the book and paid amounts sit beside them, all as strings.
    /// </summary>
    public class Stat
    {
        // 名称
        public string name { get; set; }

        // 统计值
        public string price { get; set; }

        // 统计字段
        public string tmp_price { get; set; }

        // 笔数
        public string order_count { get; set; }

        // 人数
        public string people { get; set; }

        // 账面实收
        public string original_price { get; set; }

        // 支付金额
        public string pay_price { get; set; }
    }

    /// <summary>
    /// Overall totals for the report: book takings, discount and order count.
    /// </summary>
    public class TotalStat
    {
        // 账面实收
        public string original_price { get; set; }

        // 折扣金额
        public string discount { get; set; }

        // 订单数
        public string order_count { get; set; }
    }
}
