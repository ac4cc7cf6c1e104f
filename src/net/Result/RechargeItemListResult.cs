/*
 * Recharge options reply: result.data holds the RechargeItem list, each item described by id,
 * shop, prices and rule fields as text.
 */
using System.Collections.Generic;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class RechargeItemListResult : BaseResult
	{
		public Data result { get; set; }

		public RechargeItemListResult()
		{
		}
	}

	public class Data
	{
		public List<RechargeItem> data { get; set; }
	}

	public class RechargeItem
	{
		public string create_time { get; set; }

		public string id { get; set; }

		public string original_price { get; set; }

		public string price { get; set; }

		public string rule_coupon { get; set; }

		public string rule_end_time { get; set; }

		public string rule_name { get; set; }

		public string rule_remark { get; set; }

		public string rule_start_time { get; set; }

		public string shop_id { get; set; }

		/// <summary>
		/// Builds a display label from the two prices; price "100" and original_price "120" give
		/// 充值, 100, 实得, 120 on separate lines.
		/// </summary>
		public string UIShowRechargeRule
		{
			get
			{
				return "充值:\n" + price + "\n实得:\n" + original_price;
			}
		}
	}
}
