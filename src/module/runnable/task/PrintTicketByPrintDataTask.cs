using System;
using System.Collections.Generic;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.util;
using lorverel.hardware.printer.writer;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;
using lorverel.view;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Prints a prepared line list on every configured printer, optionally adding a centred reprint
    /// header.
    /// </summary>
    public class PrintTicketByPrintDataTask : PrintTask
    {
        private readonly List<string[]> mPrintData;
        /// <summary>
        /// Public field so callers can request the reprint header before running the task.
        /// </summary>
        public bool mIsReprint = false;

        public PrintTicketByPrintDataTask(List<string[]> pd)
        {
            mPrintData = pd;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            // Starts false, so an empty printer list reports failure; the last printer's outcome
            // is the one returned.
            var taskResult = new PrintTaskResult {Succeed = false};
            foreach (var printer in printerList)
            {
                // Copied per printer so later per-printer changes never alter the caller's list.
                var formatData = new List<string[]>(mPrintData);
                if (mIsReprint)
                {
                    var pd = new PrintData();
                    // The header is centred using this printer's settings, so it is built inside
                    // the loop, ahead of the original lines.
                    pd.Center("重打单", printer.spe);
                    pd.AddRange(mPrintData);
                    formatData = pd.getPrintData();
                }

                var writeBytes = PrintDataConverter.Get().Convert(formatData, printer);

                //初始化打印机驱动
                PrinterWriter pw = null;
                // Type labels must match exactly; others leave pw null and are reported as
                // unsupported.
                switch (printer.type)
                {
                    case "usb打印机":
                        var usbPrinterName = GlobalSetting.Get().DeviceSetting.UsbPrinterName;
                        pw = new UsbPrinterWriter(usbPrinterName);
                        break;
                    case "并口打印机":
                        var ltpPrintPort = GlobalSetting.Get().DeviceSetting.PrinterDevicePort;
                        pw = new LtpPrinterWriter(ltpPrintPort);
                        break;
                    case "网络打印机":
                        var ip = GlobalSetting.Get().DeviceSetting.NetPrinterIp;
                        var port = GlobalSetting.Get().DeviceSetting.NetPrinterPort;
                        pw = new NetPrinterWriter(ip, port);
                        break;
                    case "串口打印机":
                        var serProtName = GlobalSetting.Get().DeviceSetting.PrinterDevicePort;
                        pw = new SerPrinterWriter(serProtName);
                        break;
                }

                try
                {
                    // Thrown inside the try so it is toasted globally and logged like a write
                    // failure.
                    if (pw == null) throw new Exception("不支持的打印机类型：" + printer.type);

                    //连接打印机
                    taskResult.Succeed = pw.Write(writeBytes);
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    // One printer's failure does not stop printing on the rest.
                    taskResult.Succeed = false;
                }
            }

            return taskResult;
        }

        private void PrintErr(string msg)
        {
            RunOnUIThread(() => { Toast.WaringGlobal(msg); });
        }
    }
}
