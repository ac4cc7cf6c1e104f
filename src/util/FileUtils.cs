/*
 * Opens a path through the shell so that its associated program handles it. A failure to start is
 * logged and, when err is given, passed to it with the exception message.
 */
using System;
using System.Diagnostics;

namespace lorverel.util
{
    public static class FileUtils
    {
        /// <summary>
        /// 用系统关联的程序打开文件（exe 即运行）；失败时记日志并把原因交给 err
        /// </summary>
        public static void OpenFile(string path, Action<string> err = null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                LogHelper.Warn(e, "打开文件失败：" + path);
                err?.Invoke("打开文件失败：" + e.Message);
            }
        }
    }
}
