/*
 * Reply whose result holds one string rather than an object.
 */
using lorverel.module.coupon;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class VerifyVipCouponResult : BaseResult
	{
		//预约id
		public string result { get; set; }
	}
}
