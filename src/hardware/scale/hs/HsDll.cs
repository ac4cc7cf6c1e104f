/*
 * Declares platform-invoke bindings to a native scale library that lives under extend/scale. Each
 * static extern maps one exported stdcall entry point. Every byte-array parameter is marshalled as
 * a pointer to the array's first element, so the native code can read or fill it. The class holds
 * no state and enforces no call order, so callers must size the buffers and interpret the int
 * results themselves. The library is loaded only when the first of these methods is called, so a
 * missing file shows up as a DllNotFoundException at that call and not at startup.
 */
using System.Runtime.InteropServices;

namespace lorverel.hardware.scale.hs {
    public class HsDll {

        /// <summary>
        /// Every binding below uses this one constant, so moving the library means changing only
        /// this value.
        /// </summary>
        private const string DLL_PATH = "extend/scale/pos_hs_dll.dll";

        //读取标准数据流命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "read_standard_stdcall")]
        public static extern int read_standard_stdcall([MarshalAs(UnmanagedType.LPArray)] byte[] str);

        //读取称量信息命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "read_baseinfo")]
        public static extern int read_baseinfo([MarshalAs(UnmanagedType.LPArray)] byte[] str);

        //读取标准数据流命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "read_standard")]
        public static extern int read_standard([MarshalAs(UnmanagedType.LPArray)] byte[] buf);

        //置零命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "send_zero")]
        public static extern int send_zero();

        //去皮命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "send_tare")]
        public static extern int send_tare([MarshalAs(UnmanagedType.LPArray)] byte[] buf);

        //预置去皮命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "send_pre_tare")]
        public static extern int send_pre_tare([MarshalAs(UnmanagedType.LPArray)] byte[] buf);

        //按键去皮命令
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "set_tare_bykey")]
        public static extern int set_tare_bykey([MarshalAs(UnmanagedType.LPArray)] byte[] buf);

        //打开钱箱
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "OpenCashDrawerEx")]
        public static extern int OpenCashDrawerEx();

        //清除皮重
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "clear_tare")]
        public static extern int clear_tare([MarshalAs(UnmanagedType.LPArray)] byte[] buf);
    }
}
