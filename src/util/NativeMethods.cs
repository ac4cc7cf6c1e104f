/*
 * Declares the user32 SendInput, MapVirtualKey and VkKeyScan functions and the structures
 * SendInput takes. The structures are laid out to match the native INPUT record, so a keyboard
 * event can be passed by reference. The constants carry the Win32 values for the keyboard input
 * type, the extended-key, key-up and scan-code flags, and the virtual-key to scan-code mapping.
 */
using System;
using System.Runtime.InteropServices;

namespace lorverel.util
{
    /// <summary>
    /// user32 键盘输入接口，供 Keyboard 模拟按键
    /// </summary>
    internal static class NativeMethods
    {
        public const int INPUT_KEYBOARD = 1;
        public const int KEYEVENTF_EXTENDEDKEY = 0x0001;
        public const int KEYEVENTF_KEYUP = 0x0002;
        public const int KEYEVENTF_SCANCODE = 0x0008;
        public const int MAPVK_VK_TO_VSC = 0;

        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            public int type;
            /// <summary>
            /// With sequential layout the union follows type after the same alignment padding the
            /// native struct has, which is 8 bytes on 64-bit, where IntPtr is 8 bytes.
            /// </summary>
            public InputUnion union;
        }

        /// <summary>
        /// 与 Win32 的 INPUT 联合体同大小（含最大的 MOUSEINPUT），SendInput 按此校验 cbSize
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion
        {
            /// <summary>
            /// The mouse member is not used here. It makes the union as large as the native one, so
            /// the marshalled size of INPUT matches the cbSize that SendInput checks.
            /// </summary>
            [FieldOffset(0)] public MOUSEINPUT mouseInput;
            [FieldOffset(0)] public KEYBDINPUT keyboardInput;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            public short wVk;
            public short wScan;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SendInput(int nInputs, ref INPUT pInputs, int cbSize);

        [DllImport("user32.dll")]
        public static extern int MapVirtualKey(int uCode, int uMapType);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern short VkKeyScan(char ch);
    }
}
