/*
 * Base class for typed observer lists; subclasses call Notify with an action that invokes one
 * watcher callback. Register and Clear lock the list. Notify takes a snapshot of the list under
 * the lock and runs the actions outside it, so watchers added or cleared during a notification do
 * not change the current round.
 */
using System;
using System.Collections.Generic;

namespace lorverel.util
{
    /// <summary>
    /// 事件总线的公共部分：登记/清空观察者，并在调用者的线程上依次通知。
    /// </summary>
    public abstract class EventBus<TWatcher> where TWatcher : class
    {
        /// <summary>
        /// This list is also the lock object for every access to it.
        /// </summary>
        protected readonly List<TWatcher> mListWatcher = new List<TWatcher>();

        /// <summary>
        /// 同一个观察者只登记一次
        /// </summary>
        public void Register(TWatcher watcher)
        {
            if (watcher == null) return;
            lock (mListWatcher)
            {
                if (!mListWatcher.Contains(watcher)) mListWatcher.Add(watcher);
            }
        }

        public virtual void Clear()
        {
            lock (mListWatcher)
            {
                mListWatcher.Clear();
            }
        }

        protected void Notify(Action<TWatcher> action)
        {
            List<TWatcher> watchers;
            lock (mListWatcher)
            {
                // Because the loop runs over a copy, callbacks can change the list without
                // breaking it. An exception from one action stops the watchers after it from being
                // notified.
                watchers = new List<TWatcher>(mListWatcher);
            }
            foreach (var watcher in watchers)
            {
                action(watcher);
            }
        }
    }
}
