/*
 * Plain data classes for coupons. Coupon describes one coupon with its display and code fields,
 * CouponBundle wraps a list of them, and CouponClass carries a code, count and original price, all
 * as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using lorverel.module.coupon;

namespace lorverel.module.coupon
{
    public class Coupon
    {
        public Coupon()
        {
        }
        public string name { get; set; }
        public string type { get; set; }
        public float price { get; set; }
        public string bar_code { get; set; }
        public string remark { get; set; }
        public string qr_code_url { get; set; }
        public string bottom_text { get; set; }
        public string id { get; set; }
    }

    public class CouponBundle
    {
        public CouponBundle()
        {
            // Starts with an empty list, so Add works on a fresh bundle; the public setter can
            // still replace it.
            couponList = new List<Coupon>();
        }
        public List<Coupon> couponList { get; set; }
    }

    public class CouponClass
    {
        public CouponClass()
        {
        }
        public string code { get; set; }
        public string num { get; set; }
        public string original_price { get; set; }
    }
}
