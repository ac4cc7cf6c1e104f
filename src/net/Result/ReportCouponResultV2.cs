/*
 * Coupon report reply: result.couponList holds each coupon's number, name, description, link and
 * bottom text in the nested Result and Coup classes.
 */
using System.Collections.Generic;

namespace lorverel.net.result
{
	public class ReportCouponResultV2 : lorverel.net.Result.BaseResult
	{
		public Result result { get; set; }
		public class Result
		{
			public List<Coup> couponList { get; set; }
		}
		public class Coup
		{
			public string remark { get; set; }//优惠券描述
			public string name { get; set; }//优惠券名称
			public string url { get; set; }
			public string bottom_text { get; set; }
			public string no { get; set; }
		}
	}
}
