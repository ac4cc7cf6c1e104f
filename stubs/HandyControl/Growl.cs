// Stand-in for HandyControl's Growl (no registry here serves it): short notices stacked in the
// panel that the active window registered with SetGrowlParent, each removed after its WaitTime.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Data;

namespace HandyControl.Controls
{
    public static class Growl
    {
        private static Panel sParent;

        /// <summary>Routes notices to panel while isParent is set; clearing it releases the panel.</summary>
        public static void SetGrowlParent(Panel panel, bool isParent)
        {
            if (isParent)
            {
                sParent = panel;
            }
            else if (sParent == panel)
            {
                sParent = null;
            }
        }

        public static void Info(GrowlInfo info) => Show(info, Brushes.SteelBlue);

        public static void Success(GrowlInfo info) => Show(info, Brushes.SeaGreen);

        public static void Warning(GrowlInfo info) => Show(info, Brushes.DarkOrange);

        public static void Error(GrowlInfo info) => Show(info, Brushes.Firebrick);

        /// <summary>
        /// In this stub the Global variants use the same registered panel and show nothing when no
        /// panel is set. In HandyControl, global notices appear in a desktop window of their own
        /// and need no parent.
        /// </summary>
        public static void InfoGlobal(GrowlInfo info) => Info(info);

        public static void SuccessGlobal(GrowlInfo info) => Success(info);

        public static void WarningGlobal(GrowlInfo info) => Warning(info);

        public static void ErrorGlobal(GrowlInfo info) => Error(info);

        private static void Show(GrowlInfo info, Brush background)
        {
            var panel = sParent;
            if (panel == null || info == null)
            {
                return;
            }
            panel.Dispatcher.Invoke(() =>
            {
                var notice = new Border
                {
                    Background = background,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(4),
                    Padding = new Thickness(12, 8, 12, 8),
                    Child = new TextBlock { Text = info.Message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap }
                };
                panel.Children.Add(notice);
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, info.WaitTime)) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    panel.Children.Remove(notice);
                };
                timer.Start();
            });
        }
    }
}
