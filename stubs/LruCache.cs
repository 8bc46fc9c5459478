// Stand-in for the host's cache, written from the plug-in's calls; not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, (TValue Value, DateTime Used)> _entries = new Dictionary<TKey, (TValue, DateTime)>();
        private readonly int? _maxCount;
        private readonly TimeSpan _lifetime;

        public LruCache(int? maxCount, TimeSpan lifetime)
        {
            _maxCount = maxCount;
            _lifetime = lifetime;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                {
                    _entries[key] = (value, DateTime.UtcNow);
                    if (_entries.Count > _maxCount)
                        _entries.Remove(_entries.MinBy(e => e.Value.Used).Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out var entry))
                    return default;

                if (DateTime.UtcNow - entry.Used >= _lifetime)
                {
                    _entries.Remove(key);
                    return default;
                }

                _entries[key] = (entry.Value, DateTime.UtcNow);
                return entry.Value;
            }
        }
    }
}
