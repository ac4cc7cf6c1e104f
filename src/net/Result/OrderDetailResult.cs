/*
 * Two replies: one lists order numbers for printing, the other carries an online order with its
 * selectable cancel reasons and print lines.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class MallUnprintNosResult : BaseResult
    {
        // 使用打印机打印的订单号集合
        public List<string> list { get; set; }
    }

    public class OrderDetailResult : BaseResult
    {
        public OnlineOrder order { get; set; }

        // 取消原因
        public List<CancelData> cancel_data { get; set; }

        // 短信打印
        public List<List<string>> print_data { get; set; }
    }

    public class CancelData
    {
        public string code { get; set; }
        public string reason { get; set; }
        /// <summary>
        /// Defaults to false unless the response sets it.
        /// </summary>
        public bool ischeck { get; set; }
    }
}
