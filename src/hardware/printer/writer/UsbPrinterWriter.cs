/*
 * Sends ticket bytes to a printer by name through RawPrinterHelper.SendByteData and returns its
 * result.
 */
using System;
using lorverel.global;
using lorverel.hardware.printer.util;
using lorverel.util;

namespace lorverel.hardware.printer.writer
{
    public class UsbPrinterWriter : PrinterWriter
    {
        private string name;
        public UsbPrinterWriter(string name)
        {
            this.name = name;
        }
        public bool Write(string text)
        {
            return Write(Global.TICKET_ENCODING.GetBytes(text));
        }

        public bool Write(byte[] bytes)
        {
            // An empty name throws instead of returning false.
            if (name.IsEmpty())
            {
                throw new Exception("USB打印机名称不能为空");
            }
            return RawPrinterHelper.SendByteData(name, bytes);
        }
    }
}
