/*
 * Shopping-card payment reply whose result carries a number and a list of ShoppingCard entries.
 */
using System.Collections.Generic;
using lorverel.module.coupon;
using lorverel.module.shoppingcard;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class ShoppingCardPayResult : BaseResult
	{
		public Result result { get; set; }

		public class Result
		{
			public string no { get; set; }
			public List<ShoppingCard> info { get; set; }
		}
	}
}
