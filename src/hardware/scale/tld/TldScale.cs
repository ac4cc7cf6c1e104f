/*
 * Drives the scale through TldDll by polling on a queued background task. open reads base info
 * once, then enqueues a loop that every 100 ms reads a frame, parses the signed weight text,
 * scales it by 1000 and reports OnGet followed by OnKeep or OnFloating according to the stable
 * bit. close stops the loop by clearing the open flag and recording the task's ID in a cancel list
 * the loop checks each pass. pause suppresses reading without ending the loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.util;

namespace lorverel.hardware.scale.tld
{
    public class TldScale : Scale
    {
        private bool mIsOpen = false;
        /// <summary>
        /// Only the first read-loop exception is logged; later ones pass silently, each followed by
        /// a 500 ms back-off.
        /// </summary>
        private bool mFirstExp = true;
        private bool mPause;
        private ScaleWeighListener mListener;
        private bool mIsKeep;
        private SimpleTaskWithID loopTask;
        /// <summary>
        /// IDs of loops told to stop; a loop exits when its own ID appears here, even if a later
        /// open has set mIsOpen true again.
        /// </summary>
        private List<string> mListCancelList = new List<string>();

        public void open()
        {
            LogHelper.Info("托利多开启取重");
            mIsOpen = true;
            var str = new byte[128];
            int res = 0;
            try
            {
                // An exception from the native call leaves res at 0, which the check below logs as
                // a likely failed open; the loop is started either way.
                res = TldDll.read_baseinfo(str);
            }
            catch (Exception)
            {

            }
            LogHelper.Info($"托利多read_baseinfo:{res} ，" + Encoding.Default.GetString(str).Trim());
            if (res != 240)
            {
                LogHelper.Warn("托利多开启可能失败：" + res.ToString());
            }

            loopTask = new SimpleTaskWithID(id =>
            {
                while (mIsOpen)
                {
                    if (mListCancelList.Contains(id))
                    {
                        LogHelper.Info("托利多取消取重量");
                        return;
                    }
                    Thread.Sleep(100);
                    // While paused the loop keeps sleeping and checking for cancellation but makes
                    // no native reads.
                    if (mPause)
                    {
                        continue;
                    }
                    int readRes = 0;
                    var buf = new byte[32];
                    string mode = "";
                    try
                    {
                        readRes = TldDll.read_standard_stdcall(buf);
                        switch (readRes)
                        {
                            case -2:
                                mode = "过载";
                                break;
                            case -1:
                                mode = "欠载";
                                break;
                            case 240:
                                //稳定状态Bit0 1-稳定0-不稳定
                                bool isStable = false;
                                //零点追踪状态Bit1 1-零点追踪关0-零点追踪开
                                bool isTracked = false;
                                bool isPeeled = false;
                                // Bit 0 of the status byte decides stability: 0x01 or 0x03 reports
                                // OnKeep, 0x02 reports OnFloating.
                                byte state = buf[0];
                                if ((state & 0x1) == 0x1)
                                {
                                    isStable = true;
                                }
                                if ((state & 0x2) == 0x2)
                                {
                                    isTracked = true;
                                }
                                if ((state & 0x2) == 0x2)
                                {
                                    isPeeled = true;
                                }
                                //正负
                                bool sign = buf[1] == (byte)'-';

                                // Bytes 1 to 16 hold the weight text, including the sign byte
                                // checked above; anything from the first 'P' on is cut off before
                                // parsing.
                                var weight = Encoding.Default.GetString(buf, 1, 16).Trim();
                                if (weight.Contains("P"))
                                {
                                    weight = weight.Split('P')[0];
                                }
                                var weighFloat = DecimalUtils.Parse(weight);
                                if (sign)
                                {
                                    // Forced negative whatever the parsed value, so a '-' in byte
                                    // 1 decides the sign.
                                    weighFloat = -Math.Abs(weighFloat);
                                }
                                // Text 1.250 becomes 1250 and -0.005 becomes -5.
                                float g_weight = weighFloat * 1000;
                                // OnGet fires on every good frame, before the stable or floating
                                // call for the same value.
                                mListener?.OnGet(g_weight);

                                if (isStable)
                                {
                                    mIsKeep = true;
                                    mListener?.OnKeep(g_weight);
                                }
                                else
                                {
                                    mIsKeep = false;
                                    mListener?.OnFloating();
                                }
                                break;
                            default:
                                mode = "失败";
                                break;
                        }

                    }
                    catch (Exception e)
                    {
                        if (mFirstExp)
                        {
                            mFirstExp = false;
                            LogHelper.Warn("托利多取重异常",e);
                        }
                        Thread.Sleep(500);
                    }
                }
                LogHelper.Info("托利多任务退出：" + id);
            });
            TaskManager.Get().Enqueue(loopTask);
        }

        public void openCashBox()
        {

        }

        public void close()
        {
            mIsOpen = false;
            if (loopTask != null)
            {
                // The loop may be inside a sleep or native read, so it ends at its next check
                // rather than at once.
                mListCancelList.Add(loopTask.ID);
            }
        }

        public void reset()
        {

        }

        public void destroy()
        {
            close();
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
            // A fresh 128-byte buffer is passed; whatever the native side writes into it is not
            // read.
            TldDll.send_tare(new byte[128]);
        }

        public void zero()
        {
            TldDll.send_zero();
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
