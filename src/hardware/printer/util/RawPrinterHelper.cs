/*
 * Sends a byte array to a Windows printer by name through the spooler as one RAW document of one
 * page, so ESC/POS commands pass without driver rendering. SendByteData copies the managed bytes
 * into unmanaged memory, hands them to SendBytesToPrinter and frees them afterwards; OpenCashBox
 * sends the drawer-kick command the same way. Failures are logged with the printer name and the
 * Win32 error code, and are reported to the caller as false.
 */
using System;
using System.Runtime.InteropServices;
using lorverel.util;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 直接向 Windows 打印机（按名称）发送原始字节
    ///
    /// Uses the spooler (winspool.drv) with the RAW data type, so ESC/POS commands reach the
    /// printer unchanged.
    /// </summary>
    public class RawPrinterHelper
    {
        /// <summary>
        /// Matches the Unicode DOC_INFO_1 layout field for field; a null pOutputFile sends the job
        /// to the printer itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DOCINFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        /// <summary>
        /// SetLastError lets a failure's code be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFO di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// 发送字节到打印机，返回是否全部写入
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, IntPtr pBytes, int count)
        {
            bool success = false;
            var di = new DOCINFO { pDocName = "lorverel ticket", pDataType = "RAW" };
            // Each closing call runs only if its opening call succeeded, so the handle, document
            // and page are closed in reverse order of opening.
            if (OpenPrinter(printerName.Normalize(), out IntPtr hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // Success needs both a true return and every byte written; a partial write
                        // counts as failure.
                        success = WritePrinter(hPrinter, pBytes, count, out int written) && written == count;
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            if (!success)
            {
                LogHelper.Warn("USB打印机写入失败：" + printerName + "，错误码：" + Marshal.GetLastWin32Error());
            }
            return success;
        }

        public static bool SendByteData(string printerName, byte[] bytes)
        {
            // The finally block frees the unmanaged copy whether the send returns or throws.
            IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);
                return SendBytesToPrinter(printerName, pUnmanagedBytes, bytes.Length);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pUnmanagedBytes);
            }
        }

        /// <summary>
        /// 通过打印机的钱箱口打开钱箱（ESC p）
        /// </summary>
        public static bool OpenCashBox(string printerName)
        {
            // ESC p on drawer pin 2 (m = 0), with pulse on and off times of 128 units of 2 ms
            // each.
            return SendByteData(printerName, new byte[] { 27, 112, 0, 128, 128 });
        }
    }
}
