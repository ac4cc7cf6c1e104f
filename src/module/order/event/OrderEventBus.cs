/*
 * Single bus that passes changes to the till order on to every registered watcher. Each NotifyFor
 * method wraps one watcher callback in the inherited Notify. The shown OrderManager raises added,
 * edited and deleted product, payment and clear events. The Clear override copies and empties the
 * watcher list while holding its lock, then calls OnUnregister outside the lock. This way a
 * watcher that registers or unregisters during that callback does not change the list being
 * walked.
 */
using System;
using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.order.@event
{
    /// <summary>
    /// 订单事件总线(单例)：收银台当前订单的变化(会员登录/登出、加减改商品、收款、结账、清空)
    /// 通知给所有登记的 OrderEventWatcher(客显 LedUtils、操作日志 OpDetailUtils、收银页等)。
    /// </summary>
    public class OrderEventBus : EventBus<OrderEventWatcher>
    {
        private static OrderEventBus sInstance;

        private OrderEventBus()
        {
        }

        public static OrderEventBus Get()
        {
            // Created on first use and kept for the life of the process. Unlike OrderManager,
            // nothing here resets it.
            return sInstance ?? (sInstance = new OrderEventBus());
        }

        /// <summary>
        /// 注销全部观察者(主窗口关闭时)
        /// </summary>
        public override void Clear()
        {
            List<OrderEventWatcher> watchers;
            lock (mListWatcher)
            {
                // A snapshot is taken so the callbacks below run after the lock is released.
                watchers = new List<OrderEventWatcher>(mListWatcher);
                mListWatcher.Clear();
            }
            foreach (var watcher in watchers)
            {
                // Each watcher is passed itself.
                watcher.OnUnregister(watcher);
            }
        }

        public void NotifyForMemberLogin(Member member)
        {
            Notify(watcher => watcher.OnMemberLogin(member));
        }

        public void NotifyForMemberLogout(Member member)
        {
            Notify(watcher => watcher.OnMemberLogout(member));
        }

        public void NotifyForAddedPro(OrderPro pro)
        {
            Notify(watcher => watcher.OnAddedPro(pro));
        }

        public void NotifyForDelPro(OrderPro pro)
        {
            Notify(watcher => watcher.OnDelPro(pro));
        }

        public void NotifyForEditPro(OrderPro pro)
        {
            Notify(watcher => watcher.OnEditPro(pro));
        }

        public void NotifyForAddPayMethod(PayMethod payMethod)
        {
            Notify(watcher => watcher.OnAddPayMethod(payMethod));
        }

        public void NotifyForOrderDataChanged()
        {
            Notify(watcher => watcher.OnOrderDataChanged());
        }

        public void NotifyForOrderPreFinish(Order order)
        {
            Notify(watcher => watcher.OnPreFinish(order));
        }

        public void NotifyForOrderFinish(Order order)
        {
            Notify(watcher => watcher.OnFinish(order));
        }

        public void NotifyForClear(Order order)
        {
            Notify(watcher => watcher.OnClear(order));
        }

        /// <summary>
        /// OrderManager.Clear raises NotifyForClear, not this method.
        /// </summary>
        public void NotifyForManualClear(Order order)
        {
            Notify(watcher => watcher.OnManualClear(order));
        }
    }
}
