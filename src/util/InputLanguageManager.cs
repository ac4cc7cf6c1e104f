/*
 * Switches the Windows default input language to US English through SystemParametersInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace lorverel.util
{
    public class InputLanguageManager
    {
        public const uint SPI_SETDEFAULTINPUTLANG = 0x005A; // 设置默认输入语言
        public const uint SPIF_UPDATEINIFILE = 0x0001;
        public const uint SPIF_SENDCHANGE = 0x0002;
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, ref UInt32 pvParam, UInt32 fWinIni);

        //设置输入法为英文美式
        public static void SetEnglishInputLanguage()
        {
            uint langId = 0x04090409; // 英文美式 键盘布局
            // The flags write the setting to the user profile and broadcast the change to running
            // windows; the returned success value is not checked.
            SystemParametersInfo(SPI_SETDEFAULTINPUTLANG, 0, ref langId, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }
    }
}
