namespace Shared.Storage.Caching
{
    /// <summary>
    /// One cached entry that changed; OldValue is null when it was added, NewValue when removed.
    /// </summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue OldValue { get; }
        public TValue NewValue { get; }

        public CachedValueUpdated(TKey key, TValue oldValue, TValue newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
