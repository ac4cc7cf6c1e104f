/*
 * Member coupon reply whose result is a list of Voucher entries.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.coupon;
using lorverel.util;

namespace lorverel.net.result
{
    public class QueryMemberCouponResult : BaseResult
    {
        public List<Voucher> result { get; set; }
    }
}
