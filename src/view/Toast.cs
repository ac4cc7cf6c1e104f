using HandyControl.Controls;
using HandyControl.Data;
using System;

namespace lorverel.view
{
    /// <summary>
    /// 带动画提示文字
    /// </summary>
    public static class Toast
    {
        /// <summary>
        /// 提示文字(代码是都知道文字意思，就不写相应的文档了，字面意思理解即可)
        /// </summary>
        /// <param name="msg">提示文字</param>
        /// <param name="waitTime">等待时间，秒</param>
        public static void Waring(string msg, int waitTime = 2)
        {
            Growl.Warning(Gen(msg, waitTime));
        }

        public static void Success(string msg, int waitTime = 2)
        {
            Growl.Success(Gen(msg, waitTime));
        }

        public static void Error(string msg, int waitTime = 2)
        {
            Growl.Error(Gen(msg, waitTime));
        }

        public static void Info(string msg, int waitTime = 2)
        {
            Growl.Info(Gen(msg, waitTime));
        }


        /// <summary>
        /// The Global variants wrap the call in try/catch, so any exception from Growl is ignored
        /// and never reaches the caller.
        /// </summary>
        public static void WaringGlobal(string msg, int waitTime = 2)
        {
            try
            {
                Growl.WarningGlobal(Gen(msg, waitTime));
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        public static void SuccessGlobal(string msg, int waitTime = 2)
        {
            try
            {
                Growl.SuccessGlobal(Gen(msg, waitTime));
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        public static void ErrorGlobal(string msg, int waitTime = 2)
        {
            try
            {
                Growl.ErrorGlobal(Gen(msg, waitTime));
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        public static void InfoGlobal(string msg, int waitTime = 2)
        {
            try
            {
                Growl.InfoGlobal(Gen(msg, waitTime));
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// waitTime is in seconds; for example, Info("x") shows its notice for the default 2
        /// seconds.
        /// </summary>
        private static GrowlInfo Gen(string msg, int waitTime = 2)
        {
            return new GrowlInfo {Message = msg, WaitTime = waitTime};
        }
    }
}
