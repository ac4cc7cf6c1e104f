/*
 * Refund reply carrying the refund number and a nested result, plus TQResult, a separate holder
 * for three order and refund numbers.
 */
using lorverel.module.coupon;
using lorverel.module.member.model;
using lorverel.module.shoppingcard;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class RefundResult : BaseResult
	{
		public string refund_no { get; set; }
		public Result result { get; set; }
	}

	public class TQResult
	{
		public string no { get; set; }
		public string refund_no { get; set; }
		public string refund_order_no { get; set; }
	}
}
