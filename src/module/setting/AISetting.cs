using lorverel.module.setting.model;

namespace lorverel.module.setting
{
	public class AISetting : BaseSetting<AISettingModel>
	{
		/// <summary>
		/// Each setter saves the whole AI model locally right after the change.
		/// </summary>
		public bool SetOpenAI { get => GetModel().qt_open_ai_scale; set { GetModel().qt_open_ai_scale = value; Save2Local(); } }
		public bool IsReportAIProName { get => GetModel().is_report_ai_pro_name; set { GetModel().is_report_ai_pro_name = value; Save2Local(); } }
		public override string LocalDataKey()
		{
			return "SETTING_AI";
		}
	}
}
