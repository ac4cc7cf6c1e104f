/*
 * Polls a serial scale and turns its text replies into weight callbacks. open builds the port from
 * settings, subscribes to DataReceived and starts a 200 ms timer that writes "P" and clears the
 * static unUsed flag. The receive handler ignores data until that flag is cleared, then queues a
 * task that sets the flag again, collects bytes until a "KG" and a control character are present,
 * extracts the number and passes it to the listener on the UI dispatcher. The listener, port,
 * buffer, stability baseline and gate flag are static and shared by every instance, while the
 * pause flag and timer belong to each one.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;
using Timer = System.Timers.Timer;

namespace lorverel.hardware.scale.dh
{
    /// <summary>
    /// 大华电子秤5键盘
    /// </summary>
    public class DHFiveScale : Scale
    { 
        private bool mPause;
        private Timer staTimer; 
        private static ScaleWeighListener mListener;
        private static bool mIsKeep;
        private static SerialPort serialPort;
        private bool mIsOpen = false; 
        /// <summary>
        /// Holds partial replies across DataReceived events until a complete reading with "KG"
        /// arrives; it is cleared only after a reading has been extracted.
        /// </summary>
        static StringBuilder receivedDataBuffer = new StringBuilder();
        /// <summary>
        /// Previous weight; a reading equal to it within 0.0001 counts as stable. Because it starts
        /// at 0, a first reading of 0 is reported as stable at once.
        /// </summary>
        static float FirstResult = 0;
        /// <summary>
        /// Gate between the poll timer and the receive handler: each tick clears it and the queued
        /// task sets it again, so at most one task is queued per poll.
        /// </summary>
        static bool unUsed = true;
        static string[] separators = new string[] { "KG" };

        public void open()
        {
            // 根据秤设备号选择
            // 打开设备
            string portName = GlobalSetting.Get().DeviceSetting.ScalePort;
            if (portName.IsEmpty()) portName = "COM1";
            serialPort = new SerialPort(portName, GetBaudRate())
            {
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One, 
            };
            try
            {
                serialPort.Open();
                mIsOpen = serialPort.IsOpen;
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "大华通讯称打开串口失败");
            }

            try
            {
                if (mIsOpen)
                {
                    // The handler and timer are wired only after a successful open, so a failed
                    // open leaves the scale idle with isRunning returning false.
                    serialPort.DataReceived += SerialPort_DataReceived;
                    // Stopping any earlier timer keeps a repeated open from leaving two timers
                    // writing to the shared port.
                    staTimer?.Stop();
                    staTimer = new Timer(200);
                    staTimer.Elapsed += (o, e) =>
                    {
                        // While paused no "P" is sent and unUsed stays set, so incoming bytes are
                        // ignored.
                        if (mPause) return;
                        serialPort.WriteLine("P"); // P发送取数据指令
                        unUsed = false;
                    };
                    staTimer.Start(); 
                }
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "大华通讯称接收处理事件异常");
            }


            LogHelper.Info(string.Format("大华串口打开：{0}", mIsOpen));
        }
         
        // ------------------------------------

        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Bytes that arrive with no poll outstanding are ignored here and stay in the port
            // buffer until a later event reads them.
            if (unUsed)return;

            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                // Setting the gate first stops further events from queuing another task until the
                // next tick.
                unUsed = true;

                SerialPort sp = (SerialPort)sender;

                string indata = "";
                #region version2

                int readCount = sp.BytesToRead;
                byte[] recBytes = new byte[readCount];
                sp.Read(recBytes, 0, readCount);
                indata = Encoding.UTF8.GetString(recBytes);
                receivedDataBuffer.Append(indata);
                indata = receivedDataBuffer.ToString();
                // Without "KG" the reply is incomplete; what was read stays in the buffer and is
                // joined with the next event's bytes.
                if (!indata.Contains("KG")) return;

                // 是否包含换行符号
                string carriageStr = new string(indata.Where(char.IsControl).ToArray());
                // A line break or other control character must also be present before the reading
                // is treated as finished.
                if (carriageStr.IsEmpty()) return;

                string[] res = indata.Split(separators, StringSplitOptions.None);
                // Keeps the text before the last "KG" when there are several; with a single
                // trailing "KG" this is the number that precedes it.
                string result = res.Length > 1 ? res[res.Length - 2] : res[0];
                // The text buffer and both port buffers are emptied so the next reading starts
                // from fresh data.
                receivedDataBuffer.Clear();
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                result = new string(result.Where(c => !char.IsControl(c)).ToArray());
                result = result.Replace("\t", "");
                result = result.Replace("\n", "");
                result = result.Replace("\r", "");
                result = result.Replace(" ", "");
                result = result.Replace("KG", "");
                #endregion

                string weightStr = result;
                if (weightStr.IsEmpty()) return;
                weightStr = new string(weightStr.Where(c => !char.IsControl(c)).ToArray());
                // The value from DecimalUtils.Trim is multiplied by 1000, and any scaled result
                // above 15000 is dropped without a callback.
                float weight = DecimalUtils.Trim(weightStr, 5) * 1000;
                if(weight > 15000)return;

                // 回调  
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // OnGet fires for every accepted reading. A reading that differs from the
                    // stored one then reports floating and becomes the new baseline, and a repeat
                    // reports keep: 500, 510, 510 gives floating, floating, keep.
                    mListener?.OnGet(weight);

                    //稳定性第一次读取结果和实际结果不相同, 认为是数据追悼, 第二次认为是相同的
                    if (Math.Abs(FirstResult - weight) > 0.0001)
                    {
                        FirstResult = weight;
                        // floating
                        mIsKeep = false;
                        mListener?.OnFloating();
                    }
                    else
                    {
                        // keep
                        mListener?.OnKeep(weight);
                        mIsKeep = true;
                    }

                });
            }), "DAHUA", 50);
        }

        /// <summary>
        /// Baud rate comes from the EleScaleRate setting, with 9600 when it is empty.
        /// </summary>
        private int GetBaudRate()
        {
            string commPort = GlobalSetting.Get().DeviceSetting.EleScaleRate;
            if (commPort.IsEmpty()) return 9600;
            return commPort.ParseInt();
        }

        public void openCashBox()
        {
        }

        public void close()
        {
            // The timer is stopped and the handler detached before the port closes, so no further
            // poll or reading reaches the shared static handler.
            mIsOpen = false;
            staTimer?.Stop();
            serialPort.DataReceived -= SerialPort_DataReceived;
            serialPort.Close();
        }

        public void reset()
        {
        }

        public void destroy()
        {
            close();
            // Clearing the static listener affects every instance, since the field is shared.
            mListener = null;
        }

        public void pause()
        {
            mPause = true;
        }

        public void @continue()
        {
            mPause = false;
        }

        public void setListener(ScaleWeighListener listener)
        {
            mListener = listener;
        }

        public void tare()
        {
            // Tare only forwards to zero, which sends nothing to this scale.
            zero();
        }

        public void zero()
        {
        }

        public bool isWeighKeep()
        {
            return mIsKeep;
        }

        public void resetWeighKeep()
        {
        }

        public bool isRunning()
        {
            return mIsOpen;
        }

    }
}
