/*
 * Paged product list reply: result carries total, per_page, current_page and last_page counters
 * plus one page of Product entries.
 */
using System.Collections.Generic;
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 商品列表
    /// </summary>
    public class GetPssStockStockListResult : BaseResult
    {
        public PssStockStockList result { get; set; }
    }

    public class PssStockStockList
    {
        public int total { get; set; }
        public int per_page { get; set; }
        public int current_page { get; set; }
        public int last_page { get; set; }
        public List<Product> data { get; set; }
    }
}
