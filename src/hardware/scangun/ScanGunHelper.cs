/*
 * Collects text input events from devices other than the one named Win32KeyboardDevice into a
 * LoopCheckTask that is created once and reset when inactive, then passes each successful result
 * to the listener with true. Cancel stops both further collection and the task.
 */
using System;
using System.Windows.Input;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.util;

namespace lorverel.hardware.scangun
{
    public class ScanGunHelper
    {
        private Action<string, bool> mListener;

        private LoopCheckTask mTaskLoopCheck;
        private bool Canceled;

        /// <summary>
        /// 间隔时间
        /// </summary>
        private int _interval = 300;

        public void Analysis(TextCompositionEventArgs eventArgs)
        {
            lock (this)
            {
                // Once Cancel has run every later event is ignored; nothing clears the flag.
                if (Canceled) return;

                var device = eventArgs.Device;
                var deviceName = device.ToString();
                // Events whose device reports this name are dropped before any text is collected.
                if (deviceName.Equals("Win32KeyboardDevice")) return;
                var str = eventArgs.Text;
                if (string.IsNullOrEmpty(str)) return;

                if (mTaskLoopCheck == null)
                {
                    mTaskLoopCheck = new LoopCheckTask();
                    mTaskLoopCheck.SetInterval(_interval);
                    mTaskLoopCheck.SetDoneAction((TaskResult<string> res) =>
                    {
                        if (res.IsSucceed)
                        {
                            mListener?.Invoke(res.Data, true);
                        }
                    });
                }
                if (!mTaskLoopCheck.Active()) mTaskLoopCheck.Reset();
                mTaskLoopCheck.Append(str);
            }
        }

        public void Cancel()
        {
            Canceled = true;
            if (mTaskLoopCheck != null)
            {
                mTaskLoopCheck.Canceled = true;
            }
        }

        public void SetInterval(int interval)
        {
            _interval = interval;
            // Also applies to a task already created; otherwise the value is used when the first
            // task is built.
            mTaskLoopCheck?.SetInterval(interval);
        }

        public void SetListener(Action<string,bool> listener)
        {
            mListener = listener;
        }

    }
}
