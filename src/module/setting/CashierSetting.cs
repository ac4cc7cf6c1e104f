/*
 * Stores cashier options through BaseSetting under one storage key. Every getter reads from a
 * model that is loaded the first time it is needed and then kept on this instance. Every setter
 * changes one field and then writes the whole model back. Setting several options therefore causes
 * one full save per option. A value set here is seen by later getters on the same object without
 * reading storage again.
 */
using lorverel.module.setting.model;

namespace lorverel.module.setting
{
	public class CashierSetting : BaseSetting<CashierSettingModel>
	{
		/// <summary>
		/// Each setter saves the whole cashier model locally right after the change.
		/// </summary>
		public string DefPay { get => GetModel().def_pay; set { GetModel().def_pay = value; Save2Local(); } }
		public bool WalletPayAfterLogin { get => GetModel().wallet_pay_after_login; set { GetModel().wallet_pay_after_login = value; Save2Local(); } }
		public bool WalletPayNoEnough { get => GetModel().wallet_pay_no_enough; set { GetModel().wallet_pay_no_enough = value; Save2Local(); } }
		public bool OpenNewProductFastCreat { get => GetModel().open_new_product_fast_creat; set { GetModel().open_new_product_fast_creat = value; Save2Local(); } }
		public bool FreshVersionsOnlySearch { get => GetModel().fresh_version_only_search; set { GetModel().fresh_version_only_search = value; Save2Local(); } }
		public bool WeightProIsAllowNoNumAdd { get => GetModel().weight_pro_is_allow_no_num_add; set { GetModel().weight_pro_is_allow_no_num_add = value; Save2Local(); } }
		public bool ShoppingCardProIsOverlay { get => GetModel().shopping_card_pro_is_overlay; set { GetModel().shopping_card_pro_is_overlay = value; Save2Local(); } }
		public bool IsVoiceBoradcast { get => GetModel().is_voice_boradcast; set { GetModel().is_voice_boradcast = value; Save2Local(); } }
		public bool OrderFinishCloseDetial { get => GetModel().order_finish_close_detial; set { GetModel().order_finish_close_detial = value; Save2Local(); } }
		public bool IsShowMemberCardNo { get => GetModel().is_show_member_card_no; set { GetModel().is_show_member_card_no = value; Save2Local(); } }
		public bool NotCashPayOpenCashBox { get => GetModel().not_cash_pay_open_cash_box; set { GetModel().not_cash_pay_open_cash_box = value; Save2Local(); } }
		public bool DirectPayAfterCaughtCode { get => GetModel().direct_pay_after_caught_code; set { GetModel().direct_pay_after_caught_code = value; Save2Local(); } }
		public bool AutoEraseEnable { get => GetModel().auto_erase_enable; set { GetModel().auto_erase_enable = value; Save2Local(); } }
		public bool EraseOnlyCash { get => GetModel().erase_only_cash; set { GetModel().erase_only_cash = value; Save2Local(); } }
		public bool EraseRound { get => GetModel().erase_round; set { GetModel().erase_round = value; Save2Local(); } }
		/// <summary>
		/// A plain int with no range check in this class. Whatever the caller sets is stored as
		/// given.
		/// </summary>
		public int EraseUnit { get => GetModel().erase_unit; set { GetModel().erase_unit = value; Save2Local(); } }
		public bool EraseAfterDiscount { get => GetModel().erase_after_discount; set { GetModel().erase_after_discount = value; Save2Local(); } }
		public bool IsShoppingcartAutopay { get => GetModel().is_shoppingcart_autopay; set { GetModel().is_shoppingcart_autopay = value; Save2Local(); } }
		/// <summary>
		/// Stored settings are found only under this exact key. With a different key, GetModel
		/// finds nothing and starts from a new model with its defaults.
		/// </summary>
		public override string LocalDataKey()
		{
			return "SETTING_CASHIER";
		}
	}
}
