namespace Shared.Storage.Caching
{
    /// <summary>
    /// One cached entry that changed; NewValue is null when it was removed.
    /// </summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public TKey Key { get; }
        public TValue NewValue { get; }

        public CachedValueUpdated(TKey key, TValue newValue)
        {
            Key = key;
            NewValue = newValue;
        }
    }
}
