/*
 * Reads a scale through the native HhDll functions using a background polling loop. open marks the
 * scale open, reads base info and enqueues a loop task that every 200 ms reads a 32-byte record,
 * decodes the stable bit, sign and weight text, and reports the weight times 1000 to the listener.
 * The loop ends when mIsOpen turns false or its task ID appears in mListCancelList. close, tare
 * and zero add the current ID to that list, and tare and zero then start a fresh loop after their
 * native command. mWeight holds the last scaled reading, which zero checks before acting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.util;
using lorverel.view;

namespace lorverel.hardware.scale.hh
{
    /**
    * 辉宏秤
    */
    public class HhScale : Scale
    {
        private bool mPause;
        private ScaleWeighListener mListener;
        private bool mIsKeep;
        private SimpleTaskWithID loopTask;
        private bool mIsOpen = false;
        private bool mFirstExp = true;
        /// <summary>
        /// IDs of loop tasks told to stop. tare and zero set mIsOpen back to true immediately, so
        /// an old loop may never see it false; this list is what makes that loop exit.
        /// </summary>
        private List<string> mListCancelList = new List<string>();
        /// <summary>
        /// Last reported weight after scaling by 1000. zero does nothing while it is exactly 0.
        /// </summary>
        private float mWeight = 0;

        public void open()
        {
            // The flag is set before the native call, so isRunning is true even if base info
            // fails. An exception is swallowed, leaving iResult at 0 and triggering the warning.
            mIsOpen = true;
            byte[] pszText = new byte[128];
            int iResult = 0;
            try
            {
                iResult = HhDll.read_baseinfo(pszText);
            }
            catch (System.Exception e)
            {
            }

            if (iResult != 0xF0) 
                LogHelper.Warn("辉宏开启可能失败：" + iResult);


            loopTask = CreatSimpleTaskWithID();
            TaskManager.Get().Enqueue(loopTask);
        }

        private SimpleTaskWithID CreatSimpleTaskWithID()
        {
            SimpleTaskWithID res = new SimpleTaskWithID(id =>
            {
                // A paused loop sleeps in 2 s steps and still exits when mIsOpen turns false, but
                // it only sees its cancel-list entry after resuming.
                while (mIsOpen)
                {
                    if (mPause)
                    {
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }

                    if (mListCancelList.Contains(id))
                    {
                        LogHelper.Info("辉宏取消取重量");
                        return;
                    }


                    System.Threading.Thread.Sleep(200);
                    int iResult = 0;
                    byte[] scaleData = new byte[32];
                    string msg = "";

                    try
                    {
                        iResult = HhDll.read_standard_stdcall(scaleData);
                        switch (iResult)
                        {
                            case 0xF0:
                                #region 读取重量
                                bool bStable = false;       //稳定或不稳定
                                bool bNet = false;          //是否有去皮
                                bool bMotion = false;       //重量运动
                                // Bit 0 of byte 0 is the stable flag. Byte 1 equal to 45 (ASCII
                                // '-') marks a negative value, and bytes 1 to 31 hold the weight
                                // text.
                                byte statedata = scaleData[0];
                                if ((statedata & 0x01) == 1) bStable = true;
                                if ((statedata & 0x02) == 0x02) bNet = true;
                                if ((statedata & 0x02) == 0x02) bMotion = true;
                                bool isNegative = scaleData[1] == 45;//是否负数
                                string wt = Encoding.Default.GetString(scaleData, 1, scaleData.Length - 1);
                                // Padding is trimmed, and everything from the first 'P' onward is
                                // discarded before parsing.
                                wt = wt.Trim();
                                if (wt.Contains("P")) wt = wt.Split('P')[0];
                                float weight = DecimalUtils.Parse(wt);
                                // The sign comes from byte 1, whatever DecimalUtils.Parse
                                // returned.
                                if (isNegative) weight = -Math.Abs(weight);

                                // 回调 
                                mWeight = weight * 1000;
                                // The value is stored scaled before any callback, so zero sees the
                                // latest reading; a parsed 1.25 becomes 1250.
                                mListener?.OnGet(mWeight);

                                if (bStable)
                                {
                                    mIsKeep = true;
                                    mListener?.OnKeep(mWeight);
                                }
                                else
                                {
                                    mIsKeep = false;
                                    mListener?.OnFloating();
                                }
                                #endregion
                                break;
                            // Non-success codes only set msg. No listener call is made, and
                            // mIsKeep keeps its previous value.
                            case -2:
                                msg = "过载";
                                break;
                            case -1: // 欠载
                                msg = "欠载";
                                break;
                            default:
                                msg = "失败";
                                // 连接失败
                                break;
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Only the first exception is logged over the object's life. Every failure
                        // waits 4 s before the next read.
                        if (mFirstExp)
                        {
                            mFirstExp = false;
                            LogHelper.Warn("辉宏取重异常", e);
                        }
                        System.Threading.Thread.Sleep(4000);
                    }
                }
                LogHelper.Info("辉宏多任务退出：" + id);
            });
            return res;
        }


        /**
         * 获取波特率
         */
        public int GetBaudRate()
        {
            return 0;
        }

        public void openCashBox()
        {
        }

        public void close()
        {
            // Both the flag and the cancelled ID stop the loop, which exits the next time it
            // checks either one.
            mIsOpen = false;
            if (loopTask != null)
            {
                mListCancelList.Add(loopTask.ID);
            }
        }

        public void reset()
        {
        }

        public void destroy()
        {
            close();
            // The listener is dropped after closing, so a loop still finishing its read reports to
            // no one.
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

        /// <summary>
        /// Stops the loop, sends clear_tare, then starts a fresh loop. The old loop is added to the
        /// cancel list so it exits instead of running beside the new one.
        /// </summary>
        public void tare()
        {
            mIsOpen = false;
            if (loopTask != null) mListCancelList.Add(loopTask.ID);
            loopTask = null;
            HhDll.clear_tare(new StringBuilder());
                
            mIsOpen = true;
            loopTask = CreatSimpleTaskWithID();
            TaskManager.Get().Enqueue(loopTask); 
        }

        public void zero()
        {
            // Zeroing is skipped when the last reported weight is exactly 0, and the loop is then
            // left untouched.
            if(mWeight == 0)return;
             

            // The current loop is cancelled before send_zero and a new one is started afterward,
            // as tare does.
            mIsOpen = false;
            if (loopTask != null) mListCancelList.Add(loopTask.ID);
            loopTask = null;
            
            // 置零
            int res = HhDll.send_zero();
            LogHelper.Info("置零结果：" + res);
            // Any code other than 0xF0 shows a global warning toast; the loop restarts in either
            // case.
            if (res != 0xF0)
                Toast.WaringGlobal("置零失败：" + res, 2);

            mIsOpen = true;
            loopTask = CreatSimpleTaskWithID();
            TaskManager.Get().Enqueue(loopTask);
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
