/*
 * notFound is true only when errcode equals "0" and no shopping card came back; a null or empty
 * errcode gives false.
 */
using System;
using lorverel.module.coupon;
using lorverel.module.shoppingcard;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class QueryShoppingCardByIdResult : BaseResult
	{
		public ShoppingCard result { get; set; }

		public bool notFound()
		{
			return !string.IsNullOrEmpty(errcode) && errcode.Equals("0") && result == null;
		}
	}
}
