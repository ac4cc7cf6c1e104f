/*
 * Reads a scale through a native library that owns the serial port, polling it instead of reacting
 * to receive events. open parses the port number and opens the port, then queues a task that loops
 * while mIsOpen is true. About every 150 ms the loop fetches the weight string and the stable flag
 * and reports them to the listener. close clears mIsOpen, which ends the loop, and pause makes the
 * loop idle in 2-second sleeps.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.setting;
using lorverel.util;
using static lorverel.module.runnable.task.SimpleTaskWithID;

namespace lorverel.hardware.scale.qhV2 {
    public class NewQhScale : Scale {

        private bool mIsOpen = false;
        // 是否暂停
        private bool mPause = false;

        private bool canInvoke = false;
        private ScaleWeighListener mListener;

        private bool mIsKeep = false;

        SimpleTaskWithID loopTask;


        public void open() {

            var port = GlobalSetting.Get().DeviceSetting.ScalePort;


            // 如果没有，默认给个COM1
            if (port.IsEmpty()) port = "COM1";

            try {
                // "COM3" becomes 3. A name that does not parse throws, is logged, and leaves
                // mIsOpen at its earlier value; only a return of 1 counts as open.
                int intPort = int.Parse(port.Replace("COM", "").Trim());
                mIsOpen = QhDllV2.OpenPort(intPort, GetBaudRate()) == 1;
            } catch (Exception) {
                LogHelper.Error($"七华(新)秤打开失败");
            }

            LogHelper.Info($"七华(新)秤Open：{mIsOpen}");


            // The task is queued even when opening failed; the loop then exits at once because
            // mIsOpen is false.
            loopTask = new SimpleTaskWithID(id => {

                while (mIsOpen) {

                    if (mPause) {
                        // While paused, the loop checks only every 2 seconds, so continue can take
                        // up to that long to resume readings.
                        Thread.Sleep(2000);
                        continue;
                    }

                    Thread.Sleep(150);
                    try {

                        var ptr = QhDllV2.GetStringWeight();
                        var res = Marshal.PtrToStringAnsi(ptr);
                        var isStable = QhDllV2.IsStable() == 1;
                        var weight = DecimalUtils.Parse(res);

                        // The parsed weight is scaled by 1000, so a reading that parses to 0.250
                        // reaches the listener as 250.
                        var finalWeight = weight * 1000;

                        mListener?.OnGet(finalWeight);

                        // Every poll reports either OnKeep or OnFloating, so the listener gets the
                        // stable callback again and again while the load stays still.
                        if (isStable) {
                            mIsKeep = true;
                            mListener?.OnKeep(finalWeight);
                        } else {
                            mIsKeep = false;
                            mListener?.OnFloating();
                        }

                    } catch (Exception e) {
                        // A failed read or parse waits 2 seconds before the next poll.
                        LogHelper.Error(e, "七华(新)取重异常：");
                        Thread.Sleep(2000);
                    }
                }
            });
            TaskManager.Get()
                .Enqueue(loopTask);
        }

        /// <summary>
        /// 打开钱箱（去掉）
        /// </summary>
        public void openCashBox() {

        }

        public void close() {
            // The loop sees false at its next check and stops; the CloseScale result is not used.
            mIsOpen = false;
            var result = QhDllV2.CloseScale();
        }

        public int GetBaudRate() {
            var rateStr = GlobalSetting.Get().DeviceSetting.EleScaleRate;
            return rateStr.IsEmpty() ? 9600 : rateStr.ParseInt();
        }

        public void reset() {
        }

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
            var r = QhDllV2.Tare();
            LogHelper.Info("七华(新)去皮结果返回：" + r);
        }

        /// <summary>
        /// 置零
        /// </summary>
        public void zero() {

            var r = QhDllV2.Zero();
            LogHelper.Info("七华(新)置零结果返回：" + r);
        }

        public bool isWeighKeep() {
            return mIsKeep;
        }

        public void resetWeighKeep() {

        }

        public bool isRunning() {
            return mIsOpen;
        }
    }
}
