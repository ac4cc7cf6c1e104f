/*
 * Filled in one step by the constructor, which copies each argument into the field of the same
 * meaning without checks. The price and count values are kept as the strings passed in.
 */
using System.Collections.Generic;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 最近一笔成交订单的概要与小票, 供重打小票与成交信息页
    /// </summary>
    public class LastOrderModel
    {
        public string finish_time { get; set; }
        public string total_price { get; set; }
        public string change_price { get; set; }
        public string discount_price { get; set; }
        public string pro_count { get; set; }

        /// <summary>
        /// 小票打印数据
        /// </summary>
        public List<string[]> print_data { get; set; }

        /// <summary>
        /// 小票文本
        /// </summary>
        public string print_text { get; set; }

        /// <summary>
        /// print_data stores a reference to the caller's list, so later changes to that list show
        /// up here. There is no parameterless constructor.
        /// </summary>
        public LastOrderModel(string finishTime, string totalPrice, string changePrice, string discountPrice,
            string proCount, List<string[]> printData, string printText)
        {
            finish_time = finishTime;
            total_price = totalPrice;
            change_price = changePrice;
            discount_price = discountPrice;
            pro_count = proCount;
            print_data = printData;
            print_text = printText;
        }
    }
}
