/*
 * Three flags, all false by default; ThirdPartySetting reads and writes them.
 */
namespace lorverel.module.setting.model
{
	public class ThirdPartySettingModel
	{
		public bool is_auto_accept_order { get; set; }
		public bool is_auto_sync_stock { get; set; }
		public bool is_auto_sync_price { get; set; }
	}
}
