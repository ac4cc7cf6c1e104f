/*
 * Polls a serial scale and decodes fixed 22-byte replies into weight callbacks. open builds the
 * port from settings, attaches the receive handler and starts a 200 ms timer that writes
 * "Heartbeat" and clears the static unUsed flag. The handler acts only after such a tick: it
 * queues a task that reads all pending bytes, finds a 22-byte frame after a 0A 0D pair when the
 * count is not exactly 22, strips whitespace and parses the first five characters. Accepted
 * weights go to the listener on the UI dispatcher, along with a floating or keep decision against
 * the previous weight. Listener, port, baseline and gate are static and shared.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows;
using WebSocketSharp;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;
using Timer = System.Timers.Timer;

namespace lorverel.hardware.scale.dh
{
    /// <summary>
    /// 大华电子秤4键盘
    /// </summary>
    public class DHFourScale : Scale
    { 
        private bool mPause;
        private Timer staTimer;
        private static ScaleWeighListener mListener;
        private static bool mIsKeep;
        private static SerialPort serialPort;
        private bool mIsOpen = false; 
        static StringBuilder receivedDataBuffer = new StringBuilder();
        static float FirstResult = 0;
        /// <summary>
        /// Cleared by each timer tick and set again at the start of the queued task, so data that
        /// arrives between ticks does not queue a second task.
        /// </summary>
        static bool unUsed = true;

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
                    // The handler and timer are wired only after a successful open; otherwise
                    // isRunning stays false and nothing polls.
                    serialPort.DataReceived += SerialPort_DataReceived;
                    // Stopping any earlier timer keeps a repeated open from running two pollers
                    // against the shared port.
                    staTimer?.Stop();
                    staTimer = new Timer(200);
                    staTimer.Elapsed += (o, e) =>
                    {
                        if (mPause) return;
                        // Each tick writes "Heartbeat" followed by the port's line ending. While
                        // paused nothing is written and unUsed stays set, so replies are ignored.
                        serialPort.WriteLine("Heartbeat"); // 心跳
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
        
        private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (unUsed) return;

            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                unUsed = true;
                SerialPort sp = (SerialPort)sender;

                byte[] recBytes;
                string resultStr;

                int readCount = sp.BytesToRead;
                // With fewer than 22 pending bytes no frame can be cut; the bytes stay unread in
                // the port, and because the gate is already set they are only read after the next
                // tick.
                if (readCount < 22) return;
                recBytes = new byte[readCount];
                sp.Read(recBytes, 0, readCount);
                
                #region 坏处理

                // When more than 22 bytes arrive, the frame is taken as the 22 bytes after the
                // first 0A 0D pair. If there is no such pair, start stays 0, and if fewer than 22
                // bytes follow, the data is dropped.
                if (readCount != 22)
                {
                    try
                    {
                        // 找0A0D 
                        int start = 0;
                        // The scan stops one byte before the end and skips a 0A in the last two
                        // positions, so start always stays inside the array. Example: with 30
                        // bytes and 0A 0D at indexes 3 and 4, start is 5 and bytes 5 to 26 form
                        // the frame.
                        for (int i = 0; i < readCount - 1; i++)
                        {
                            byte by = recBytes[i];
                            if (!Check0A(by) || i >= readCount - 2)
                            {
                                continue;
                            }
                            byte by1 = recBytes[i + 1];
                            if (!Check0D(by1))
                            {
                                continue;
                            }
                            start = i + 2;
                            break;
                        }

                        recBytes = recBytes.SubArray(start, 22);
                    }
                    catch (Exception exp)
                    {
                        return;
                    }
                }
                #endregion
                // The frame is decoded as UTF-8, and tabs, line breaks and spaces are removed
                // before parsing.
                resultStr = Encoding.UTF8.GetString(recBytes); 
                resultStr = resultStr.Replace("\t", "");
                resultStr = resultStr.Replace("\n", "");
                resultStr = resultStr.Replace("\r", "");
                resultStr = resultStr.Replace(" ", "");

                string n = resultStr;
                    
                if (n.IsEmpty()) return;
                int len = n.Length;
                // Only the first five remaining characters are parsed, and shorter text is
                // dropped. Unlike DHFiveScale, the result is not multiplied by 1000 before the
                // 15000 limit is checked.
                if (len < 5) return;
                n = n.Substring(0, 5); 
                float weight = DecimalUtils.Trim(n, 5);
                if (weight > 15000) return;

                // 回调  
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Same stability rule as DHFiveScale: a change of more than 0.0001 from the
                    // stored weight reports floating and stores the new value, and an equal weight
                    // reports keep.
                    mListener?.OnGet(weight);

                    //稳定性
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
        /// Match the line-feed (0x0A) and carriage-return (0x0D) bytes that mark where a frame
        /// begins.
        /// </summary>
        private static bool Check0A(byte by)
        {
            return by == 0x0A;
        }

        private static bool Check0D(byte by)
        {
            return by == 0x0D;
        }

        private int GetBaudRate()
        {
            // Baud rate comes from the EleScaleRate setting, with 9600 when it is empty.
            string commPort = GlobalSetting.Get().DeviceSetting.EleScaleRate;
            if (commPort.IsEmpty()) return 9600;
            return commPort.ParseInt();
        }

        public void openCashBox()
        {
        }

        public void close()
        {
            // Polling stops before the handler is detached. Errors from closing or disposing the
            // port are logged, not thrown.
            mIsOpen = false;
            staTimer?.Stop();
            serialPort.DataReceived -= SerialPort_DataReceived;
            try
            {
                serialPort.Close();
                serialPort.Dispose();
            }catch (Exception e)
            {
                LogHelper.Error(e, "关闭串口失败");
            }
        }

        public void reset()
        {
        }

        public void destroy()
        {
            close();
            // Clearing the static listener affects every instance.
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
