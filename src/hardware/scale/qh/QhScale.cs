/*
 * Drives a serial-port scale. open loads the native parsing library, opens and configures the port
 * from device settings, and starts a 200 ms timer. Incoming bytes reach sp_OnReceiveData, which
 * passes them to the native parser, splits the ASCII result on semicolons into a WeightMessage,
 * and reports net weight and stable or floating state to the listener. The timer and the receive
 * handler share canInvoke, so at most one frame is handled per timer tick. mPause drops frames
 * without closing the port, and tare and zero get their command bytes from the native library and
 * write them to the same port.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.scale.qh {
    /// <summary>
    /// 七华电子秤
    /// </summary>
    public class QhScale : Scale {

        /// <summary>
        /// Set from the port's real state after open. It stops a second open from running again and
        /// is the value isRunning reports.
        /// </summary>
        private bool mIsOpen = false;
        // 是否暂停
        private bool mPause = false;

        /// <summary>
        /// Throttle flag: the receive handler sets it when it accepts a frame and the timer clears
        /// it every 200 ms, so frames that arrive in between are dropped.
        /// </summary>
        private bool canInvoke = false;
        private ScaleWeighListener mListener;
        private SerialPortManger sp = new SerialPortManger();

        /// <summary>
        /// Output buffer reused by every parse; only the first length bytes returned by the parser
        /// are read back.
        /// </summary>
        private readonly byte[] recv_buff = new byte[128];
        private bool mIsKeep = false;
        private System.Timers.Timer staTimer;


        public void open() {

            if (mIsOpen) {
                return;
            }



            // A failed library init is only logged, and opening carries on.
            try {
                QhDll.initLib(1);
            } catch (Exception E) {
                LogHelper.Error(E, "初始化七华协议异常");
            }

            var port = GlobalSetting.Get().DeviceSetting.ScalePort;
            if (port.IsEmpty()) {
                port = "COM2";
            }

            sp.Open(port);
            sp.OnReceiveData += sp_OnReceiveData;

            // The port index picked by Open gets the configured baud rate, 8 data bits, one stop
            // bit and no parity.
            sp.SetPort(sp.PortIndex, GetBaudRate(), DataBits.Eight, StopBits.One, Parity.None);


            mIsOpen = sp.IsOpen;

            LogHelper.Info($"七华秤Open：{mIsOpen}");


            if (mIsOpen) {

                // Stopping any earlier timer before replacing it keeps a reopen from leaving two
                // timers clearing canInvoke.
                staTimer?.Stop();
                staTimer = new System.Timers.Timer(200);
                staTimer.Elapsed += (o, e) => {
                    canInvoke = false;
                };
                staTimer.Start();


            } else {
                LogHelper.Warn("七华秤打开失败");
            }




        }

        /// <summary>
        /// Falls back to 9600 when the setting is empty; otherwise the text is parsed as the rate.
        /// </summary>
        private int GetBaudRate() {
            var rateStr = GlobalSetting.Get().DeviceSetting.EleScaleRate;
            return rateStr.IsEmpty() ? 9600 : rateStr.ParseInt();
        }

        private void sp_OnReceiveData(byte[] data) {

            // Frames that arrive while paused are thrown away, not queued, and they do not use up
            // the throttle slot.
            if (mPause) {
                return;
            }

            if (canInvoke) {
                return;
            }
            // Claimed before parsing, so even a frame that throws blocks other frames until the
            // next timer tick.
            canInvoke = true;

            var length = 0;
            int ii = 0;
            var weight = new WeightMessage();

            // ref data[0] gives the native parser a pointer to the whole array, so an empty array
            // throws IndexOutOfRangeException here. A length of zero or less means no reading, and
            // nothing is reported.
            length = QhDll.paraseWeight(ref data[0], data.Length, ref recv_buff[0]);
            if (length > 0) {

                var res = Encoding.ASCII.GetString(recv_buff, 0, length);

                // Fields are taken by position as tare, net, unit, zero flag, gross flag and
                // stable flag. Extra fields are ignored and missing ones stay null.
                var arr = res.Split(';');

                ii = 0;
                foreach (var v in arr) {
                    switch (ii) {
                        case 0: {
                                weight.Tare = v;
                                break;
                            }
                        case 1: {
                                weight.Net = v;
                                break;
                            }
                        case 2: {
                                weight.Unit = v;
                                break;
                            }
                        case 3: {
                                weight.Zero_flag = v;
                                break;
                            }
                        case 4: {
                                weight.Gross_flag = v;
                                break;
                            }
                        case 5: {
                                weight.Stab_flag = v;
                                break;
                            }
                    }
                    ii++;

                }

                // NetWeight drops the first character of the net field, and the Trim(3) result is
                // multiplied by 1000, so a value of 1.25 reaches the listener as 1250. OnGet fires
                // for every accepted frame, before the stability callbacks.
                mListener?.OnGet(weight.NetWeight.Trim(3) * 1000);


                // "S" sets the keep state and "N" fires OnFloating and clears it. Any
                // other flag, including a missing one, clears it with no callback.
                switch (weight.Stab_flag) {
                    case "S": {
                            mListener?.OnKeep(weight.NetWeight.Trim(3) * 1000);
                            mIsKeep = true;
                            break;
                        }
                    case "N": {
                            mListener?.OnFloating();
                            mIsKeep = false;
                            break;
                        }
                    default: {
                            mIsKeep = false;
                            break;
                        }
                }

            }
        }


        /// <summary>
        /// Runs the same parse for a five-field layout with no tare: net, unit, zero, gross,
        /// stable. Unlike the handler above, it makes no pause or throttle check, and an "N" flag
        /// calls OnFloating but leaves mIsKeep as it was.
        /// </summary>
        private void ParseRecvWeight(byte[] data) {
            var length = 0;
            int ii = 0;
            var weight = new WeightMessage();

            length = QhDll.paraseWeight(ref data[0], data.Length, ref recv_buff[0]);
            if (length > 0) {

                var res = Encoding.ASCII.GetString(recv_buff, 0, length);

                var arr = res.Split(';');

                ii = 0;
                foreach (var v in arr) {
                    switch (ii) {
                        case 0: {
                                weight.Net = v;
                                break;
                            }
                        case 1: {
                                weight.Unit = v;
                                break;
                            }
                        case 2: {
                                weight.Zero_flag = v;
                                break;
                            }
                        case 3: {
                                weight.Gross_flag = v;
                                break;
                            }
                        case 4: {
                                weight.Stab_flag = v;
                                break;
                            }
                    }
                    ii++;

                }

                mListener?.OnGet(weight.NetWeight.Trim(3) * 1000);


                switch (weight.Stab_flag) {
                    case "S": {
                            mListener?.OnKeep(weight.NetWeight.Trim(3) * 1000);
                            mIsKeep = true;
                            break;
                        }
                    case "N": {
                            mListener?.OnFloating();
                            break;
                        }
                    default: {
                            mIsKeep = false;
                            break;
                        }
                }

            }
        }


        /// <summary>
        /// 打开钱箱（去掉）
        /// </summary>
        public void openCashBox() {

        }

        public void close() {
            // Clearing mIsOpen lets a later open run again; the timer is stopped before the port
            // closes.
            mIsOpen = false;
            staTimer?.Stop();
            sp.Close();
        }

        public void reset() {
        }

        /// <summary>
        /// The listener is dropped after closing, and the null-conditional calls then skip every
        /// callback.
        /// </summary>
        public void destroy() {
            close();
            mListener = null;
        }

        public void pause() {
            mPause = true;
        }

        public void @continue() {
            mPause = false;
        }

        public void setListener(ScaleWeighListener listener) {
            mListener = listener;
        }

        /// <summary>
        /// 去皮
        /// </summary>
        public void tare() {
            // getKeyTare writes the command into ptr and returns its length, and only that many
            // bytes are sent. A length above 10 or below zero makes the allocation or copy throw
            // before anything is written.
            byte[] ptr = new byte[10];
            int length = QhDll.getKeyTare(ref ptr[0], ptr.Length);
            byte[] sendData = new byte[length];
            Array.Copy(ptr, sendData, length);
            sp.Write(sp.PortIndex, sendData);
        }

        /// <summary>
        /// 置零
        /// </summary>
        public void zero() {
            byte[] ptr = new byte[10];
            // Same pattern as tare, using the zero command bytes from getKeyZero.
            int length = QhDll.getKeyZero(ref ptr[0], ptr.Length);
            byte[] sendData = new byte[length];
            Array.Copy(ptr, sendData, length);
            sp.Write(sp.PortIndex, sendData);
        }

        /// <summary>
        /// Stays true after an "S" frame until a frame whose flag is not "S".
        /// </summary>
        public bool isWeighKeep() {
            return mIsKeep;
        }

        public void resetWeighKeep() {

        }

        public bool isRunning() {
            return mIsOpen;
        }



        private void RemoveTare() {
            // Builds and writes the same tare command that tare sends.
            byte[] ptr = new byte[10];
            int length = QhDll.getKeyTare(ref ptr[0], ptr.Length);
            byte[] sendData = new byte[length];
            Array.Copy(ptr, sendData, length);
            sp.Write(sp.PortIndex, sendData);
        }
    }
}
