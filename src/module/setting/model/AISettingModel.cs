/*
 * Two boolean options, both initialised to false.
 */
namespace lorverel.module.setting.model
{
	public class AISettingModel
	{
		public bool qt_open_ai_scale { get; set; } = false;
		public bool is_report_ai_pro_name { get; set; } = false;
	}
}
