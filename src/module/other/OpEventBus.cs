using System;
using System.Collections.Generic;
using lorverel.util;

namespace lorverel.module.other
{
    /// <summary>
    /// 操作事件总线(单例)：打开支付/设置窗口、查询会员等收银员操作通知给登记的 OpEventWatcher。
    /// </summary>
    public class OpEventBus
    {
        private static OpEventBus sInstance;

        private readonly List<OpEventWatcher> mListWatcher = new List<OpEventWatcher>();

        private OpEventBus()
        {
        }

        public static OpEventBus Get()
        {
            return sInstance ?? (sInstance = new OpEventBus());
        }

        public void Register(OpEventWatcher watcher)
        {
            if (watcher == null) return;
            lock (mListWatcher)
            {
                if (!mListWatcher.Contains(watcher)) mListWatcher.Add(watcher);
            }
        }

        public void Unregister(OpEventWatcher watcher)
        {
            lock (mListWatcher)
            {
                mListWatcher.Remove(watcher);
            }
        }

        public void Clear()
        {
            lock (mListWatcher)
            {
                mListWatcher.Clear();
            }
        }

        private void Notify(Action<OpEventWatcher> action)
        {
            List<OpEventWatcher> watchers;
            lock (mListWatcher)
            {
                watchers = new List<OpEventWatcher>(mListWatcher);
            }
            foreach (var watcher in watchers)
            {
                try
                {
                    action(watcher);
                }
                catch (Exception e)
                {
                    LogHelper.Error(e, "操作事件通知异常");
                }
            }
        }

        public void NotifySearchMember(string keyword)
        {
            Notify(watcher => watcher.OnSearchMember(keyword));
        }
    }
}
