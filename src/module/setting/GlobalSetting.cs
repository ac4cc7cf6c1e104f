/*
 * Holds one instance each of the device, cashier, AI and third-party settings, each built on its
 * property's first access. SetEmpty drops the shared instance, so the next Get yields fresh
 * setting objects, while references taken earlier keep pointing at the old ones.
 */
namespace lorverel.module.setting
{
	public class GlobalSetting
	{
        private static GlobalSetting sInstance;

        private DeviceSetting _mDeviceSetting;
        private CashierSetting mCashierSetting;
        private AISetting _mAiSetting;
		private ThirdPartySetting _mThirdPartySetting;

		private GlobalSetting() { }

        public static GlobalSetting Get()
        {
            return sInstance ?? (sInstance = new GlobalSetting());
        }

        public static void SetEmpty()
        {
            sInstance = null;
        }

        public DeviceSetting DeviceSetting { get => _mDeviceSetting ?? (_mDeviceSetting = new DeviceSetting()); }
        public CashierSetting CashierSetting { get => mCashierSetting ?? (mCashierSetting = new CashierSetting()); }
        public AISetting AiSetting { get => _mAiSetting ?? (_mAiSetting = new AISetting()); }
		public ThirdPartySetting ThirdPartySetting { get => _mThirdPartySetting ?? (_mThirdPartySetting = new ThirdPartySetting()); }
    }
}
