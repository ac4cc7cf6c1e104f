using System;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.hardware.printer.util;
using lorverel.hardware.printer.writer;
using lorverel.module.order.model;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;
using lorverel.view;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Same flow as the delivery-order task, but for an online order; each printer gets its own
    /// formatted bytes.
    /// </summary>
    public class PrintMallDataTaskOnline : PrintTask
    {
        public OnlineOrder mOrder;

        public PrintMallDataTaskOnline(OnlineOrder mOrder)
        {
            this.mOrder = mOrder;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            // True on an empty printer list; each printer then overwrites it, so only the last
            // printer decides the returned outcome.
            var taskResult = new PrintTaskResult {Succeed = true};
            foreach (var printer in printerList)
            {
                //转换成独立指令
                var formatData = SuspenseOrderPrintData.Format(mOrder, printer);
                // Formatting happens before the printer type is checked, so unsupported types are
                // still converted first.
                var writeBytes = PrintDataConverter.Get().Convert(formatData, printer);

                //初始化打印机驱动
                PrinterWriter pw = null;
                // Type labels must match exactly; unknown types leave pw null and are reported
                // below as unsupported.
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
                    if (pw == null)
                    {
                        // Raised inside the try so it goes through the same toast, log and failure
                        // path as a write error.
                        throw new Exception("不支持的打印机类型：" + printer.type);
                    }

                    //连接打印机
                    taskResult.Succeed = pw.Write(writeBytes);
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    // Errors are caught per printer, so remaining printers are still attempted.
                    taskResult.Succeed = false;
                }
            }

            return taskResult;
        }

        private void PrintErr(string msg)
        {
            RunOnUIThread(() => { Toast.Waring(msg); });
        }
    }
}
