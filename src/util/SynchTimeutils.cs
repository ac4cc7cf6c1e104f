/*
 * Fetches the server time and, when the local clock is two minutes or more away from it, sets the
 * Windows system clock through kernel32's SetSystemTime. Any exception along the way is logged at
 * info level and swallowed.
 */
using System;
using System.Runtime.InteropServices;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;

namespace lorverel.util 
{
    public static class SynchTimeutils
    {

        /// <summary>
        /// Field order and 16-bit sizes follow the Win32 SYSTEMTIME layout, which sequential layout
        /// keeps for the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public System.UInt16 Year;

            public System.UInt16 Month;

            public System.UInt16 DayOfWeek;

            public System.UInt16 Day;

            public System.UInt16 Hour;

            public System.UInt16 Minute;

            public System.UInt16 Second;

            public System.UInt16 Milliseconds;
        }      
        /// <summary>
        /// 修改系统时间
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME st);

        public static void SynchTime()
        {
            try
            {
                GetServerTimeResult result = HttpRequester
                    .PostSync<GetServerTimeResult>(ApiClient.GET_SERVER_TIME, new ParamsMap());
                // A failed reply leaves the clock unchanged.
                if (!result.IsSucceed())
                    return;
                long serverTimeStamp = result.result.time;
                long nativeTimestamp = DateUtils.getTimeStampSeconds();
                DateTime serverDateTime = DateUtils.FormatDate(serverTimeStamp + "", true);
                // A difference under 120 between the server timestamp and the local seconds
                // timestamp leaves the clock unchanged.
                if (Math.Abs(nativeTimestamp - serverTimeStamp) < 120)
                    return;
                // SetSystemTime takes UTC, so the server time is converted first; DayOfWeek stays
                // 0, and SetSystemTime ignores that field.
                serverDateTime = serverDateTime.ToUniversalTime();
                var st = new SYSTEMTIME
                {
                    Year = (System.UInt16)serverDateTime.Year,//年
                    Month = (System.UInt16)serverDateTime.Month, //月
                    Day = (System.UInt16)serverDateTime.Day,//日
                    Hour = (System.UInt16)serverDateTime.Hour,//小时
                    Minute = (System.UInt16)serverDateTime.Minute,//分钟
                    Second = (System.UInt16)serverDateTime.Second, //秒
                    Milliseconds = (System.UInt16)serverDateTime.Millisecond
                };
                // Changing the clock needs the process to hold the system-time privilege.
                SetSystemTime(ref st);//设置系统时间
            }
            catch (Exception e)
            {
                LogHelper.Info("修改时间异常：" + e.Message);
            }
        }
    }
}
