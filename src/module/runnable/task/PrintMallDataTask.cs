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
    /// Prints a third-party or delivery order once on every configured printer, building the byte
    /// stream per printer because format and conversion depend on that printer.
    /// </summary>
    public class PrintMallDataTask : PrintTask
    {
        public ThirdOrDelivery mOrder;

        public PrintMallDataTask(ThirdOrDelivery mOrder)
        {
            this.mOrder = mOrder;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            // Starts true so an empty printer list reports success; afterwards each printer
            // overwrites it, so the result reflects only the last printer tried.
            var taskResult = new PrintTaskResult {Succeed = true};
            foreach (var printer in printerList)
            {
                //转换成独立指令
                var formatData = SuspenseOrderPrintData.Format(mOrder, printer);
                // Conversion runs before the writer is chosen, so an unsupported printer type
                // still pays for formatting.
                var writeBytes = PrintDataConverter.Get().Convert(formatData, printer);

                //初始化打印机驱动
                PrinterWriter pw = null;
                // Printer type strings must match these labels exactly; any other value leaves pw
                // null and is reported as unsupported below.
                switch (printer.type)
                {
                    case "usb打印机":
                        var usbPrinterName = GlobalSetting.Get().DeviceSetting.UsbPrinterName;
                        pw = new UsbPrinterWriter(usbPrinterName);
                        break;
                    case "并口打印机":
                        // Parallel and serial printers share the same port setting, so only one of
                        // them can be configured at a time.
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
                        // Thrown inside the try so an unsupported type is toasted and logged like
                        // a write failure instead of aborting the loop.
                        throw new Exception("不支持的打印机类型：" + printer.type);
                    }

                    //连接打印机
                    taskResult.Succeed = pw.Write(writeBytes);
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    // Failure on one printer does not stop the others; the loop continues with the
                    // next printer.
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
