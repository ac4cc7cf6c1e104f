using System;
using System.Text;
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
    /// Prints preformatted text on each printer, adding feed lines and a paper cut from device
    /// settings.
    /// </summary>
    public class PrintTicketByFormatTextTask : PrintTask
    {
        private string mFormatText;
        private bool mIsReprint;

        public PrintTicketByFormatTextTask(string formatText)
        {
            mFormatText = formatText;
        }

        protected override PrintTaskResult Go()
        {
            var printerList = GetPrinterList();
            // Starts false, so an empty printer list reports failure; the last printer's result
            // overwrites earlier ones.
            var taskResult = new PrintTaskResult {Succeed = false};
            foreach (var printer in printerList)
            {
                var formatText = mFormatText;
                // mIsReprint is never set in this class, so the reprint header only appears if it
                // is changed elsewhere.
                if (mIsReprint)
                {
                    // The header is centred to this printer's width, which is why the text is
                    // rebuilt inside the loop.
                    var u = new TextFormatUtil(printer.spe);
                    var sb = new StringBuilder();
                    // Falls back to an empty line if centring returns null, so the body still
                    // prints.
                    sb.AppendLine(u.Center("重打单") ?? "");
                    sb.Append(formatText);
                    formatText = sb.ToString();
                }
                // Unknown type labels leave pw null, and the check below rejects them even when
                // the scale path would not use pw.
                PrinterWriter pw = null;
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
                        throw new Exception("不支持的打印机类型：" + printer.type);
                    }

                    // Order matters: body first, then extra feed lines, then the cut, so the cut
                    // falls after the blank lines.
                    var printData = new PrintData();
                    //打印主体内容
                    printData.print(formatText);

                    //额外空行
                    var extraLine = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount;
                    // Zero or negative counts add no feed lines.
                    if (extraLine > 0) printData.feedLine(extraLine);

                    //是否切纸
                    if (GlobalSetting.Get().DeviceSetting.CutPaper) printData.paperCut();
                    // This scale brand prints the plain text through its own library, skipping the
                    // feed and cut commands, and counts as succeeded unless it throws.
                    if (GlobalSetting.Get().DeviceSetting.ScaleBrand.Equals("托利多"))
                    {
                        TldPrintDll.Print(formatText, printer.spe);
                        taskResult.Succeed = true;
                    }
                    else
                    {
                        // Only this path writes the built commands, with feed and cut, to the
                        // device.
                        var writeBytes = PrintDataConverter.Get().Convert(printData.getPrintData(), printer);
                        taskResult.Succeed = pw.Write(writeBytes);
                    }
                }
                catch (Exception ex)
                {
                    PrintErr(ex.Message);
                    LogHelper.Warn("打印失败：" + ex.Message);
                    taskResult.Succeed = false;
                }
            }

            return taskResult;
        }
    }
}
