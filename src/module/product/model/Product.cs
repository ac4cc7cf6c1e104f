/*
 * Product record as returned by product, barcode and stock queries, with most quantities and
 * prices kept as strings. Copy gives an independent duplicate: MemberwiseClone copies every field
 * and keeps the runtime type, so a subclass instance is copied as that subclass, and the vip_price
 * list is then rebuilt with copied entries so the two objects do not share price tiers.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace lorverel.module.product.model
{
    /// <summary>
    /// 商品(商品库、条码查询、库存列表返回的商品); 价格、数量、库存按服务端的字符串保存
    /// </summary>
    public class Product
    {
        public int id { get; set; }
        public string proid { get; set; }

        /// <summary>
        /// 商品编号(散称商品在条码秤上的 PLU 号)
        /// </summary>
        public string no { get; set; }
        public string name { get; set; }
        public string bar_code { get; set; }

        /// <summary>
        /// 散称商品的条码(称重码)
        /// </summary>
        public string loose_bar_code { get; set; }

        /// <summary>
        /// 拼音简码
        /// </summary>
        public string cn_py { get; set; }

        /// <summary>
        /// 零售价
        /// </summary>
        public string price { get; set; }
        public string cost_price { get; set; }

        /// <summary>
        /// 数量(称重商品为重量)
        /// </summary>
        public string num { get; set; }

        /// <summary>
        /// 称重条码里带出的总价, 大于0时优先于 单价×数量
        /// </summary>
        public float total_price { get; set; }

        /// <summary>
        /// 订单商品: 原价、应收小计、流水号、备注
        /// </summary>
        public string original_price { get; set; }
        public string total_receivable_amount { get; set; }
        public string serial_num { get; set; }
        public string remark { get; set; }

        /// <summary>
        /// 商品类型: 普通 / 散称 / 套餐 ...
        /// </summary>
        public string type { get; set; } = "普通";
        public string unit_name { get; set; }
        public string sku_no { get; set; }
        public string spe { get; set; }
        public string level { get; set; }
        public string origin { get; set; }
        public string cate_id { get; set; }
        public string cate_name { get; set; }
        public string brand_id { get; set; }
        public string supplier_id { get; set; }
        public string supplier_name { get; set; }
        public string pic_url { get; set; }

        /// <summary>
        /// N=禁止打折
        /// </summary>
        public string allow_discount { get; set; }

        /// <summary>
        /// 是否参与会员价计算
        /// </summary>
        public string is_current_prices { get; set; }

        public string stock_sum { get; set; }
        public string curr_stock { get; set; }
        public string stock_bottom { get; set; }

        /// <summary>
        /// 保质期(天)
        /// </summary>
        public string qgp { get; set; }
        public string overdue_warn_days { get; set; }
        public string produce_date { get; set; }
        public string expire_date { get; set; }
        public string create_time { get; set; }

        public bool is_gift { get; set; }
        /// <summary>
        /// Defaults to "未赠送", so a product that has not been given as a gift carries that text
        /// instead of null.
        /// </summary>
        public string gift_from { get; set; } = "未赠送";
        public bool is_loose { get; set; }

        /// <summary>
        /// 是否阻止促销活动
        /// </summary>
        public bool intercept_promotion { get; set; }
        public bool is_refund_pro { get; set; }

        /// <summary>
        /// 已从商品池删除(下架)
        /// </summary>
        public bool deprecated { get; set; }

        public List<VipPrice> vip_price { get; set; }

        /// <summary>
        /// Read-only alias of cost_price, kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public string CostPrice { get => cost_price; }

        public Product Copy()
        {
            var product = (Product)MemberwiseClone();
            // A null vip_price stays null, and otherwise each entry is copied through
            // VipPrice.Copy.
            product.vip_price = vip_price?.Select(vipPrice => vipPrice.Copy()).ToList();
            return product;
        }
    }
}
