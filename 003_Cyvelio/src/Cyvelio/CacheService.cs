/*
 * Keeps values in a locked dictionary with a sliding lifetime. Add stamps each item with an expiry
 * of now plus the lifetime, and Get returns the value and pushes that expiry forward again. A
 * repeating timer sweeps out expired items. Every access locks the dictionary, including the timer
 * callback, because System.Timers.Timer raises Elapsed on a thread-pool thread. An expired item
 * leaves on the next Get for its key or on the next sweep, whichever comes first.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{

    public class CacheItem<T>
    {
        public T Value { get; set; }
        /// <summary>
        /// Stamped from DateTime.Now and compared against DateTime.Now, so it follows the local
        /// clock.
        /// </summary>
        public DateTime ExpirationTime { get; set; }
    }

    public class CacheService<TKey, TValue>
    {
        private readonly Dictionary<TKey, CacheItem<TValue>> _cache;
        private readonly System.Timers.Timer _timer;
        private readonly double _maxAliveTime;

        public CacheService(double maxAliveTimeInSeconds)
        {
            _cache = new Dictionary<TKey, CacheItem<TValue>>();
            // Stored in milliseconds because both the Timer interval and AddMilliseconds take
            // milliseconds, so 30 seconds becomes 30000.
            _maxAliveTime = maxAliveTimeInSeconds * 1000;
            // The sweep interval equals the lifetime. An item that expires just after a sweep can
            // stay stored for up to one more lifetime, unless a Get drops it first.
            _timer = new System.Timers.Timer(_maxAliveTime);
            _timer.Elapsed += TimerElapsed;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }


        public void Add(TKey key, TValue value)
        {
            var cacheItem = new CacheItem<TValue>
            {
                Value = value,
                ExpirationTime = DateTime.Now.AddMilliseconds(_maxAliveTime)
            };
            lock (_cache)
            {
                _cache[key] = cacheItem; // using "[]" overrides of key is allready there
            }
        }

        public TValue Get(TKey key)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var cacheItem))
                {
                    if (DateTime.Now < cacheItem.ExpirationTime)
                    {
                        // Reading resets the lifetime, so an item read more often than once per
                        // lifetime never expires.
                        cacheItem.ExpirationTime = DateTime.Now.AddMilliseconds(_maxAliveTime);
                        return cacheItem.Value;
                    }
                    else
                    {
                        _cache.Remove(key);
                    }
                }
                // A miss and an expired item both return default(TValue). For value types this
                // looks the same as a stored default.
                return default;
            }
        }

        public void Remove(TKey key)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var cacheItem))
                {
                    _cache.Remove(key);
                }
            }
        }

        public void Clear()
        {
            lock (_cache)
            {
                _cache.Clear();
            }
        }

        private void TimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // One timestamp serves the whole sweep, so every item is judged against the same
            // instant.
            var now = DateTime.Now;
            var expiredKeys = new List<TKey>();

            lock (_cache)
            {
                foreach (var kvp in _cache)
                {
                    if (now >= kvp.Value.ExpirationTime)
                    {
                        expiredKeys.Add(kvp.Key);
                    }
                }

                foreach (var key in expiredKeys)
                {
                    _cache.Remove(key);
                }
            }
        }
    }
}
