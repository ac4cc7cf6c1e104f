/*
 * Binds the exports of a native scale library that opens the serial port itself and answers
 * weight, stability, zero and tare requests. The class holds no state, and because no calling
 * convention is given, the platform default applies.
 */
using System;
using System.Runtime.InteropServices;

namespace lorverel.hardware.scale.qhV2 {
    /// <summary>
    /// GetStringWeight returns a pointer to native text, which NewQhScale reads with
    /// Marshal.PtrToStringAnsi. CloseScale's Boolean return is marshalled as a 4-byte Win32 BOOL by
    /// default.
    /// </summary>
    public class QhDllV2 {
        private const String DllPath = @"extend\scale\ScaleLib.dll";
        //打开串口
        [DllImport(DllPath, EntryPoint = "OpenPort")]
        public static extern Int32 OpenPort(Int32 port, Int32 buadrate);
        // 置零
        [DllImport(DllPath, EntryPoint = "Zero")]
        public static extern Int32 Zero();
        // 强制置零
        [DllImport(DllPath, EntryPoint = "ForceZero")]
        public static extern Int32 ForceZero();
        // 皮重清除
        [DllImport(DllPath, EntryPoint = "Tare")]
        public static extern Int32 Tare();

        // 获取称量定点字符串
        [DllImport(DllPath, EntryPoint = "GetStringWeight")]
        public static extern IntPtr GetStringWeight();
        // 获取皮重
        [DllImport(DllPath, EntryPoint = "GetTareValue")]
        public static extern IntPtr GetTareValue();
        //是否稳定
        [DllImport(DllPath, EntryPoint = "IsStable")]
        public static extern Int32 IsStable();
        //关闭串口
        [DllImport(DllPath, EntryPoint = "CloseScale")]
        public static extern Boolean CloseScale();

    }
}
