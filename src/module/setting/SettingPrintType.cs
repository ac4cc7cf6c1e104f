/*
 * Integer codes for the receipt printer's connection kind, stored as the print type setting. LPT,
 * 0, is the default.
 */
namespace lorverel.module.setting
{
    /// <summary>
    /// 小票打印机的连接方式(DeviceSetting.PrintType); 0 并口为默认
    /// </summary>
    public static class SettingPrintType
    {
        public const int LPT = 0;
        public const int USB = 1;
        public const int NET = 2;
        public const int SER = 3;
    }
}
