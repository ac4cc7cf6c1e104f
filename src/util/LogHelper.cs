/*
 * Routes application logging to five named log4net loggers for info, errors, warnings, operator
 * actions and ticket data. Each public method catches and discards its own exceptions, so logging
 * cannot break the caller. Extra objects are serialized to JSON and labelled by position before
 * they are appended.
 */
using System;
using log4net;
using lorverel.module.shop;

namespace lorverel.util
{
    public static class LogHelper
    {
        private static readonly log4net.ILog Loginfo = log4net.LogManager.GetLogger("loginfo");
        private static readonly ILog Logerror = log4net.LogManager.GetLogger("logerror");
        private static readonly ILog LogWarn = log4net.LogManager.GetLogger("logwarn");
        private static readonly ILog Recorder = log4net.LogManager.GetLogger("logOpRecord");
        private static readonly ILog LogTicket = log4net.LogManager.GetLogger("logTicket");

        public static void Info(string info)
        {
            // Passing null for the params array makes obj null, so no values are appended.
            Info(info, null);
        }

        //打印info日志包含空数组
        public static void Info(string info, params object[] obj)
        {
            try
            {
                if (!Loginfo.IsInfoEnabled)
                    return;
                if (obj != null && obj.Length > 0)
                    info = info + "\n" + Arr2Str(obj);
                Loginfo.Info(info);
            }
            catch
            {
            }
        }

        public static void Error(Exception ex, string info = "异常信息")
        {
            try
            {
                if (Logerror.IsErrorEnabled) Logerror.Error(info, ex);
            }
            catch
            {
            }
        }
        public static void Error(string ex)
        {
            // Wraps the text in a new Exception so it goes through the exception overload with the
            // default label.
            Error(new Exception(ex), "异常信息");
        }

        public static void Warn(string warn, Exception ex = null)
        {
            try
            {
                if (LogWarn.IsWarnEnabled) LogWarn.Warn(warn, ex);
            }
            catch
            {
            }
        }
        public static void Warn(Exception ex, string warn)
        {
            Warn(warn, ex);
        }

        public static void Warn(string cause, params object[] obj)
        {
            try
            {
                if (!LogWarn.IsWarnEnabled)
                    return;
                // Each warning is written as one JSON object holding the cause plus shop id, app
                // version and device serial number.
                var p = new Map<string, string>();
                p.Put("cause", cause);
                p.Put("shop_id", LocalData.Get("SHOP_ID",""));
                p.Put("version", AppInfo.getVerNo());
                p.Put("sn", DeviceUtils.getSN());
                //拼接参数（有可能不是一个变量）
                if (obj != null)
                    for (var i = 0; i < obj.Length; i++)
                    {
                        // Labels here start at zero: for (x, null, y) the entries are value0: and
                        // value2:. The null is skipped but its index is kept.
                        var o = obj[i];
                        if (o != null)
                            p.Put(string.Format("value{0}:", i), JsonUtils.ToJson(o));
                    }

                LogWarn.Warn(JsonUtils.ToJson(p));
            }
            catch
            {
            }
        }

        public static void OpRecord(string op)
        {
            OpRecord(op, null);
        }

        public static void OpRecord(string op, params object[] obj)
        {
            try
            {
                if (!Recorder.IsInfoEnabled)
                    return;
                var info = "";
                // When a current staff member is set, the record starts with their name and staff
                // number.
                var staff = ShopConfigUtils.Get().GetCurStaff();
                if (staff != null)
                    info = "员工：" + staff.name + "，工号：" + staff.no + " \n";
                info += op;
                if (obj != null && obj.Length > 0)
                    info = info + "\n" + Arr2Str(obj);
                Recorder.Info(info);
            }
            catch
            {
            }
        }

        public static void Ticket(string data)
        {
            try
            {
                if (LogTicket.IsErrorEnabled) LogTicket.Info(data);
            }
            catch
            {
            }
        }

        //数组转封装类，再类转字符串
        private static string Arr2Str(object[] obj)
        {
            if (obj == null || obj.Length == 0) return "";

            // Unlike the warning overload, labels start at one: (x, null, y) gives value1: and
            // value3:.
            var p = new Map<string, string>();
            for (var i = 0; i < obj.Length; i++)
            {
                var o = obj[i];
                if (o != null)
                    p.Put(string.Format("value{0}:", i + 1), JsonUtils.ToJson(o));
            }

            return JsonUtils.ToJson(p);
        }
    }
}
