/*
 * Reads a scale through the HsDll functions with a background polling loop that works like
 * HhScale's. open marks the scale open, reads base info, then enqueues a loop that every 150 ms
 * reads a 32-byte record, decodes the stable bit, the sign and 16 bytes of weight text, and
 * reports the weight times 1000 to the listener. The loop ends when mIsOpen is false or when close
 * has put its ID in mListCancelList. Tare, zero and the cash drawer are direct native calls that
 * leave the loop running.
 */
using System.Collections.Generic;
using System.Text;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.util;
using lorverel.view;

namespace lorverel.hardware.scale.hs
{
    /**
    * 海石秤
    */
    public class HsScale : Scale
    { 
        private bool mPause;
        private ScaleWeighListener mListener;
        private bool mIsKeep;
        private SimpleTaskWithID loopTask;
        private bool mIsOpen = false;
        private bool mFirstExp = true;
        /// <summary>
        /// IDs of loop tasks that must stop; close adds the current one, so a loop that has not yet
        /// seen the flag change still exits.
        /// </summary>
        private List<string> mListCancelList = new List<string>(); 

        public void open()
        {
            // The flag is set before the native call, so isRunning is true even if base info
            // fails. An exception leaves iResult at 0 and triggers the warning.
            mIsOpen = true;
            byte[] pszText = new byte[128];
            int iResult = 0;
            try
            {
                iResult = HsDll.read_baseinfo(pszText);
            }
            catch (System.Exception e)
            {  
            }

            if (iResult != 0xF0) LogHelper.Warn("海石开启可能失败：" + iResult);
             

            loopTask = new SimpleTaskWithID(id => 
            {
                // The loop exits once mIsOpen is false. While paused it sleeps in 2 s steps
                // without reading or checking the cancel list.
                while (mIsOpen)
                {
                    if (mPause)
                    {
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }

                    if (mListCancelList.Contains(id))
                    {
                        LogHelper.Info("海石取消取重量");
                        return;
                    }
                    
                    
                    System.Threading.Thread.Sleep(150);
                    int readResult = 0;
                    byte[] scaleData = new byte[32];
                    string msg = "";
                    
                    try
                    {
                        readResult = HsDll.read_standard_stdcall(scaleData);
                        switch (readResult)
                        {
                            case 0xF0:
                                #region 读取重量
                                bool bStable = false;       //稳定或不稳定
                                bool bNet = false;          //是否有去皮
                                bool bMotion = false;       //重量运动
                                // Bit 0 of byte 0 is the stable flag, and byte 1 equal to 45
                                // (ASCII '-') marks a negative value.
                                byte statedata = scaleData[0];
                                if ((statedata & 0x01) == 1) bStable = true;
                                if ((statedata & 0x02) == 0x02) bNet = true;
                                if ((statedata & 0x02) == 0x02) bMotion = true;
                                bool isNegative = scaleData[1] == 45;//是否负数
                                // Only bytes 1 to 16 are decoded as weight text. That text is then
                                // trimmed and cut at the first 'P'.
                                string wt = Encoding.Default.GetString(scaleData, 1, 16);
                                wt = wt.Trim();
                                if (wt.Contains("P")) wt = wt.Split('P')[0];
                                float weight = DecimalUtils.Parse(wt);
                                // The sign comes from byte 1 regardless of the parsed text. The
                                // weight is then scaled by 1000, so a parsed 0.5 is reported as
                                // 500.
                                if (isNegative) weight = -System.Math.Abs(weight);

                                // 回调  
                                float weight2 = weight * 1000;
                                mListener?.OnGet(weight2);

                                if (bStable)
                                {
                                    mIsKeep = true;
                                    mListener?.OnKeep(weight2);
                                }
                                else
                                {
                                    mIsKeep = false;
                                    mListener?.OnFloating();
                                } 
                                #endregion
                                break;
                            // Overload, underload and other codes only set msg; the listener and
                            // mIsKeep are left unchanged.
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
                        // Only the first exception is logged. Every failure pauses the loop for 4
                        // s before it retries.
                        if (mFirstExp)
                        {
                            mFirstExp = false;
                            LogHelper.Warn("海石取重异常", e);
                        }
                        System.Threading.Thread.Sleep(4000);
                    }
                }
                LogHelper.Info("海石多任务退出：" + id);
            });
            TaskManager.Get().Enqueue(loopTask);
        }

        public void openCashBox()
        {
            HsDll.OpenCashDrawerEx();
        }

        public void close()
        {
            // The flag is cleared and the loop's ID cancelled; the loop stops at its next check,
            // not at once.
            mIsOpen = false;
            if(loopTask != null)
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
            // The listener is dropped after closing, so a read still in progress reports to no
            // one.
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
            // Unlike HhScale, tare and zero send the native command while the loop keeps reading.
            HsDll.send_tare(new byte[128]);
        }

        public void zero()
        {
            HsDll.send_zero();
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
