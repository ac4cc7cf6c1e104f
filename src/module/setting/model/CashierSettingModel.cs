/*
 * Default cashier options. The constructor replaces the automatic erase defaults from the shop's
 * config list when that config turns the feature on, and every other field keeps its initializer
 * value.
 */
using lorverel.module.shop;
using lorverel.util;

namespace lorverel.module.setting.model
{
	public class CashierSettingModel
	{
		public string def_pay { get; set; } = "现金支付";
		public bool wallet_pay_after_login { get; set; } = true;
		public bool wallet_pay_no_enough { get; set; } = false;
		public bool open_new_product_fast_creat { get; set; } = true;
		public bool fresh_version_only_search { get; set; } = true;
		public bool weight_pro_is_allow_no_num_add { get; set; } = true;
		public bool shopping_card_pro_is_overlay { get; set; } = true;
		public bool is_voice_boradcast { get; set; } = true;
		public bool order_finish_close_detial { get; set; } = false;
		public bool is_show_member_card_no { get; set; } = false;
		public bool not_cash_pay_open_cash_box { get; set; } = false;
		public bool direct_pay_after_caught_code { get; set; } = true;
		public bool auto_erase_enable { get; set; } = false;
		public bool erase_only_cash { get; set; } = true;
		public bool erase_round { get; set; } = false;
		public int erase_unit { get; set; } = 0;
		public bool erase_after_discount { get; set; } = false;
		public bool is_shoppingcart_autopay {set;get;} = true;

		public CashierSettingModel()
		{
			var sc = ShopConfigUtils.Get().GetShopConfigList();
			// With no config, or with the zeroing flag not set to the expected value, all defaults
			// stand.
			if (sc == null) return;
			if (!TextUtils.Equals(sc.automatic_zeroing, "是")) return;
			auto_erase_enable = true;
			var unit = 0;
			// A missing unit falls back to a string that matches no case below, so unit stays 0,
			// the same value as the first case.
			var unitStr = sc.automatic_zeroing_unit ?? "抹掉角以下的金额";
			switch (unitStr)
			{
				case "分":
					unit = 0;
					break;
				case "角":
					unit = 1;
					break;
				case "元":
					unit = 2;
					break;
			}
			erase_unit = unit;
			var checkedList = sc.automatic_zeroing_checked ?? "";
			// erase_only_cash already defaults to true, so this check changes nothing; the options
			// below are only switched on, never off.
			if (checkedList.Contains("现金支付才自动抹零"))
			{
				erase_only_cash = true;
			}
			if (checkedList.Contains("打折后才抹零"))
			{
				erase_after_discount = true;
			}
			if (checkedList.Contains("四舍五入后抹零"))
			{
				erase_round = true;
			}
		}
	}
}
