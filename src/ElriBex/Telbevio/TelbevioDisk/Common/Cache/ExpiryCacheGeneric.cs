/*
 * Holds values for one minute after they were last set. The indexer stores each value with
 * DateTime.Now, and a read after the lifetime removes the entry and returns null. A null result
 * therefore means either missing or expired. Every member locks syncRoot, which SyncRoot exposes.
 */
namespace ElriBex.Telbevio.TelbevioDisk.Common.Cache {

    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 登録から一定時間(既定1分)を過ぎた値を無効とみなすキャッシュ
    /// </summary>
    public class ExpiryCacheGeneric<TKey, TValue> where TValue : class {

        private Dictionary<TKey, KeyValuePair<DateTime, TValue>> items = new Dictionary<TKey, KeyValuePair<DateTime, TValue>>();
        private object syncRoot = new object();
        private TimeSpan lifetime = TimeSpan.FromMinutes(1);

        public object SyncRoot { get { return syncRoot; } }

        /// <summary>
        /// 無いか期限切れならnull。設定すると登録時刻を更新します。
        /// </summary>
        public TValue this[TKey key] {
            get {
                lock (syncRoot) {
                    KeyValuePair<DateTime, TValue> item;
                    if (!items.TryGetValue(key, out item)) {
                        return null;
                    }
                    // A value set at t is still returned at t+60s; at t+61s it is removed.
                    if (DateTime.Now - item.Key > lifetime) {
                        items.Remove(key);
                        return null;
                    }
                    return item.Value;
                }
            }
            set {
                lock (syncRoot) {
                    // Setting a key again restarts its lifetime.
                    items[key] = new KeyValuePair<DateTime, TValue>(DateTime.Now, value);
                }
            }
        }

        public void Remove(TKey key) {
            lock (syncRoot) {
                items.Remove(key);
            }
        }

        public void Dispose() {
            lock (syncRoot) {
                // Only empties the table; the cache stays usable afterwards.
                items.Clear();
            }
        }
    }
}
