/*
 * Stores each value with an absolute expiry time, equal to the current timestamp plus the given
 * milliseconds, in a concurrent dictionary. Expired entries are removed lazily, only when Get
 * reads them.
 */
using System;
using System.Collections.Concurrent;

namespace lorverel.util
{
    /// <summary>
    /// 带有效期的键值表：每项在放入后经过给定毫秒数即失效，Get 取不到失效项
    /// </summary>
    public class ExpiringMap<T>
    {
        private readonly ConcurrentDictionary<string, Pair<long, T>> mMap = new ConcurrentDictionary<string, Pair<long, T>>();

        /// <summary>
        /// 放入一项，expireMillis 毫秒后失效
        /// </summary>
        public void Put(string key, T value, long expireMillis)
        {
            // Replaces any existing entry for the key and restarts its timer. Example: a put at
            // time 1000 with 500 expires at 1500.
            mMap[key] = new Pair<long, T>(DateUtils.getTimeStamp() + expireMillis, value);
        }

        /// <summary>
        /// 取未失效的项；没有或已失效时为 default
        /// </summary>
        public T Get(string key)
        {
            if (!mMap.TryGetValue(key, out var entry)) return default(T);
            // An entry is valid only while its expiry is strictly later than now; in the example
            // above it counts as expired at exactly 1500.
            if (entry.First > DateUtils.getTimeStamp()) return entry.Second;
            mMap.TryRemove(key, out _);
            return default(T);
        }
    }
}
