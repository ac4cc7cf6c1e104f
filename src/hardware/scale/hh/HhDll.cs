/*
 * Declares the stdcall, ANSI-string P/Invoke entry points of the native Pos_hh_ad_dll library,
 * through which HhScale reads, tares and zeroes the scale.
 */
using System.Runtime.InteropServices;

namespace lorverel.hardware.scale.hh
{
    public class HhDll
    {
        private const string DLL_PATH = "extend/scale/Pos_hh_ad_dll.dll";
        [DllImport(DLL_PATH, EntryPoint = "read_baseinfo", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int read_baseinfo(byte[] str); 

        /// <summary>
        /// Fills the caller's buffer with one reading. HhScale passes 32 bytes and treats 0xF0 as
        /// success, and -2 and -1 as overload and underload.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "read_standard_stdcall", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int read_standard_stdcall(byte[] str); 



        [DllImport(DLL_PATH, EntryPoint = "send_plu_tare", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int send_plu_tare(byte[] str); 


        [DllImport(DLL_PATH, EntryPoint = "clear_tare", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int clear_tare(System.Text.StringBuilder buf); 


        [DllImport(DLL_PATH, EntryPoint = "send_zero", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int send_zero(); 
    }
}
