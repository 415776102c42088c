/*
 * Keeps values per key with a sliding lifetime: Add stamps an expiry that many seconds ahead, and
 * each hit in Get pushes that expiry forward again. Expired entries leave in two ways, either when
 * Get meets one or when a repeating timer sweeps the whole dictionary. The timer thread and
 * callers share the dictionary, so every access takes a lock on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Cyvelio
{
    public class CacheItem<T>
    {
        public T Value { get; set; }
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
            // Kept in milliseconds because both the timer interval and AddMilliseconds take
            // milliseconds; 30 seconds becomes 30000.
            _maxAliveTime = maxAliveTimeInSeconds * 1000; // Convert to milliseconds
            // The sweep period equals the lifetime, so an expired entry that Get never reads can
            // stay up to one more period before it is removed.
            _timer = new System.Timers.Timer(_maxAliveTime);
            _timer.Elapsed += TimerElapsed!;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        public void Add(TKey key, TValue value)
        {
            lock (_cache)
            {
                // The indexer replaces any entry already under the key, which restarts its
                // lifetime.
                _cache[key] = new CacheItem<TValue>
                {
                    Value = value,
                    ExpirationTime = DateTime.Now.AddMilliseconds(_maxAliveTime)
                };
            }
        }

        public TValue? Get(TKey key)
        {
            lock (_cache)
            {
            if (_cache.TryGetValue(key, out var item))
            {
                // A hit renews the expiry, so an entry read more often than once per lifetime
                // never expires.
                if (DateTime.Now < item.ExpirationTime)
                {
                    item.ExpirationTime = DateTime.Now.AddMilliseconds(_maxAliveTime);
                    return item.Value;
                }
                else
                {
                    _cache.Remove(key);
                }
            }
            }
            // Misses and expired entries both give default, so a stored default value looks the
            // same as a miss.
            return default;
        }

        public void Remove(TKey key)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var item))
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

        /// <summary>
        /// Runs on a timer thread while Add, Get and Remove may run on others, so the plain
        /// Dictionary is locked here.
        /// </summary>
        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            var ks = new List<TKey>();
            lock (_cache)
            {
                foreach (var kvp in _cache)
                {
                    if (DateTime.Now >= kvp.Value.ExpirationTime)
                    {
                        ks.Add(kvp.Key);
                    }
                }
                foreach (var key in ks)
                {
                    _cache.Remove(key);
                }
            }
        }
    }
}
