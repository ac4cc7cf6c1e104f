/*
 * Shows short notifications. The single-message methods wrap text and a wait time in seconds into
 * a HandyControl GrowlInfo for in-window or global Growl display. The overloads taking a
 * ToastPosition build their own popup over the active window and close it with a timer. The global
 * variants swallow any exception from Growl, so a failed notification never reaches the caller.
 */
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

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
            // waitTime is passed through unchanged as GrowlInfo.WaitTime; unlike ShowAt, no lower
            // bound is applied here.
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
        /// 在当前窗口的指定位置提示, waitTime 为秒
        /// </summary>
        public static void Success(string msg, ToastPosition position, int waitTime = 2)
        {
            // Green background. Waring below uses dark orange and is otherwise identical.
            ShowAt(msg, position, waitTime, Brushes.SeaGreen);
        }

        public static void Waring(string msg, ToastPosition position, int waitTime = 2)
        {
            ShowAt(msg, position, waitTime, Brushes.DarkOrange);
        }

        /// <summary>
        /// 在激活的窗口(没有则主窗口)上弹出提示, 到时自动关闭
        /// </summary>
        private static void ShowAt(string msg, ToastPosition position, int waitTime, Brush background)
        {
            var app = Application.Current;
            if (app == null) return;
            // Invoke runs the body synchronously on the UI thread, so this can be called from
            // worker threads, and the caller waits until the popup is opened.
            app.Dispatcher.Invoke(() =>
            {
                // Falls back to MainWindow when no window is active. A missing or hidden owner
                // means nothing is shown.
                var owner = app.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
                if (owner == null || !owner.IsVisible) return;
                var notice = new Border
                {
                    Background = background,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(16, 10, 16, 10),
                    Child = new TextBlock
                        { Text = msg, Foreground = Brushes.White, FontSize = 16, TextWrapping = TextWrapping.Wrap }
                };
                // Measuring against the owner's width with unlimited height lets the text wrap to
                // the window. It also yields the box size used to center and place the notice.
                notice.Measure(new Size(owner.ActualWidth, double.PositiveInfinity));
                var size = notice.DesiredSize;
                double top;
                // Offsets are from the owner's top-left corner. With an owner 600 high and a
                // notice 44 high, TOP gives 40, CENTER gives (600-44)/2 = 278, and any other
                // position gives 600-44-80 = 476.
                switch (position)
                {
                    case ToastPosition.TOP:
                        top = 40;
                        break;
                    case ToastPosition.CENTER:
                        top = (owner.ActualHeight - size.Height) / 2;
                        break;
                    default:
                        top = owner.ActualHeight - size.Height - 80;
                        break;
                }

                // HorizontalOffset centers the notice: an 800-wide owner and a 200-wide notice
                // give 300. StaysOpen keeps it visible until the timer closes it.
                var popup = new Popup
                {
                    Child = notice,
                    AllowsTransparency = true,
                    StaysOpen = true,
                    PlacementTarget = owner,
                    Placement = PlacementMode.Relative,
                    HorizontalOffset = (owner.ActualWidth - size.Width) / 2,
                    VerticalOffset = top,
                    IsOpen = true
                };
                // A waitTime of zero or less is raised to one second.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, waitTime)) };
                timer.Tick += (o, e) =>
                {
                    // The timer stops on its first tick, so the popup is closed only once.
                    timer.Stop();
                    popup.IsOpen = false;
                };
                timer.Start();
            });
        }

        private static GrowlInfo Gen(string msg, int waitTime = 2)
        {
            // Only Message and WaitTime are set; other GrowlInfo settings keep their defaults.
            return new GrowlInfo {Message = msg, WaitTime = waitTime};
        }
    }
}
