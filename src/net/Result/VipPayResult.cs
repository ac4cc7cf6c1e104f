/*
 * VIP payment reply that adds only the pay number.
 */
using System;
using lorverel.module.coupon;
using lorverel.net.Result;
using lorverel.view;

namespace lorverel.net.result
{
	public class VipPayResult : BaseResult
	{
		public String pay_no { get; set; }
	}
}
