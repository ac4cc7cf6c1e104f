/*
 * Sends ticket bytes to a parallel port through LPTControls, encoding text with
 * Global.TICKET_ENCODING. Write retries a failed write on fresh connections. It reports failure by
 * throwing and returns true otherwise.
 */
using System;
using System.Text;
using System.Threading;
using lorverel.global;
using lorverel.util;

namespace lorverel.hardware.printer.writer
{
    public class LtpPrinterWriter : PrinterWriter
    {
        private String port;
        public LtpPrinterWriter(String port)
        {
            this.port = port;
        }

        public bool Write(String formatText)
        {
            return Write(Global.TICKET_ENCODING.GetBytes(formatText));
        }

        public bool Write(byte[] bytes)
        {
            LPTControls control = new LPTControls(port);
            try
            {
                bool opened = control.Open();
                if (opened)
                {
                    // maxLoad counts retries. The loop stops once it exceeds 3, so there are at
                    // most 4 retries (5 write attempts), with a 100 ms pause after each failed
                    // retry.
                    int maxLoad = 0;
                    bool status = control.Write(bytes);
                    while (!status)
                    {
                        if (maxLoad > 3)
                        {
                            break;
                        }
                        // Only the first retry closes the original connection. Each retry then
                        // opens its own connection, without checking whether the open succeeded,
                        // and closes it straight after writing.
                        if (maxLoad == 0)
                            control.Close();
                        control = new LPTControls(port);
                        control.Open();
                        status = control.Write(bytes);
                        control.Close();
                        if (!status)
                            Thread.Sleep(100);
                        maxLoad++;
                    }
                    //如果没写成功抛出异常
                    if (!status)
                    {
                        // Thrown inside try, so the finally block still runs the close.
                        throw new Exception(" 打印失败，端口：" + port);
                    }
                }
                else
                {
                    throw new Exception(" 开启端口失败：" + port);
                }
            }
            finally
            {
                try
                {
                    // Close errors are logged so they do not replace the result or an exception
                    // already being thrown.
                    control.Close();
                }catch(Exception ex)
                {
                    LogHelper.Error(ex,"LtpCloseExp");
                }
               
            }
            return true;
        }
    }
}
