/*
 * Starts the WPF application as a single instance, sets up log4net, and routes unhandled UI
 * exceptions either to a remote log endpoint or to a dialog. A named kernel mutex detects a second
 * launch. The persisted restartFlag setting lets a launch through while an earlier process still
 * holds the mutex; Restart, CloseApp and the dialog's re-login action set it before shutting down.
 * OnStartup resets it to "false" right after the check, so only the next launch is exempt.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using lorverel.module.runnable;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.view.window;
using Debug = lorverel.util.Debug;

namespace lorverel
{
    /// <summary>
    ///     App.xaml 的交互逻辑
    /// </summary>
    public partial class App
    {
        // 创建Mutex成功时GetLastError返回零
        // 如果要求的互斥量对象已经存在GetLastError将ERROR_ALREADY_EXISTS
        private const int ErrorAlreadyExists = 183;

        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateMutex(int lpSecurityAttributes, bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        protected override void OnStartup(StartupEventArgs e)
        {
            EnableTouchMode();

            base.OnStartup(e);

            // If a mutex named lorverel already exists, Win32 still returns a handle but sets the
            // last error to 183. The launch then stops here unless restartFlag is "true".
            var mutex = CreateMutex(0, true, "lorverel");
            if (GetLastError() == ErrorAlreadyExists)
                if (!Config.Get("restartFlag", "false", "lorsalia_lorverel").Equals("true"))
                {
                    Current.Shutdown();
                    return;
                }

            // Reset so that a later ordinary second launch is refused again.
            Config.Set("restartFlag", "false", "lorsalia_lorverel");

            var log4netConfigPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"Log\log4net.config";
            var configFile = new FileInfo(log4netConfigPath);
            // The config is read from Log\log4net.config under the application base directory.
            log4net.Config.XmlConfigurator.Configure(configFile);

            // 系统异常捕获
            DispatcherUnhandledException += (sender, args) =>
            {
                var ex = args.Exception;
                LogHelper.Error(ex, "程序崩溃异常");
                // Marking the exception handled keeps the dispatcher and the application running
                // after the error is logged and reported.
                args.Handled = true;
                HandlerException(ex);
            };

            // 其他异常捕获
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // Exceptions from other threads are only serialized and logged as a warning;
                // HandlerException is not called for them.
                LogHelper.Warn(JsonUtils.ToJson(args.ExceptionObject), "子线程序崩溃异常");
            };
        }

        private static void EnableTouchMode()
        {
            // 处理触摸屏延迟问题
            if (Tablet.TabletDevices.Count <= 0) return;

            // If Current.MainWindow is not set yet at this point, nothing is subscribed.
            var main = Current.MainWindow;
            if (main == null) return;

            // The handlers are empty: subscribing to the touch and preview touch events on the
            // main window is the whole effect of this method.
            main.TouchUp += (sender, args) => { };
            main.TouchDown += (sender, args) => { };
            main.TouchMove += (sender, args) => { };
            main.PreviewTouchUp += (sender, args) => { };
            main.PreviewTouchDown += (sender, args) => { };
            main.PreviewTouchMove += (sender, args) => { };
        }

        private static void HandlerException(Exception exception)
        {
            // When Debug.debug is false, the exception's message, source, type name, Data and
            // stack trace are serialized as JSON under "data" and posted to ApiClient.COMMIT_LOG.
            // Otherwise a dialog is shown instead.
            if (!Debug.debug)
            {
                var m = new Map<string, string>();
                m.Put("msg", "pos代码异常");
                m.Put("data", JsonUtils.ToJson(new Map<string, string>
                    {
                        { "exception", exception.Message },
                        { "source", exception.Source },
                        { "className", exception.GetType().FullName },
                        { "data", exception.Data.ToString() },
                        { "stackTrace", exception.StackTrace }
                    }
                ));
                HttpRequester.Post<LorsaliaResult<object>>(ApiClient.COMMIT_LOG, m, null);
            }
            else
            {
                TaskManager.RunOnUiThread(() =>
                    {
                        var dialog = new AlertDialog(null);
                        // The listeners are given in the same order as the two button texts, so
                        // dialog.Close pairs with the first and the restart action with the
                        // second.
                        dialog.SetClickListener(dialog.Close, () =>
                        {
                            // Both flags are persisted before restarting, so the new process
                            // passes the single-instance check in OnStartup while this one is
                            // still shutting down.
                            Config.Set("reLoginFlag", "true", "lorsalia_lorverel");
                            Config.Set("restartFlag", "true", "lorsalia_lorverel");
                            System.Windows.Forms.Application.Restart();
                            Current.Shutdown();
                        });
                        dialog.SetHint("发生异常：" + exception.StackTrace)
                            .SetText("继续使用", "重新登录");
                        dialog.ShowDialog();
                    }
                );
            }
        }

        /// <summary>
        /// Sets restartFlag first so the relaunched process gets past the mutex check in OnStartup.
        /// Then it starts a new instance and shuts this one down.
        /// </summary>
        public static void Restart()
        {
            Config.Set("restartFlag", "true", "lorsalia_lorverel");

            System.Windows.Forms.Application.Restart();
            Current.Shutdown();
        }

        public static void CloseApp()
        {
            // Sets the same flag as Restart without launching anything, so the next start after
            // closing is also let past the mutex check.
            Config.Set("restartFlag", "true", "lorsalia_lorverel");

            Current.Shutdown();
        }
    }
}
