/*
 * Keeps an in-memory, timestamp-aware cache of tag combination lists keyed by list id, filled in
 * two ways. RefreshCacheIfStaleAsync reloads every list from the database when the cache is older
 * than a given age. Saved-list events from the observable update single entries. Both paths run
 * under one lock and report each changed entry to the update observer through a chain of
 * thread-pool continuations. Dispose ends the saved-list subscription.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Caching;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCache : IDisposable
    {
        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
        private readonly IObserver<CachedValueUpdated<int, TagCombinationList>> _tagCombinationListCacheUpdatedObserver;
        private readonly TimestampedValueCacheManager<int, TagCombinationList> _cacheManager;
        private readonly object _syncRoot = new object();
        private readonly IDisposable _tagCombinationListSavedSubscription;
        /// <summary>
        /// Starts completed so the first notification runs at once. It is only replaced inside the
        /// _syncRoot lock, because both callers of OnCachedUpdated hold it.
        /// </summary>
        private Task _lastNotification = Task.CompletedTask;

        public TagCombinationList[] TagCombinationLists => _cacheManager.Values;

        public TagCombinationListCache(
            ITagCombinationListDatabase tagCombinationListDatabase,
            IObservable<TagCombinationListSaved> tagCombinationListSavedObservable,
            IObserver<CachedValueUpdated<int, TagCombinationList>> tagCombinationListCacheUpdatedObserver)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _tagCombinationListCacheUpdatedObserver = tagCombinationListCacheUpdatedObserver;
            // The timestamp selector tolerates a null list and gives a null timestamp; the id
            // selector reads the id directly.
            _cacheManager = new TimestampedValueCacheManager<int, TagCombinationList>(
                tcl => tcl?.Timestamp,
                tcl => tcl.TagCombinationListId);
            _tagCombinationListSavedSubscription = tagCombinationListSavedObservable
                .Subscribe(OnTagCombinationListSaved);
        }

        public async Task<TagCombinationList[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            TagCombinationList[] cachedBefore;

            // Fast path: a fresh cache is returned without touching the database.
            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                {
                    return TagCombinationLists;
                }

                // This snapshot is handed to UpdateList, so the update is computed against the
                // contents as they were when the load began.
                cachedBefore = TagCombinationLists;
            }

            // The database call runs outside the lock, so saved-list events are not blocked while
            // the load is in progress.
            var value = await _tagCombinationListDatabase
                .GetAllTagCombinationListsAsync(cancellationToken)
                .ConfigureAwait(false);

            lock (_syncRoot)
            {
                // Checked again because another caller may have refreshed the cache during the
                // load; in that case the loaded value is dropped and the current lists are
                // returned.
                if (_cacheManager.IsListStale(maxAge))
                {
                    var updated = _cacheManager.UpdateList(cachedBefore, value);

                    foreach (var u in updated)
                    {
                        OnCachedUpdated(u);
                    }
                }

                return TagCombinationLists;
            }
        }

        public void Dispose()
        {
            _tagCombinationListSavedSubscription.Dispose();
        }

        private void OnTagCombinationListSaved(TagCombinationListSaved value)
        {
            lock (_syncRoot)
            {
                // After a delete, TagCombinationListAfterSave is null. A null result from Update
                // sends no notification.
                var updated = _cacheManager.Update(value.TagCombinationListId, value.TagCombinationListAfterSave);

                if (updated != null)
                {
                    OnCachedUpdated(updated);
                }
            }
        }

        /// <summary>
        /// Notifications are sent on the thread pool so subscribers never run while the lock is
        /// held, one after the other in the order of the updates.
        /// </summary>
        private void OnCachedUpdated(CachedValueUpdated<int, TagCombinationList> value)
        {
            // ContinueWith without options runs even when the previous notification faulted, so
            // one failing observer call does not stop later ones. TaskScheduler.Default places
            // each call on the thread pool.
            _lastNotification = _lastNotification.ContinueWith(
                _ => _tagCombinationListCacheUpdatedObserver.OnNext(value), TaskScheduler.Default);
        }
    }
}
