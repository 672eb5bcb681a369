using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;

namespace Shared.Storage.Caching
{
    /// <summary>
    /// Values by key, each replaced only by a newer one (by timestamp sequence). Not thread safe:
    /// callers lock around it.
    /// </summary>
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private DateTime? _listLoadedAt;

        public TimestampedValueCacheManager(Func<TValue, RandomSequence> getTimestamp, Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
        }

        public TValue[] Values => _values.Values.ToArray();

        public bool IsListStale(TimeSpan maxAge)
        {
            return _listLoadedAt == null || DateTime.UtcNow - _listLoadedAt.Value > maxAge;
        }

        /// <summary>
        /// Takes the loaded list as the cache's content, except for entries that changed since
        /// cachedBefore was read: those were saved while the list was loading and are newer.
        /// </summary>
        public CachedValueUpdated<TKey, TValue>[] UpdateList(TValue[] cachedBefore, TValue[] loaded)
        {
            var before = cachedBefore.ToDictionary(_getKey);
            var loadedByKey = loaded.ToDictionary(_getKey);
            var updates = new List<CachedValueUpdated<TKey, TValue>>();
            foreach (var key in before.Keys.Union(loadedByKey.Keys).Union(_values.Keys).ToArray())
            {
                var current = _values.GetValueOrDefault(key);
                if (ReferenceEquals(current, before.GetValueOrDefault(key)))
                {
                    var update = Set(key, current, loadedByKey.GetValueOrDefault(key));
                    if (update != null)
                    {
                        updates.Add(update);
                    }
                }
            }

            _listLoadedAt = DateTime.UtcNow;
            return updates.ToArray();
        }

        /// <summary>
        /// Null value removes the entry. Null result: nothing changed, as the value was not newer.
        /// </summary>
        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue value)
        {
            var current = _values.GetValueOrDefault(key);
            var currentTimestamp = _getTimestamp(current);
            var timestamp = _getTimestamp(value);
            if (value != null && currentTimestamp != null && (timestamp == null || timestamp.Sequence <= currentTimestamp.Sequence))
            {
                return null;
            }

            return Set(key, current, value);
        }

        private CachedValueUpdated<TKey, TValue> Set(TKey key, TValue current, TValue value)
        {
            if ((current == null) == (value == null) && Equals(_getTimestamp(current), _getTimestamp(value)))
            {
                return null;
            }

            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }

            return new CachedValueUpdated<TKey, TValue>(key, value);
        }
    }
}
