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
    /// Prints a store order on every configured printer, or through a scale brand's library when
    /// one is configured.
    /// </summary>
    public class PrintTicketByOrderTask : PrintTask
    {
        public Order mOrder;

        public PrintTicketByOrderTask(Order mOrder)
        {
            this.mOrder = mOrder;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            var taskResult = new PrintTaskResult {Succeed = true};
            // The plain-text ticket is built once and logged before printing; the scale libraries
            // print this text instead of the printer-specific layout.
            var ticket = TicketFormat.Format(mOrder);
            LogHelper.Ticket(ticket);
            foreach (var printer in printerList)
            {
                // The printer-specific layout is built for every printer, even when a scale
                // library prints instead.
                var formatData = TicketFormatV2.Format(mOrder, printer);
                var writeBytes = PrintDataConverter.Get().Convert(formatData, printer);

                //初始化打印机驱动
                PrinterWriter pw = null;
                // Unmatched type labels leave pw null, which is rejected even for scale brands
                // that do not use it.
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
                    if (pw == null) throw new Exception("不支持的打印机类型：" + printer.type);

                    // Brand names must match exactly; any other value, including empty, writes the
                    // converted bytes to the printer.
                    switch (GlobalSetting.Get().DeviceSetting.ScaleBrand)
                    {
                        case "托利多":
                            // Scale paths leave the result unchanged, so with these brands it
                            // stays at its initial true unless an exception occurs.
                            TldPrintDll.Print(ticket, printer.spe);
                            break;
                        case "中科英泰":
                            ZkytPrintDll.ZkytPrint(ticket);
                            break;
                        default:
                            taskResult.Succeed = pw.Write(writeBytes);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    // Errors are caught per printer so remaining printers still print.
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
