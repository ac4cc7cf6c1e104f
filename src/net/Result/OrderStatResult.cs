/*
 * List of statistic rows, each holding a date string, a name and a value, all as strings.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.net.result
{
    public class OrderStatResult : BaseResult
    {
        // 统计
        public List<OrderStat> result { get; set; }
    }

    public class OrderStat
    {
        public string new_date { get; set; }

        public string name { get; set; }

        public string value { get;set; }
    }

}
