/*
 * Writes ticket bytes to a named serial port at 8N1. The baud rate comes from device settings at
 * construction, with 9600 as the fallback, and text is encoded with Global.TICKET_ENCODING first.
 */
using System;
using System.IO.Ports;
using lorverel.global;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.printer.writer
{
    public class SerPrinterWriter : PrinterWriter
    {
        /// <summary>
        /// Holds the baud rate, not a port number. PortName selects the port.
        /// </summary>
        private int Port = 9600;
        private string PortName;

        public SerPrinterWriter(string portName)
        {
            try
            {
                // Read once here, so a setting changed later is not seen by this instance. If
                // reading it throws, 9600 is used.
                this.Port = GlobalSetting.Get().DeviceSetting.SerPrinterPort;
            }catch(Exception ex)
            {
                this.Port = 9600;
            }
            
            this.PortName = portName;
        }
        public bool Write(string formatText)
        {
            return Write(Global.TICKET_ENCODING.GetBytes(formatText));
        }

        /// <summary>
        /// Opens the port at 8N1, writes all bytes and always closes. Errors are logged and false is
        /// returned.
        /// </summary>
        public bool Write(byte[] bytes)
        {
            // A new SerialPort is built for each write using the stored name and baud rate.
            SerialPort serialPort = new SerialPort
            {
                PortName = PortName,
                BaudRate = Port,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };
            try
            {
                serialPort.Open();
                serialPort.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                LogHelper.Error("串口打印机打印失败" + e.Message);
                return false;
            }
            finally
            {
                serialPort.Close();
            }

            return true;
        }

        
    }
}
