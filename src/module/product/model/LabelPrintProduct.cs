/*
 * Flat record of product fields used for label printing. It is built from a Product, and most
 * properties stay null unless set later. The constructor copies a subset of fields and sets a few
 * fixed defaults. Every read is null-conditional, so a null product gives null copied fields
 * rather than an exception.
 */
using lorverel.util;

namespace lorverel.module.product.model {
    public class LabelPrintProduct {
        public LabelPrintProduct(Product product) {
            bar_code = product?.bar_code;
            cost_price = product?.cost_price;
            create_time = product?.create_time;
            // discount always starts as the string "10", whatever the product holds.
            discount = "10";
            name = product?.name;
            price = product?.price;
            proid = product?.proid;
            unit_name = product?.unit_name;
            supplier_id = product?.supplier_id;
            supplier_name = product?.supplier_name;
            // Takes only the first VIP price, formatted with Format2. An empty or missing list, or
            // a null product, gives an empty string rather than null.
            vip_price = product?.vip_price is { Count: > 0 } ? product?.vip_price?[0].price.Format2() : "";
            origin = product?.origin;
            // One unit per label by default. The separate printNum count also starts at 1.
            num = "1";
            // The product's spe field is copied into specification.
            specification = product?.spe;
            level = product?.level;
        }

        public string bar_code { get; set; }
        public string company_id { get; set; }
        public string cost_price { get; set; }
        public string create_time { get; set; }
        public string discount { get; set; }
        public string distribution_price { get; set; }
        public string key { get; set; }
        public string key_name { get; set; }
        public string max_price { get; set; }
        public string min_price { get; set; }
        public string name { get; set; }
        public string old_db_source_id { get; set; }
        public string pic_url { get; set; }
        public string plu { get; set; }
        public string price { get; set; }
        public string product_status { get; set; }
        public string product_type { get; set; }
        public string proid { get; set; }
        public string purchase_cycle { get; set; }
        public string serial_num { get; set; }
        public string shop_id { get; set; }
        public string sku_no { get; set; }
        public string specification { get; set; }
        public string stock { get; set; }
        public string stock_bottom { get; set; }
        public string stock_top { get; set; }
        public string suggest_price { get; set; }
        public string update_time { get; set; }
        public string wholesale_price { get; set; }
        public string profit_rate { get; set; }
        public string cate_id { get; set; }
        /// <summary>
        /// Defaults to "普通" and is not copied from the product, so a loose (散称) product still shows
        /// "普通" unless it is set afterwards.
        /// </summary>
        public string type { get; set; } = "普通";
        public string unit_name { get; set; }
        public string cn_py { get; set; }
        public string supplier_id { get; set; }
        public string business_type { get; set; }
        public string description { get; set; }
        public string qgp { get; set; }
        public string packageDate { get; set; }
        public int printNum { get; set; } = 1;
        public string status { get; set; }
        public string relation { get; set; }
        public string customer_showed { get; set; }
        public string order_index { get; set; }
        public string serialnum { get; set; }
        public string sale_sum { get; set; }
        public string produce_date { get; set; }
        public string expire_date { get; set; }
        public string overdue_warn_days { get; set; }
        public string overdue_warn_start_date { get; set; }
        public string purchase_specification { get; set; }
        public string gx_stock_switch { get; set; }
        public DetialInfo? main { get; set; }
        public string _score { get; set; }
        public string curr_stock { get; set; }
        public string category_name { get; set; }
        public string supplier_name { get; set; }
        public string vip_price { get; set; }
        public string? id { get; set; }
        public string return_type { get; set; }
        public string return_rate { get; set; }
        public string vip_prices { get; set; }
        public string? origin { get; set; }
        public string level { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays 0.
        /// </summary>
        public double average_cost_price { get; set; }
        public string prom_price { get; set; }
        public string prom_end_time { get; set; }
        public string grossProfit { get; set; }
        public string rowKey { get; set; }
        public string checkeds { get; set; }
        public string? num { get; set; }
    }
}
