/*
 * Paged purchase order list. result holds the paging counters and one page of PurchaseOrder rows.
 * Each row carries the backend record as strings: ids, supplier, operator, status and storage
 * status, totals and arrival rate, check and print details, discount, quote references, order time
 * and shop name.
 */
using System.Collections.Generic;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 采购订单列表
    /// </summary>
    public class GetPurchaseOrderListResult : BaseResult
    {
        public PurchaseOrderList result { get; set; }
    }

    public class PurchaseOrderList
    {
        public int total { get; set; }
        public int per_page { get; set; }
        public int current_page { get; set; }
        public int last_page { get; set; }
        public List<PurchaseOrder> data { get; set; }
    }

    public class PurchaseOrder
    {
        public string id { get; set; }

        public string company_id { get; set; }

        public string shop_id { get; set; }

        public string no { get; set; }

        public string op_user_id { get; set; }

        public string op_user_name { get; set; }

        public string type { get; set; }

        public string supplier_id { get; set; }

        public string supplier_no { get; set; }

        public string supplier_name { get; set; }

        public string status { get; set; }

        public string storage_status { get; set; }

        /// <summary>
        /// sum_price, arrival_rate and discount_rate are strings and must be parsed before
        /// arithmetic; missing values stay null.
        /// </summary>
        public string sum_price { get; set; }

        public string arrival_rate { get; set; }

        public string create_time { get; set; }

        public string settle_flag { get; set; }

        public string source { get; set; }

        public string prepurchase_no { get; set; }

        public string remark { get; set; }

        public string check_time { get; set; }

        public string check_user_id { get; set; }

        public string check_user_name { get; set; }

        /// <summary>
        /// Holds JSON as plain text; nothing in this class parses it.
        /// </summary>
        public string xpsh_json { get; set; }

        public string discount_type { get; set; }

        public string discount_rate { get; set; }

        public string quote_num { get; set; }

        public string quote_no { get; set; }

        public string print_time { get; set; }


        public string order_time { get; set; }

        public string order_type { get; set; }

        public string allow_flag { get; set; }

        public string shop_name { get; set; }
    }
}
