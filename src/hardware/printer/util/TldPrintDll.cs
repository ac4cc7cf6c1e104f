using System;
using System.Runtime.InteropServices;
using lorverel.global;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 托利多一体秤内置打印机
    ///
    /// P/Invoke bindings for the printer driver beside the scale driver in extend/scale (stdcall,
    /// ANSI). Print prints a whole plain-text ticket on paper of the given spec and throws when
    /// the printer cannot be opened or the text is refused.
    /// </summary>
    public class TldPrintDll
    {
        private const string DLL_PATH = @"extend/scale/pos_prn_dll.dll";

        private static readonly object sLock = new object();

        /// <summary>
        /// paperWidth is the paper width in millimetres (58 or 80); 0 means opened.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "open_printer")]
        public static extern int open_printer(int paperWidth);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "print_data")]
        public static extern int print_data(byte[] data, int length);

        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "close_printer")]
        public static extern int close_printer();

        /// <summary>
        /// 打印文本小票
        /// </summary>
        public static void Print(string text, string spe)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (sLock)
            {
                int paperWidth = "80mm".Equals(spe) ? 80 : 58;
                if (open_printer(paperWidth) != 0)
                    throw new Exception("托利多打印机打开失败");
                try
                {
                    byte[] data = Global.TICKET_ENCODING.GetBytes(text);
                    if (print_data(data, data.Length) != 0)
                        throw new Exception("托利多打印机打印失败");
                }
                finally
                {
                    close_printer();
                }
            }
        }
    }
}
