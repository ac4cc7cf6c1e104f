/*
 * Routes WPF key events to actions registered per owner object, through one singleton. Handle
 * finds the owner's key map, runs the bound action and marks the event handled. With fuse enabled,
 * a letter key that is not bound starts a one-second cooldown. During the cooldown every fused key
 * is swallowed and pushes the cooldown further out.
 */
using System;
using System.Windows.Input;
using lorverel.util;

namespace lorverel.hotkey
{
    public class HotKeyManager
    {
        private readonly Map<object, Map<Key, Action>> mMap;
        private HotKeyManager()
        {
            mMap = new Map<object, Map<Key, Action>>();
        }
        private static HotKeyManager sInstance;

        public static HotKeyManager Get()
        {
            return sInstance ?? (sInstance = new HotKeyManager());
        }

        /// <summary>
        /// One cooldown deadline shared by all owners. Example: an unbound letter at T sets it to
        /// T+1000; a key at T+400 is swallowed, bound or not, and moves it to T+1400.
        /// </summary>
        private long FusingTime = 0;

        /** 熔断的意思是当处理热键时,阻止事件网上冒泡,进而避免不必要消息的处理
            主要处理方式是将事件handled
         */
        public bool Handle(object owner, KeyEventArgs e, bool enableHotKeyFuse = false)
        {
            // Events already handled elsewhere, and owners that never registered, return false
            // before the fuse runs.
            if (e.Handled || !mMap.ContainsKey(owner)) return false;
            var key = e.Key;
            Map<Key, Action> actions = mMap.Get(owner);
            var keyIsInMap = actions != null && actions.ContainsKey(key);
            if(enableHotKeyFuse)
            {
                //启动热键熔断机制
                // 1.如果处于冷却期,直接将事件处理
                // 2.如果熔断热键设置中不存在当前按键,则进入冷却
                // 3.如果当前处于热键设置中,则重置冷却
                long curTime = lorverel.util.DateUtils.getTimeStamp();
                if (curTime < FusingTime)
                {
                    //处于冷却期
                    FusingTime = curTime + 1000;
                    e.Handled = true;
                    return false;
                }
                if (!keyIsInMap && ( key >= Key.A && key <= Key.Z))
                {
                    // 当遇到字母但不在快捷键中,则进入冷却时间
                    FusingTime = curTime + 1000;
                    e.Handled = true;
                }
            }
            // An unbound key returns false even when the fuse has just marked the event handled.
            if (!keyIsInMap) return false;
            actions.Get(key)?.Invoke();
            e.Handled = true;
            return true;

        }

        /// <summary>
        ///  注册快捷键
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="actions"></param>
        public void Register(object owner, Map<Key, Action> actions)
        {
            if (owner == null || actions == null) return;
            if (mMap.ContainsKey(owner))
            {
                // A repeated Register merges into the owner's existing map, so new keys replace
                // earlier actions and other keys stay.
                mMap.Get(owner).PutAll(actions);
            }
            else
            {
                mMap.Put(owner, actions);
            }
        }


        public void UnRegister(object owner)
        {
            if (mMap.ContainsKey(owner)) mMap.Remove(owner);
        }
    }
}
