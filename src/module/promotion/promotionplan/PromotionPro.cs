/*
 * Describes a product inside a promotion activity, with its price, limits and status held in
 * loosely typed fields. equals matches an order line by product id and SKU, getSkuNo supplies "0"
 * for a missing SKU, and enable reports whether status holds the enabled literal.
 */
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.promotion.promotionplan
{
    public class PromotionPro
    {
        public string type { get; set; } = "普通";

        public string proid { get; set; }

        public string sku_no { get; set; }

        public string bar_code { get; set; }

        public string name { get; set; }

        public string discount { get; set; }

        public string price { get; set; }

        public string bonus { get; set; }

        public string status { get; set; }

        public float num { get; set; }
        public float need_num { get; set; }

        public string team { get; set; }

        public float special_price { get; set; }

        public string activity_id { get; set; }

        public string specification { get; set; }

        public  string product_name { get; set; }

        public string create_time { get; set; }

        public string unit_name { get; set; }

        public string id { get; set; }

        public string group_id { get; set; }

        public float per_order_limit { get; set; }

        public int is_fixed { get; set; }

        public bool equals(OrderPro pro)
        {
            var skuNo = getSkuNo();
            // proid must be non-null. Because a blank sku_no becomes "0", a product without a SKU
            // matches an order line whose StyleId is "0".
            return proid.Equals(pro.ProId)  && skuNo.Equals(pro.StyleId);
        }

        public string getSkuNo()
        {
            if (string.IsNullOrEmpty(sku_no))
            {
                // Writes the default back into sku_no, so the first call changes the field itself.
                sku_no = "0";
            }
            return sku_no;
        }
        
        public bool enable()
        {
            return !string.IsNullOrEmpty(status) && status.Equals("启用");
        }
        
    }
}
