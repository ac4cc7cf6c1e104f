/*
 * Payments awaiting confirmation. The list sits under data rather than result. Each entry adds two
 * derived display values: a wait-time bucket computed from wait_time, and a flag computed from
 * status.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetWaitGatheringOrderResult : BaseResult
    {
        public List<WaitGatheringOrder> data { get; set; }
    }

    public class WaitGatheringOrder
    {
        public string confirm_id { get; set; }
        // 付款时间
        public string pay_time { get; set; }

        // 支付方式
        public string pay_method { get; set; }

        // 等待时间s
        public string wait_time { get; set; }

        // 确认时间
        public string confirm_time { get; set; }

        // 单号
        public string order_no { get; set; }

        // 订单金额
        public string price { get; set; }

        /// <summary>
        /// Starts as the pending text, so an entry whose response lacks status still shows as
        /// awaiting confirmation.
        /// </summary>
        public string status { get; set; } = "待确认";

        public string remark { get; set; }


        /// <summary>
        /// The value DecimalUtils.Trim returns for wait_time is compared with 7200, which is two
        /// hours in seconds. Only values above 7200 get the over-two-hours label, so exactly 7200
        /// still reads as within two hours.
        /// </summary>
        public string UIWaitTime => DecimalUtils.Trim(wait_time, 2) > 7200f ? "超过2小时" : "2小时内";

        /// <summary>
        /// True when StringExtensions.NotEmpty accepts status and status is not the confirmed text.
        /// The default pending status therefore gives true, and an empty status gives false.
        /// </summary>
        public bool IsPayComplete => StringExtensions.NotEmpty(status) && !status.Equals("已确认");
    }
}
