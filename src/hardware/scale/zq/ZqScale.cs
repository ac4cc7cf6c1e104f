/*
 * Drives the scale through ZqDll. open connects on the configured port and baud rate, takes one
 * reading at once, then every 200 ms a timer pushes a reading task onto TaskManager's stack. Each
 * task calls EB_GetWeight2 and, on a non-negative status, reports OnGet followed by OnKeep or
 * OnFloating according to the status's stable bit; negative statuses are logged with a short code.
 * close disconnects and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.scale.zq
{

    public class ZqScale : Scale
    {
        private bool mIsOpen = false;
        private bool mFirstExp = true;
        private bool mPause;
        private ScaleWeighListener mListener;
        private bool mIsKeep;
        private Timer staTimer;
        private SimpleTaskWithID loopTask;
        private List<string> mListCancelList = new List<string>();

        public void open()
        {
            var portName = GlobalSetting.Get().DeviceSetting.ScalePort;
            if (portName.IsEmpty()) portName = "COM1";
            // Any other return logs a warning and starts no timer.
            mIsOpen = ZqDll.EB_Connect(portName, GetBaudRate()) == 1;
            LogHelper.Info($"中崎电子秤打开:{mIsOpen}");
            if (mIsOpen)
            {
                GetWeight();
                staTimer?.Stop();
                staTimer = new Timer(200);
                staTimer.Elapsed += (o, e) =>
                {
                    GetWeight();
                };
                staTimer.Start();
            }
            else
            {
                LogHelper.Warn("中崎秤打开失败");
            }
        }

        public int GetBaudRate()
        {
            var rate = GlobalSetting.Get().DeviceSetting.EleScaleRate;
            // Falls back to 9600 when the setting is empty; a non-empty value is parsed as an
            // integer.
            return rate.IsEmpty() ? 9600 : rate.ParseInt();
        }

        private void GetWeight()
        {
            // Each tick only queues work; the native read and callbacks run wherever TaskManager
            // executes the task.
            TaskManager.Get().Add2Stack(new SimpleTask((() =>
            {
                var pWeight = new StringBuilder();
                var pTare = new StringBuilder();
                var res = ZqDll.EB_GetWeight2(pWeight,pTare);
                bool isKeep = false;
                if (res >= 0)
                {
                    // Bit 3 marks a stable weight: a status of 9 (binary 1001) is stable, 1 is
                    // floating.
                    if ((res & 8) == 8) isKeep = true;
                    // Substring throws if the reply is shorter than seven characters; line feeds
                    // inside those seven are removed before parsing.
                    var gWeigth = pWeight.ToString().Substring(0, 7);
                    gWeigth = gWeigth.Replace("\n", "");
                    float weight = gWeigth.Trim(5) * 1000;
                    // Checked after the native read, so reads continue while paused but nothing is
                    // reported.
                    if (mPause) return;
                    mListener?.OnGet(weight);
                    if (isKeep)
                    {
                        mIsKeep = true;
                        mListener?.OnKeep(weight);
                    }
                    else
                    {
                        mIsKeep = false;
                        mListener?.OnFloating();
                    }
                }
                else
                {
                    string code = res switch
                    {
                        -1 => "Port Error",
                        -2 => "Read data Error",
                        -3 => "Data wrong",
                        _ => $"unknow error:{res}"
                    };
                    LogHelper.Warn("中崎电子秤读取数据异常：" + code);
                }
            })), "DEF_QUEUE_TAG", 50);
        }

        public void openCashBox()
        {
        }

        public void close()
        {
            // Disconnects only if connected; a reading task already queued is not cancelled and
            // can still run afterwards.
            if (mIsOpen) ZqDll.EB_Disconnect();
            mIsOpen = false;
            staTimer?.Stop();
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
            ZqDll.EB_ClearTare();
        }

        public void zero()
        {
            ZqDll.EB_SetZero();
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
