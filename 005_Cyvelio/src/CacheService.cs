/*
 * Keeps values in memory for a lifetime that restarts on each read. Add stamps an item with now
 * plus the lifetime. Get returns the item and pushes that stamp forward, or drops it if the stamp
 * has passed. A repeating timer sweeps out items nobody read. All public methods and the sweep
 * lock the one Dictionary, so callers on different threads share it.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Cyvelio
{
    /// <summary>
    /// One cached value, with the local time after which Get and the sweep treat it as gone.
    /// </summary>
    public class CacheItem<T>
    {
        public T Value { get; set; }
        public DateTime ExpirationTime { get; set; }
    }

    public class CacheService<TKey, TValue>
    {
        private readonly Dictionary<TKey, CacheItem<TValue>> _cache;
        private readonly Timer _timer;
        private readonly double _maxAliveTime;

        public CacheService(double maxAliveTimeInSeconds)
        {
            _cache = new Dictionary<TKey, CacheItem<TValue>>();
            // For example, 30 seconds becomes 30000, used both per item and as the sweep period,
            // so an unread item may stay stored for nearly two lifetimes; System.Timers.Timer
            // throws for an interval of zero or less.
            _maxAliveTime = maxAliveTimeInSeconds * 1000; // Convert seconds to milliseconds
            _timer = new Timer(_maxAliveTime);
            _timer.Elapsed += TimerElapsed;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        public void Add(TKey key, TValue value)
        {
            lock (_cache)
            {
                // Indexer assignment replaces a duplicate key's item and restarts its lifetime
                // instead of throwing.
                _cache[key] = new CacheItem<TValue>
                {
                    Value = value,
                    ExpirationTime = DateTime.Now.AddMilliseconds(_maxAliveTime)
                };
            }
        }

        public TValue Get(TKey key)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var item))
                {
                    // An item at or past its stamp is removed here without waiting for the sweep;
                    // a missing or expired key yields default(TValue), which callers cannot tell
                    // from a stored default.
                    if (DateTime.Now < item.ExpirationTime)
                    {
                        // Reset expiration time on access
                        item.ExpirationTime = DateTime.Now.AddMilliseconds(_maxAliveTime);
                        return item.Value;
                    }
                    else
                    {
                        _cache.Remove(key);
                    }
                }
                return default(TValue);
            }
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
        /// This runs on a thread-pool thread, while Add and Get may run on other threads, so every
        /// access to the Dictionary takes its lock.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Keys are gathered first and removed after the enumeration ends, so the Dictionary is
            // not changed while being enumerated.
            var expiredKeys = new List<TKey>();

            lock (_cache)
            {
                foreach (var kvp in _cache)
                {
                    if (DateTime.Now >= kvp.Value.ExpirationTime)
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
