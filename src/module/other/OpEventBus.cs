/*
 * Event bus instance for cashier operations, created on the first call to Get and returned from
 * then on; NotifySearchMember forwards the keyword to each registered watcher through the base
 * class's Notify.
 */
using lorverel.util;

namespace lorverel.module.other
{
    /// <summary>
    /// 操作事件总线(单例)：打开支付/设置窗口、查询会员等收银员操作通知给登记的 OpEventWatcher。
    /// </summary>
    public class OpEventBus : EventBus<OpEventWatcher>
    {
        private static OpEventBus sInstance;

        private OpEventBus()
        {
        }

        public static OpEventBus Get()
        {
            return sInstance ?? (sInstance = new OpEventBus());
        }

        public void NotifySearchMember(string keyword)
        {
            Notify(watcher => watcher.OnSearchMember(keyword));
        }
    }
}
