/*
 * Three toggles over a ThirdPartySettingModel; each setter writes its field and calls Save2Local
 * right away.
 */
using lorverel.module.setting.model;

namespace lorverel.module.setting
{
	public class ThirdPartySetting : BaseSetting<ThirdPartySettingModel>
	{
		public bool IsAutoAcceptOrder { get => GetModel().is_auto_accept_order; set { GetModel().is_auto_accept_order = value; Save2Local(); } }
		/// <summary>
		/// Backs onto is_auto_sync_stock.
		/// </summary>
		public bool ISAutoSyncStock { get => GetModel().is_auto_sync_stock; set { GetModel().is_auto_sync_stock = value; Save2Local(); } }
		public bool IsAutoSyncPrice { get => GetModel().is_auto_sync_price; set { GetModel().is_auto_sync_price = value; Save2Local(); } }
		public override string LocalDataKey()
		{
			return "SETTING_THIRD_PARTY";
		}
	}
}
