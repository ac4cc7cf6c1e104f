/*
 * Routes key presses to per-owner key-to-action tables held in one lazily created instance.
 * Callers register a table for an owner object, pass their key events to Handle with that owner,
 * and unregister when done. Handle runs the matching action and marks the event handled. It can
 * also apply a fuse: an unmatched letter key for a registered owner starts a window in which every
 * later key is swallowed. FusingTime is a single field, so the window covers all owners.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using lorverel.util;

namespace lorverel.model.hotkey
{
    public class HotKeyManager
    {
        private static HotKeyManager sInstance;
        private readonly Map<object, Map<Key, Action>> mMap;
        /// <summary>
        /// Timestamp until which keys are swallowed; 0 means no fuse is active.
        /// </summary>
        private long FusingTime = 0;

        private HotKeyManager()
        {
            mMap = new Map<object, Map<Key, Action>>();
        }
        public static HotKeyManager Get()
        {
            return sInstance ?? (sInstance = new HotKeyManager());
        }

        public bool Handle(object owner, KeyEventArgs e,bool enableHotKeyFuse = true)
        {
            if (e.Handled) return false;
            if (!mMap.ContainsKey(owner)) return false;
            var key = e.Key;
            var actions = mMap.Get(owner);
            var match = actions != null && actions.ContainsKey(key);
            if (enableHotKeyFuse)
            {
                var nowTimeStamp = DateUtils.getTimeStamp();
                // Each key that arrives inside the window moves the window another 1000 past now,
                // so a steady run of keys stays swallowed until a gap of 1000 passes.
                if (nowTimeStamp < FusingTime)
                {
                    FusingTime = nowTimeStamp + 1000;
                    e.Handled = true;
                    return false;
                }

                if (!match)
                {
                    // An unmatched letter starts the fuse and is swallowed, but Handle still
                    // returns false; other unmatched keys pass through untouched.
                    if (key >= Key.A && key <= Key.Z)
                    {
                        FusingTime = nowTimeStamp + 1000;
                        e.Handled = true;
                    }
                }
            }

            if (match)
            {
                actions.Get(key)?.Invoke();
                e.Handled = true;
                return true;
            }
            return false;
        }
        public void Register(object owner, Map<Key, Action> actions)
        {
            if(owner == null||actions==null) return;
            // A second registration for the same owner merges its keys into the existing table
            // instead of replacing it.
            if (mMap.ContainsKey(owner))
            {
                mMap.Get(owner).PutAll(actions);
            }else mMap.Put(owner,actions);
            
        }

        public void UnRegister(object owner)
        {
            if (mMap.ContainsKey(owner)) mMap.Remove(owner);
        }
    }
}
