/*
 * Binds the StdCall, ANSI exports of the native library used by TldScale, resolved relative to the
 * working directory. TldScale calls read_baseinfo once when opening, read_standard_stdcall on
 * every poll, and send_zero and send_tare for commands; each byte[] argument is a caller-allocated
 * buffer the native side fills.
 */
using System.Runtime.InteropServices;

namespace lorverel.hardware.scale.tld
{
    public class TldDll
    {

        private const string DLL_PATH = @"extend/scale/pos_ad_dll.dll";

        /// <summary>
        /// TldScale treats 240 as a good reading, with a status byte at index 0 and weight text
        /// from index 1, and -2 and -1 as over- and under-load.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "read_standard_stdcall")]
        public static extern int read_standard_stdcall(byte[] str);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "read_baseinfo")]
        public static extern int read_baseinfo(byte[] str);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "read_standard")]
        public static extern int read_standard(byte[] buf);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "send_zero")]
        public static extern int send_zero();

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "send_tare")]
        public static extern int send_tare(byte[] buf );

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "send_pre_tare")]
        public static extern int send_pre_tare(byte[] buf);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "set_tare_bykey")]
        public static extern int set_tare_bykey(byte[] buf);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "clear_tare")]
        public static extern int clear_tare(byte[] buf );

    }
}
