using System;
using System.Runtime.InteropServices;
using lorverel.global;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 中科英泰一体秤内置打印机
    ///
    /// P/Invoke bindings for the printer driver shipped beside the scale driver in extend/zkyt
    /// (stdcall, GBK text). ZkytPrint prints a whole plain-text ticket and throws when the printer
    /// cannot be opened or the text is refused.
    /// </summary>
    public class ZkytPrintDll
    {
        private const string DLL_PATH = @"extend/zkyt/WintecPrinter.dll";

        private static readonly object sLock = new object();

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, EntryPoint = "OpenPrinter_stdcall")]
        public static extern int OpenPrinter_stdcall();

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, EntryPoint = "PrintString_stdcall")]
        public static extern int PrintString_stdcall(byte[] text);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, EntryPoint = "ClosePrinter_stdcall")]
        public static extern void ClosePrinter_stdcall();

        /// <summary>
        /// 打印文本小票
        /// </summary>
        public static void ZkytPrint(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (sLock)
            {
                if (OpenPrinter_stdcall() != 0)
                    throw new Exception("中科英泰打印机打开失败");
                try
                {
                    // The driver reads a zero-terminated GBK string.
                    byte[] body = Global.TICKET_ENCODING.GetBytes(text);
                    byte[] buf = new byte[body.Length + 1];
                    Array.Copy(body, buf, body.Length);
                    if (PrintString_stdcall(buf) != 0)
                        throw new Exception("中科英泰打印机打印失败");
                }
                finally
                {
                    ClosePrinter_stdcall();
                }
            }
        }
    }
}
