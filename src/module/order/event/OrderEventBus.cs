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
    public class OrderEventBus
    {
        private static OrderEventBus sInstance;

        private readonly List<OrderEventWatcher> mListWatcher = new List<OrderEventWatcher>();

        private OrderEventBus()
        {
        }

        public static OrderEventBus Get()
        {
            return sInstance ?? (sInstance = new OrderEventBus());
        }

        /// <summary>
        /// 同一个观察者只登记一次
        /// </summary>
        public void Register(OrderEventWatcher watcher)
        {
            if (watcher == null) return;
            lock (mListWatcher)
            {
                if (!mListWatcher.Contains(watcher)) mListWatcher.Add(watcher);
            }
        }

        public void Unregister(OrderEventWatcher watcher)
        {
            if (watcher == null) return;
            bool removed;
            lock (mListWatcher)
            {
                removed = mListWatcher.Remove(watcher);
            }
            if (removed) watcher.OnUnregister(watcher);
        }

        /// <summary>
        /// 注销全部观察者(主窗口关闭时)
        /// </summary>
        public void Clear()
        {
            List<OrderEventWatcher> watchers;
            lock (mListWatcher)
            {
                watchers = new List<OrderEventWatcher>(mListWatcher);
                mListWatcher.Clear();
            }
            foreach (var watcher in watchers)
            {
                watcher.OnUnregister(watcher);
            }
        }

        /// <summary>
        /// 在调用者的线程上依次通知；一个观察者出错只记日志，不影响其他观察者
        /// </summary>
        private void Notify(Action<OrderEventWatcher> action)
        {
            List<OrderEventWatcher> watchers;
            lock (mListWatcher)
            {
                watchers = new List<OrderEventWatcher>(mListWatcher);
            }
            foreach (var watcher in watchers)
            {
                try
                {
                    action(watcher);
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "订单事件通知异常");
                }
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

        public void NotifyForManualClear(Order order)
        {
            Notify(watcher => watcher.OnManualClear(order));
        }
    }
}
