/*
 * Sends ticket bytes over a new TCP connection to the configured address and port for each call,
 * encoding text with Global.TICKET_ENCODING. The socket is disposed after sending.
 */
using System;
using System.Net;
using System.Net.Sockets;
using lorverel.global;
using lorverel.util;

namespace lorverel.hardware.printer.writer
{
    public class NetPrinterWriter : PrinterWriter
    {
        private string Ip;
        private int Port;
        public NetPrinterWriter(String ip, int port)
        {
            this.Ip = ip;
            this.Port = port;
        }

        public bool Write(string formatText)
        {
            return Write(Global.TICKET_ENCODING.GetBytes(formatText));
        }

        public bool Write(byte[] bytes)
        {
            var ip = Ip;
            var port = Port;
            try
            {
                using (var socket = new Socket(
                        AddressFamily.InterNetwork,
                        SocketType.Stream,
                        ProtocolType.Tcp))
                {
                    // IPAddress.Parse accepts only a literal address. A host name throws, which
                    // the catch turns into false.
                    socket.Connect(new IPEndPoint(IPAddress.Parse(ip),port));
                    socket.Send(bytes);
                }
            }
            catch (Exception e)
            {
                LogHelper.Error("网络打印机打印失败" + e.Message);
                return false;
            }
            // Returns false when the connection or send fails; the failure is also logged.
            return true;
        }

       
    }
}
