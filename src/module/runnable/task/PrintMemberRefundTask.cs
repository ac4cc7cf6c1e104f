using System;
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
    /// Prints a member refund slip from a parameter map on every configured printer.
    /// </summary>
    public class PrintMemberRefundTask : PrintTask
    {
        public ParamsMap mMap;

        public PrintMemberRefundTask(ParamsMap map)
        {
            mMap = map;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            // An empty printer list returns success; otherwise the last printer's outcome
            // overwrites earlier ones.
            var taskResult = new PrintTaskResult {Succeed = true};
            foreach (var printer in printerList)
            {
                // Formatted per printer because the layout depends on that printer's settings.
                var formatData = TicketFormatV2.Format(mMap, printer);
                var writeBytes = PrintDataConverter.Get().Convert(formatData, printer);
                PrinterWriter pw = null;
                // Unmatched type labels leave pw null, which the try block turns into an
                // unsupported-type error.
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
                    // Kept inside the try so the error is shown to the user and logged rather than
                    // propagated.
                    if (pw == null) throw new Exception("不支持的打印机类型：" + printer.type);

                    //连接打印机
                    taskResult.Succeed = pw.Write(writeBytes);
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    // One failing printer does not stop printing on the rest.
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
