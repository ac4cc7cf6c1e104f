/*
 * Keeps one customer-facing window on a second monitor and sends order, weighing and scale-status
 * updates to it. Every public update goes first through RunOnUi, which runs the work on the WPF
 * dispatcher thread, and then through GetWindow. GetWindow opens the window on first use, but only
 * when at least two screens exist. A Closed handler clears the cached window so that the next
 * update reopens it. Release drops the singleton and closes any window that is open.
 */
using System;
using System.Windows;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.util;
using lorverel.view.window.vice;

namespace lorverel.view.window
{
    /// <summary>
    /// 客显副屏：接了第二块屏幕时在上面打开 ViceMainWindow(广告、当前订单、称重信息)，
    /// 收银页和支付窗口经它把订单送上去。只有一块屏幕时什么都不做。
    /// </summary>
    public class ViceScreenManager
    {
        private static ViceScreenManager sInstance;

        private ViceMainWindow mWindow;

        private ViceScreenManager()
        {
        }

        public static ViceScreenManager Get()
        {
            return sInstance ?? (sInstance = new ViceScreenManager());
        }

        /// <summary>
        /// 关闭副屏窗口(主窗口关闭时)
        /// </summary>
        public static void Release()
        {
            var manager = sInstance;
            // Clearing the instance first means a later Get builds a fresh manager instead of
            // reusing the one whose window is being closed.
            sInstance = null;
            if (manager?.mWindow == null) return;
            var window = manager.mWindow;
            manager.mWindow = null;
            RunOnUi(() => window.Close());
        }

        /// <summary>
        /// 显示收银台当前订单
        /// </summary>
        public void ShowOrder()
        {
            ShowOrder(OrderManager.Get().GetOrder());
        }

        public void ShowOrder(Order order)
        {
            RunOnUi(() =>
            {
                var window = GetWindow();
                window?.RefreshOrder(order);
            });
        }

        /// <summary>
        /// 显示称重商品的单价、总价和重量
        /// </summary>
        public void ShowOrderPro(string proPrices, string weightProPrice, string weight)
        {
            RunOnUi(() =>
            {
                var window = GetWindow();
                window?.ShowOrderPro(proPrices, weightProPrice, weight);
            });
        }

        /// <summary>
        /// 显示电子秤稳定状态：0 未稳重，其他为稳重
        /// </summary>
        public void ShowScaleStatus(int status)
        {
            RunOnUi(() =>
            {
                var window = GetWindow();
                window?.ShowScaleStatus(status);
            });
        }

        /// <summary>
        /// 只有一块屏幕时返回 null；窗口被关掉后下次再打开
        /// </summary>
        private ViceMainWindow GetWindow()
        {
            if (mWindow != null) return mWindow;
            if (System.Windows.Forms.Screen.AllScreens.Length < 2) return null;
            try
            {
                var window = new ViceMainWindow();
                window.Closed += (o, e) =>
                {
                    // The identity check stops a late Closed event from an older window from
                    // clearing a newer window that is already cached.
                    if (mWindow == window) mWindow = null;
                };
                mWindow = window;
                window.Show();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "打开副屏异常");
                mWindow = null;
            }
            return mWindow;
        }

        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no running WPF application the update is dropped. From a worker thread,
            // BeginInvoke only queues the work, so the call returns before the window changes.
            if (dispatcher == null) return;
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
