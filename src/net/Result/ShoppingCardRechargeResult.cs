/*
 * NeedQuery is true when a non-empty cz_query_no came back, and IsSucceed requires the base
 * success check plus a present cz_info recharge order.
 */
using lorverel.module.shoppingcard;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class ShoppingCardRechargeResult : BaseResult
	{
		public Result result { get; set; }

		public override bool NeedQuery()
		{
			return result != null && !string.IsNullOrEmpty(result.cz_query_no);
		}

		public override bool IsSucceed()
		{
			return base.IsSucceed() && result != null && result.cz_info != null;
		}

		public class Result
		{
			public ShoppingCardRechargeOrder cz_info { get; set; }
			public string cz_query_no { get; set; }
		}
	}
}
