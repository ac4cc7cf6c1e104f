/*
 * Wraps one System.IO.Ports.SerialPort. Open takes the number from the "COMn" name and keeps it as
 * PortIndex. SetPort and Write then act only when the caller passes that same number, so commands
 * meant for another port are dropped without notice. Incoming bytes are read in the port's
 * DataReceived handler and passed on through OnReceiveData. Failures are logged and never thrown,
 * and opening again always closes the previous port first.
 */
using System;
using lorverel.util;

namespace lorverel.hardware.scale.qh
{
    /// <summary>
    /// 七华秤用的串口：打开后收到的数据经 OnReceiveData 交出，命令按端口号写出。
    /// PortIndex 是 "COMn" 的 n。
    /// </summary>
    public class SerialPortManger
    {
        /// <summary>
        /// Each call carries only the bytes buffered at that moment, so one device message may come
        /// split over several calls and receivers must join the pieces.
        /// </summary>
        public delegate void ReceiveDataHandler(byte[] data);

        /// <summary>
        /// 在串口的接收线程上触发
        /// </summary>
        public event ReceiveDataHandler OnReceiveData;

        private System.IO.Ports.SerialPort mPort;

        /// <summary>
        /// Example: "com12" is upper-cased to "COM12", stripped to "12" and parsed to 12. A name
        /// with no number after COM gives -1, which no real port index matches.
        /// </summary>
        public int PortIndex { get; private set; } = -1;

        public bool IsOpen => mPort != null && mPort.IsOpen;

        /// <summary>
        /// 以 9600,8,N,1 打开端口；失败只记日志，IsOpen 为 false
        /// </summary>
        public void Open(string portName)
        {
            // Detaches and disposes any earlier port before a new one is built, so two handlers
            // never feed OnReceiveData at once.
            Close();
            if (string.IsNullOrEmpty(portName)) return;
            var digits = portName.ToUpper().Replace("COM", "").Trim();
            // Set before the open attempt, so it keeps the parsed number even when Open fails.
            // Close does not reset it.
            PortIndex = int.TryParse(digits, out var index) ? index : -1;
            try
            {
                mPort = new System.IO.Ports.SerialPort(portName, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                // The handler is attached before Open so it is in place from the moment the port
                // starts receiving.
                mPort.DataReceived += OnDataReceived;
                mPort.Open();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "打开串口" + portName + "失败");
            }
        }

        /// <summary>
        /// 设置已打开端口的通讯参数
        /// </summary>
        public void SetPort(int portIndex, int baudRate, DataBits dataBits, StopBits stopBits, Parity parity)
        {
            // Works on any created port whose index matches, including one whose Open call threw,
            // since mPort is assigned before Open.
            if (mPort == null || portIndex != PortIndex) return;
            try
            {
                mPort.BaudRate = baudRate;
                // The unqualified enums are mapped onto System.IO.Ports values. Any data-bits
                // value other than Five, Six or Seven gives 8, and any stop-bits value other than
                // Two gives One.
                mPort.DataBits = dataBits switch
                {
                    DataBits.Five => 5,
                    DataBits.Six => 6,
                    DataBits.Seven => 7,
                    _ => 8
                };
                mPort.StopBits = stopBits == StopBits.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;
                mPort.Parity = parity switch
                {
                    Parity.Even => System.IO.Ports.Parity.Even,
                    Parity.Odd => System.IO.Ports.Parity.Odd,
                    Parity.Mark => System.IO.Ports.Parity.Mark,
                    Parity.Space => System.IO.Ports.Parity.Space,
                    _ => System.IO.Ports.Parity.None
                };
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "设置串口参数失败");
            }
        }

        public void Write(int portIndex, byte[] data)
        {
            // A null or empty buffer, a closed port, or a different port number returns without
            // writing or logging.
            if (data == null || data.Length == 0 || !IsOpen || portIndex != PortIndex) return;
            try
            {
                mPort.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "写串口失败");
            }
        }

        public void Close()
        {
            if (mPort == null) return;
            try
            {
                // Unsubscribing before Close keeps the handler from running against a port that is
                // being torn down.
                mPort.DataReceived -= OnDataReceived;
                if (mPort.IsOpen) mPort.Close();
                mPort.Dispose();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "关闭串口失败");
            }
            // Cleared even when closing threw, so IsOpen reports false and a later Open starts
            // from nothing.
            mPort = null;
        }

        private void OnDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Taken into a local because Close on another thread can set mPort to null while this
            // callback is running.
            var port = mPort;
            if (port == null) return;
            try
            {
                var count = port.BytesToRead;
                if (count <= 0) return;
                var data = new byte[count];
                var read = port.Read(data, 0, count);
                if (read <= 0) return;
                // Read may return fewer bytes than BytesToRead reported. Example: 10 bytes counted
                // and 6 read trims the array to 6.
                if (read < count) Array.Resize(ref data, read);
                OnReceiveData?.Invoke(data);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by OnReceiveData subscribers also end up here, because the
                // invoke is inside the try block.
                LogHelper.Error(ex, "读串口失败");
            }
        }
    }
}
