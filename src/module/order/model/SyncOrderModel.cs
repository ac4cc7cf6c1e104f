/*
 * Builds the order that is uploaded after a sale by reading an Order once in its constructor.
 * Print data and member bonus info are attached afterwards through the two setters, so they must
 * be called before the model is serialized.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.member.model;
using lorverel.util;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 上传给服务端的成交订单(SYNC_ORDER / OFFLINE_PAY_SYNC_ORDER 的 order_list 元素)
    /// </summary>
    public class SyncOrderModel
    {
        public string no { get; set; }
        public string serial_no { get; set; }

        /// <summary>
        /// 销售 / 退货单 ...
        /// </summary>
        public string type { get; set; }
        public string create_time { get; set; }
        public string finish_time { get; set; }
        public string remark { get; set; }
        public string staff_id { get; set; }
        public string staff_no { get; set; }
        public string sale_staff_id { get; set; }
        public string vip_no { get; set; }

        /// <summary>
        /// 原价合计
        /// </summary>
        public float original_price { get; set; }

        /// <summary>
        /// 实价合计
        /// </summary>
        public float price { get; set; }

        /// <summary>
        /// 优惠合计
        /// </summary>
        public float discount_price { get; set; }
        public float change_price { get; set; }
        public float save_price { get; set; }
        public string shoppe_code { get; set; }

        /// <summary>
        /// 1=无商品记账订单
        /// </summary>
        public int is_quick_pay { get; set; }
        /// <summary>
        /// Both lists start empty, so a model made with the parameterless constructor serializes
        /// with empty arrays, not null.
        /// </summary>
        public List<Pro> pro_list { get; set; } = new List<Pro>();
        public List<PayMethod> pay_list { get; set; } = new List<PayMethod>();

        /// <summary>
        /// 小票打印数据(JSON)
        /// </summary>
        public string print_data { get; set; }

        /// <summary>
        /// 会员消费信息(JSON), 服务端据此更新积分
        /// </summary>
        public string vip_pay_info { get; set; }

        public SyncOrderModel()
        {
        }

        public SyncOrderModel(Order order)
        {
            no = order.getNo();
            serial_no = order.getSerialNoStr();
            type = order.type;
            create_time = order.create_time;
            finish_time = order.finish_time;
            remark = order.remark;
            // Null-conditional reads leave staff, sale staff and vip fields null when the order
            // has no such object.
            staff_id = order.staff?.id;
            staff_no = order.staff?.no;
            sale_staff_id = order.sale_staff?.id;
            vip_no = order.member?.vip_no;
            original_price = order.getTotalPrice();
            price = order.getRealPrice();
            discount_price = order.getDiscountsPrice();
            change_price = order.change_price;
            save_price = order.save_price;
            shoppe_code = order.shoppe_code;
            // The boolean flag is sent as an int: 1 for a quick-pay order, 0 otherwise.
            is_quick_pay = order.isQuickPayOrder ? 1 : 0;
            // ToList runs the conversion at once, so every cart line becomes a Pro snapshot now.
            pro_list = order.pro_list.Select(pro => new Pro(pro)).ToList();
            // ToList makes a new list, but it holds the same PayMethod objects as the order, so
            // changing a payment row later also changes this model.
            pay_list = order.pay_list.ToList();
        }

        public void SetPrintData(string printData)
        {
            print_data = printData;
        }

        public void setUpdateBonusInfo(VipPayInfoModel vipPayInfo)
        {
            // A null vipPayInfo gives an empty string, not null.
            vip_pay_info = vipPayInfo == null ? "" : JsonUtils.ToJson(vipPayInfo);
        }
    }
}
