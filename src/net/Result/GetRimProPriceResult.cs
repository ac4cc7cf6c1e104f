/*
 * Price lookup for one product. The result holds the product's identity, a suggested price and
 * price_list, where each RimProPrice entry gives a price, how often it was set, and a "0"/"1" flag
 * marking the suggested one.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetRimProPriceResult : BaseResult
    {
        public RimProPriceResult result { get; set; }
    }

    public class RimProPriceResult
    {
        public string bar_code { get; set; }

        public string name { get; set; }

        public string pic_url { get; set; }

        public string suggest_price { get; set; }

        public List<RimProPrice> price_list { get; set; }
    }

    public class RimProPrice
    {
        // 定价频次
        public string freq { get; set; }

        // 是否建议价 0 1
        public string is_suggest_price { get; set; }
        public string price { get; set; }

        /// <summary>
        /// Computed on each read by passing price to the Format2 extension; nothing is stored or
        /// written back to price.
        /// </summary>
        public string UIPrice {
            get => price.Format2();
        }
    }
}
