/*
 * Pie chart data: an overall price and a count as strings, plus payInfo mapping each key to a
 * double.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.net.result
{
    public class PieStatResult : BaseResult
    {
        public PieStat result { get; set; }
    }

    public class PieStat
    {
        public string original_price { get; set; }

        public string count { get; set; }

        public Dictionary<string, double> payInfo { get; set; }
    }
}
