/*
 * Detail of one transfer or receiving document. It holds header fields for shops, people, status
 * codes, amounts and discount settings, plus the product lines in prolist. Coded fields such as
 * type, status, send_status and receive_status arrive as numeric strings described in their
 * comments. Both supplier fields and shop fields are present, and the source field tells which
 * entry page the document came from.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.product.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetTransferGoodsOrderDetailResult : BaseResult
    {
        public TransferGoodsOrderDetail result { get; set; }
    }

    public class TransferGoodsOrderDetail
    {
        public string id { get; set; }

        public string company_id { get; set; }

        public string to_shop_id { get; set; }

        public string from_shop_id { get; set; }

        public string no { get; set; }

        // 单类别2配送单1=入库单2=出库单 
        public string type { get; set; }

        // 审核时间
        public string check_time { get; set; }

        // 操作人id
        public string op_user_id { get; set; }

        // 操作人姓名
        public string op_user_name { get; set; }

        // 审核人id
        public string check_user_id { get; set; }

        public string check_user_name { get; set; }

        // 单据状态1未提交配送2已提交配送3=已确认收货,4=已取消
        public string status { get; set; }

        // 收货人id
        public string receive_user_id { get; set; }

        public string receive_user_name { get; set; }

        // 配送状态1=未配送2=已配送
        public string send_status { get; set; }

        // 收货状态1=未收货,2=已确认收货
        public string receive_status { get; set; }

        public string warehouse_id { get; set; }

        public string remark { get; set; }

        // 单号 单类别2
        public string relation_no { get; set; }

        public string create_time { get; set; }

        /// <summary>
        /// order_price, sum_price and unite_discount are all text; parse them before any
        /// arithmetic.
        /// </summary>
        public string order_price { get; set; }

        public string unite_discount { get; set; }

        public string receive_time { get; set; }

        public string reconciliation_status { get; set; }

        public string print_times { get; set; }

        public string to_shop_name { get; set; }

        public string from_shop_name { get; set; }

        public string supplier_id { get; set; }

        public string supplier_no { get; set; }

        public string supplier_name { get; set; }

        public string sum_price { get; set; }

        public string arrival_rate { get; set; }

        // 计入供应商对账
        public string settle_flag { get; set; }

        // 页面来源入口 1=入库管理 空=配送管理
        public string source { get; set; }

        public string quote_num { get; set; }

        // 报价单号
        public string quote_no { get; set; }
        // 0 无折扣 1-折扣在前一次合计 2-折扣在后一次合计
        public string discount_type { get; set; }

        /// <summary>
        /// Initialised to "1", so a response that omits the field reads as 1 rather than null. An
        /// explicit null in the response still replaces the default.
        /// </summary>
        public string discount_rate { get; set; } = "1";

        /// <summary>
        /// Product lines of the document; null when the response omits the list.
        /// </summary>
        public List<Product> prolist { get; set; }
    }
}
