/*
 * Holds one order as the server returns it or as it is put together locally after a sale or
 * refund, and has no logic beyond one read-only alias. Products can sit in either of two lists:
 * prolist starts as an empty list, while pro_list and product_list start null, so code reading
 * those two must check for null. Refund state is held three ways: is_refund_order and has_refund
 * are serialized ints, while IsRefundOrder is excluded from JSON, so it exists only in memory and
 * is lost on a round trip.
 */
using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.module.product.model;
using Newtonsoft.Json;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 线上(历史)订单: 服务端的订单详情(HISTORY_ORDER_DETAIL、GET_ORDER_DETAIL), 或本地成交/退货后组装的订单。
    /// 金额按服务端的字符串保存。
    /// </summary>
    public class OnlineOrder
    {
        public string id { get; set; }
        public string no { get; set; }

        /// <summary>
        /// 销售单 / 退货单; 商城订单为订单类型
        /// </summary>
        public string type { get; set; }
        public string status { get; set; }
        public string create_time { get; set; }

        /// <summary>
        /// 实价合计
        /// </summary>
        public string price { get; set; }
        public string original_price { get; set; }
        public string change_price { get; set; }

        /// <summary>
        /// 收银员
        /// </summary>
        public string staff_no { get; set; }

        /// <summary>
        /// 关联单号(退货单关联的原订单)
        /// </summary>
        public string relation_no { get; set; }
        public string shop_name { get; set; }
        public string remark { get; set; }

        /// <summary>
        /// 服务端订单的商品
        /// </summary>
        public List<Product> prolist { get; set; } = new List<Product>();

        /// <summary>
        /// 本地组装的订单的商品
        /// </summary>
        public List<OrderPro> pro_list { get; set; }
        /// <summary>
        /// Starts as an empty list, so iterating it is safe when the JSON leaves the key out.
        /// </summary>
        public List<PayMethod> paymethod_list { get; set; } = new List<PayMethod>();
        public Member member { get; set; }

        /// <summary>
        /// 自定义打印数据(List&lt;string[]&gt; 的 JSON), 有则按它打印
        /// </summary>
        public string PrintData { get; set; }

        /// <summary>
        /// 1=退货单
        /// </summary>
        public int is_refund_order { get; set; }

        /// <summary>
        /// 1=走直连支付通道
        /// </summary>
        public int direct_payment { get; set; }

        /// <summary>
        /// 非0=已有退货
        /// </summary>
        public int has_refund { get; set; }

        /// <summary>
        /// 按退货单打印/处理(由调用方设置)
        /// </summary>
        [JsonIgnore]
        public bool IsRefundOrder { get; set; }

        // 商城订单
        /// <summary>
        /// 就餐/配送方式: 堂食 / 自取 / ...
        /// </summary>
        public string order_type { get; set; }

        /// <summary>
        /// Read-only alias of order_type, kept out of JSON so the value is written only once.
        /// </summary>
        [JsonIgnore]
        public string OrderType { get => order_type; }
        public string code { get; set; }
        public string day_serial_num { get; set; }
        public string delivery_type { get; set; }
        public string service_time { get; set; }
        public string name { get; set; }
        public string tel { get; set; }
        public string address { get; set; }
        public string delivery_price { get; set; }
        public string package_price { get; set; }
        public string discount_price { get; set; }
        /// <summary>
        /// Unlike prolist this has no initializer and stays null when the JSON has no product_list.
        /// </summary>
        public List<WaitDealOrderPro> product_list { get; set; }

        /// <summary>
        /// 小票信息
        /// </summary>
        public TiketInfo tiket_info { get; set; }

        /// <summary>
        /// Receipt figures nested under tiket_info; the bonus amounts are floats, not strings like
        /// the amounts on the outer order.
        /// </summary>
        public class TiketInfo
        {
            /// <summary>
            /// 货架码(专柜编码)
            /// </summary>
            public string shoppe_code { get; set; }

            /// <summary>
            /// 本单消费的积分(负数为退还)、本单获得的积分
            /// </summary>
            public float consume_bonus { get; set; }
            public float update_bonus { get; set; }
        }
    }
}
