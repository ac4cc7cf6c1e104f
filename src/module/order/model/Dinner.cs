/*
 * Data shape of a dine-in order. Amounts and times are kept as strings. prolist and pay_detail
 * start as empty lists, while discount_detail stays null unless it is set.
 */
using System.Collections.Generic;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 店内(扫码点餐)订单
    /// </summary>
    public class Dinner
    {
        public string no { get; set; }

        /// <summary>
        /// 当天流水号
        /// </summary>
        public string day_serial_num { get; set; }

        /// <summary>
        /// 桌号
        /// </summary>
        public string table_no { get; set; }
        public string create_time { get; set; }

        /// <summary>
        /// 实收(优惠后)
        /// </summary>
        public string price { get; set; }

        /// <summary>
        /// 合计(优惠前)
        /// </summary>
        public string original_price { get; set; }
        public List<WaitDealOrderPro> prolist { get; set; } = new List<WaitDealOrderPro>();
        public List<PayDetail> pay_detail { get; set; } = new List<PayDetail>();
        /// <summary>
        /// Has no initializer, so it is null when it is not supplied.
        /// </summary>
        public List<DiscountDetail> discount_detail { get; set; }
    }
}
