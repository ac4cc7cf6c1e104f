/*
 * Starts the runtime installer shipped under extend\webruntime in the application's base
 * directory; if starting it throws, it logs a warning and shows a modal hint dialog naming the
 * expected path.
 */
using System;
using System.Diagnostics;
using System.Windows;
using lorverel.util;
using lorverel.view.dialog;

namespace lorverel.util
{
    public static class ProcessStartUtile
    {
        public static void ProcessStart()
        {
            string appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            string batFile = appBaseDir + @"extend\webruntime\MicrosoftEdgeWebview2Setup.exe";
            try
            {
                // Process.Start returns once the installer is launched; it does not wait for the
                // installer to finish.
                Process.Start(batFile);

            }
            catch (Exception e)
            {
                string hintInfo = "安装失败，却查看安装路径下extend\\webruntime\\MicrosoftEdgeWebview2Setup.exe文件是否存在";
                LogHelper.Warn(hintInfo + e.Message);
                var dialog = new HintDialog(null, true);
                dialog.SetHint(hintInfo);

                dialog.ShowDialog();
                return;
            }
        }
    }
}
