/*
 * Flat product row sent to the server. The converting constructor reads every value from an
 * OrderPro at the moment of conversion, including the prices from its getter methods, so later
 * changes to the cart line do not reach an existing Pro.
 */
namespace lorverel.module.order.model
{
    /// <summary>
    /// 上传给服务端的订单商品行(由购物车商品 OrderPro 转出)
    /// </summary>
    public class Pro
    {
        public string proid { get; set; }
        public string name { get; set; }
        public string bar_code { get; set; }
        public string style_id { get; set; }
        public string unit_name { get; set; }
        public string type { get; set; }
        public float num { get; set; }

        /// <summary>
        /// 原单价
        /// </summary>
        public float price { get; set; }

        /// <summary>
        /// 实际单价
        /// </summary>
        public float real_price { get; set; }

        /// <summary>
        /// 实际小计
        /// </summary>
        public float total_price { get; set; }
        public float discount_rate { get; set; }
        public bool is_gift { get; set; }
        public string activity_id { get; set; }
        public string promotion_plan_no { get; set; }
        public string sale_staff_id { get; set; }
        public string remark { get; set; }

        public Pro()
        {
        }

        public Pro(OrderPro orderPro)
        {
            proid = orderPro.ProId;
            name = orderPro.Name;
            bar_code = orderPro.Barcode;
            style_id = orderPro.StyleId;
            unit_name = orderPro.UnitName;
            type = orderPro.getType();
            num = orderPro.Num;
            // Unit original price, unit real price, line real total and discount rate all come
            // from OrderPro's getters, not from stored fields.
            price = orderPro.GetSingleOriginalPrice();
            real_price = orderPro.GetSingleRealPrice();
            total_price = orderPro.GetRealPrice();
            discount_rate = orderPro.GetDiscountRate();
            is_gift = orderPro.IsGift;
            // Field names differ here: the line's PromotionId is sent as activity_id.
            activity_id = orderPro.PromotionId;
            promotion_plan_no = orderPro.PromotionPlanNo;
            // With no sale staff on the line, sale_staff_id stays null.
            sale_staff_id = orderPro.SaleStaff?.id;
            remark = orderPro.Remark;
        }
    }
}
