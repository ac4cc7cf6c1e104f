/*
 * Logs a message as a warning and, outside debug mode, posts it to the server log endpoint
 * together with the shop id, app version and device id. The single instance holds no state. Errors
 * while building or sending the upload are logged rather than passed to the caller.
 */
using System;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;

namespace lorverel.util
{
    /// <summary>
    /// 记录程序内的异常情况：写入警告日志；发布版另提交到服务器日志（COMMIT_LOG），与崩溃上报同一接口
    /// </summary>
    public class ErrorRecorder
    {
        private static ErrorRecorder sInstance;

        public static ErrorRecorder Get()
        {
            return sInstance ?? (sInstance = new ErrorRecorder());
        }

        private ErrorRecorder()
        {
        }

        public void Commit(string msg)
        {
            // The local warning is written first, so it is kept even in debug mode or when the
            // upload fails.
            LogHelper.Warn(msg, (Exception)null);
            if (Debug.debug) return;
            try
            {
                var m = new Map<string, string>();
                m.Put("msg", msg);
                // The context fields are serialized into one JSON string that travels in the data
                // parameter.
                m.Put("data", JsonUtils.ToJson(new Map<string, string>
                {
                    { "shop_id", LocalData.Get("SHOP_ID", "") },
                    { "version", AppInfo.getVerNo() },
                    { "sn", DeviceUtils.getSN() }
                }));
                // No callback is passed, so the server's reply is not examined here.
                HttpRequester.Post<LorsaliaResult<object>>(ApiClient.COMMIT_LOG, m, null);
            }
            catch (Exception e)
            {
                LogHelper.Warn(e, "提交错误记录失败");
            }
        }
    }
}
