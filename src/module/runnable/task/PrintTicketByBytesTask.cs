using System;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.writer;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;
using lorverel.view;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Sends the raw bytes unchanged to every configured printer, with no per-printer formatting.
    /// </summary>
    public class PrintTicketByBytesTask : PrintTask
    {
        private readonly byte[] bytes;

        public PrintTicketByBytesTask(byte[] bytes)
        {
            this.bytes = bytes;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            // Starts false, so an empty printer list reports failure, unlike the order tasks; the
            // last printer decides the outcome.
            var taskResult = new PrintTaskResult {Succeed = false};
            foreach (var printer in printerList)
            {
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
                    taskResult.Succeed = pw.Write(bytes);
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    // Failure is recorded but the loop continues to the next printer.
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
