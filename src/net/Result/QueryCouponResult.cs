/*
 * Single coupon reply: result holds one Voucher.
 */
using lorverel.net.Result;
using lorverel.module.coupon;

namespace lorverel.net.result
{
    public class QueryCouponResult : BaseResult
    {
        public Voucher result { get; set; }
    }
}
