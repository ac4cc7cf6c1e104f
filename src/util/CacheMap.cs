/*
 * A Map that records each inserted key in a queue and, once it holds more than its limit, removes
 * the oldest half-limit of keys before adding.
 */
using System.Collections.Generic;

namespace lorverel.util
{
    public class CacheMap<K, V> : Map<K, V>
    {
        private int mLimit;
        private Queue<K> mQueueKeys;

        public CacheMap(int limit = 100)
        {
            this.mLimit = limit;
            this.mQueueKeys = new Queue<K>();
        }

        public new void Put(K key, V value, KeyAlreadyExistAction action = KeyAlreadyExistAction.REPLACE)
        {
            // The instance lock keeps eviction, the enqueue and the base insert together for
            // concurrent Put calls.
            lock (this)
            {
                // With the default limit of 100 and distinct keys, the 102nd Put sees 101 entries
                // and first removes the 50 oldest keys.
                if (Count > mLimit)
                {
                    for (int i = 0; i < mLimit / 2; i++)
                    {
                        Remove(mQueueKeys.Dequeue());
                    }
                }

                mQueueKeys.Enqueue(key);
                base.Put(key, value, action);
            }
        }
    }
}
