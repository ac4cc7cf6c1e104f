/*
 * Gathers a scan gun's keystrokes into one code string. Reset marks the task active and calls
 * ExecAsync. Append adds each piece of trimmed text to a shared buffer under a lock, and ends
 * collection when the text has a line break. Go polls about every 50 ms and stops once the buffer
 * has stayed unchanged for mInterval milliseconds or collection has ended. It then returns the
 * buffer and clears it for the next scan.
 */
using System;
using System.Text;
using lorverel.module.runnable.task;

namespace lorverel.hardware.scangun 
{
    public class LoopCheckTask : BaseTask<String>
    {
        private readonly StringBuilder mStringBuilder;

        private bool mIsActive { get; set; }
        private int mInterval = 300;
        public bool Canceled = false;
        public LoopCheckTask()
        {
            mStringBuilder = new StringBuilder();
        }

        protected override String Go()
        {
            var result = "";
            DateTime lastModifyTime = DateTime.Now;
            while (mIsActive)
            {

                if(Canceled)
                {
                    //任务被取消
					Error("键盘轮询已取消", "1");
                }
                // Quiet-period check: with mInterval 300 and the last change seen at t, a pass at
                // t+350 ends the loop.
                if (lastModifyTime.AddMilliseconds(mInterval) < DateTime.Now)
                    break;
                Sleep(50);
                lock (this)
                {
                    string currentRes = mStringBuilder.ToString();
                    if (!currentRes.Equals(result))
                    {
                        lastModifyTime = DateTime.Now;
                        result = currentRes;
                    }
                }
            }
            // Reads the whole buffer (keys that came after the last pass, or before the first one
            // when Enter ends the code early, are kept), then clears it so the next scan starts empty.
            mIsActive = false;
            lock (this) { result = mStringBuilder.ToString(); mStringBuilder.Clear(); }
            return result;
        }

        public void Append(String code)
        {

            // A newline or carriage return ends a scanned code, so Go stops on its next pass
            // without waiting out the quiet period.
            if (code.Contains("\n") || code.Contains("\r"))
            {
                mIsActive = false;
            }

            lock (this)
            {
                mStringBuilder.Append(code.Trim());
            }
        }

        public bool Active()
        {
            return mIsActive;
        }


        public void Reset()
        {
            mIsActive = true;
            ExecAsync();
        }

        public void SetInterval(int interval)
        {
            mInterval = interval;
        }
    }
}
