/*
 * Paged list of stock adjustment documents: the envelope's result holds paging counters, and data
 * holds one StockEdit per document on the current page. Every StockEdit field is a string,
 * including coded fields such as type, stock_update_type, status, range and left_num. Compare
 * those fields against the string codes given in their comments, for example "2" rather than 2,
 * and parse amounts before arithmetic.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetStockEditListResult : BaseResult
    {
        public StockEditList result { get; set; }
    }

    public class StockEditList
    {
        public int total { get; set; }

        public int per_page { get; set; }

        public int current_page { get; set; }

        public int last_page { get; set; }

        /// <summary>
        /// Only the current page's documents; null when the response omits the list.
        /// </summary>
        public List<StockEdit> data { get; set; }
    }

    public class StockEdit
    {
        public string id { get; set; }

        public string company_id { get; set; }

        public string shop_id { get; set; }

        // 单据编号
        public string no { get; set; }

        /// <summary>
        /// Document amount as text; parse it before summing or comparing, because string order is
        /// not numeric order.
        /// </summary>
        public string document_amount { get; set; }

        // 类型 1=增加,2=减少
        public string type { get; set; }

        // 库存变化类型1= 盘点单,2=库存变更
        public string stock_update_type { get; set; }

        public string warehouse_id { get; set; }

        // 操作人id
        public string op_user_id { get; set; }

        public string op_user_name { get; set; }

        // 状态1=未审核,2=已审核,3=已作废
        public string status { get; set; }

        // 审核时间
        public string check_time { get; set; }

        // 审核人
        public string check_user_id { get; set; }

        public string check_user_name { get; set; }

        public string reason { get; set; }

        public string remark { get; set; }

        // 0=全部商品1=缺货商品
        public string range { get; set; }

        // 剩余 0=不剩 1=计入库存
        public string left_num { get; set; }

        public string warn_left { get; set; }

        public string leak_clear_zero { get; set; }

        public string source { get; set; }

        public string diff_order { get; set; }

        public string create_time { get; set; }
    }
}
