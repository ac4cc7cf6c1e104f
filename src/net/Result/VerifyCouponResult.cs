/*
 * Coupon verification reply exposing a nested result object.
 */
using lorverel.module.coupon;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class VerifyCouponResult : BaseResult
	{
		public Result result { get; set; }
	}
}
