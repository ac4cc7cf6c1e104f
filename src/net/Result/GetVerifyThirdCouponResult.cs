/*
 * Reply whose result is one string returned after a coupon check.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetVerifyThirdCouponResult : BaseResult
    {
        public string result { get; set; }
    }
}
