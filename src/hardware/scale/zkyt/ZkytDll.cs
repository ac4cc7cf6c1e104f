/*
 * Declares exports of the native scale library loaded from extend/zkyt, in paired plain and
 * _stdcall variants, with default marshalling (ANSI strings, platform calling convention).
 * ZkytScale uses the _stdcall forms for open, close, zero, tare, cash drawer and reading;
 * read_standard_stdcall fills its StringBuilder with weight text and returns 240 on a good read.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace lorverel.hardware.scale.zkyt
{
    public class ZKYTDll
    {
        private const string DLL_PATH = @"extend/zkyt/WintecScale.dll";

        [DllImport(DLL_PATH, EntryPoint = "OpenADCom")]
        public static extern bool OpenADCom(string port, string baud);

        [DllImport(DLL_PATH, EntryPoint = "OpenADCom_stdcall")]
        public static extern bool OpenADCom_stdcall(int port, int baud);

        [DllImport(DLL_PATH, EntryPoint = "CloseADCom")]
        public static extern void CloseADCom();

        [DllImport(DLL_PATH, EntryPoint = "CloseADCom_stdcall")]
        public static extern void CloseADCom_stdcall();

        [DllImport(DLL_PATH, EntryPoint = "send_zero")]
        public static extern int send_zero();

        [DllImport(DLL_PATH, EntryPoint = "send_zero_stdcall")]
        public static extern int send_zero_stdcall();

        [DllImport(DLL_PATH, EntryPoint = "read_standard")]
        public static extern int read_standard(StringBuilder buf);

        [DllImport(DLL_PATH, EntryPoint = "read_standard_stdcall")]
        public static extern int read_standard_stdcall(StringBuilder buf);

        [DllImport(DLL_PATH, EntryPoint = "send_tare_stdcall")]
        public static extern int send_tare_stdcall(StringBuilder buf);

        [DllImport(DLL_PATH, EntryPoint = "clear_tare_stdcall")]
        public static extern int clear_tare_stdcall(StringBuilder buf);

        [DllImport(DLL_PATH, EntryPoint = "OpenCashDrawerEx")]
        public static extern int OpenCashDrawerEx();

        [DllImport(DLL_PATH, EntryPoint = "OpenCashDrawerEx_stdcall")]
        public static extern int OpenCashDrawerEx_stdcall();

    }
}
