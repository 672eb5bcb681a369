/*
 * Runs at most one tag combination list synchronization at a time and reports its progress to a
 * status observer. SynchronizeAsync starts a run only when none is active and otherwise returns
 * the active task. A continuation clears that state once the run ends, so the next call starts a
 * new run. Each run reads the stored list, asks the server for changes using the stored
 * CacheTimestamp as the ETag, and then deletes, saves or keeps the stored list. Observers see
 * Started, then Completed, Canceled or ErrorOccured.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListSynchronizationService
    {
        private readonly object _syncRoot = new object();

        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
        private readonly ServerTagCombinationListService _serverTagCombinationListService;

        private readonly IObserver<ServerTagCombinationListSynchronizationStatusChanged> _statusChangedObserver;

        private Task _synchronizationTask;
        private CancellationTokenSource _synchronizationCancellationTokenSource;

        public ServerTagCombinationListSynchronizationService(ITagCombinationListDatabase tagCombinationListDatabase,
                                                              ServerTagCombinationListService serverTagCombinationListService,
                                                              IObserver<ServerTagCombinationListSynchronizationStatusChanged> statusChangedObserver)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _serverTagCombinationListService = serverTagCombinationListService;

            _statusChangedObserver = statusChangedObserver;
        }

        public Task SynchronizeAsync()
        {
            lock (_syncRoot)
            {
                if (_synchronizationTask == null)
                {
                    _synchronizationCancellationTokenSource = new CancellationTokenSource();
                    _synchronizationTask = DoSynchronizeAsync(_synchronizationCancellationTokenSource.Token);
                    // Without continuation options, this runs whether the run succeeds, faults or
                    // is cancelled, and it disposes the token source under the same lock.
                    _synchronizationTask.ContinueWith(t =>
                    {
                        lock (_syncRoot)
                        {
                            _synchronizationTask = null;
                            _synchronizationCancellationTokenSource.Dispose();
                            _synchronizationCancellationTokenSource = null;
                        }
                    });
                }

                return _synchronizationTask;
            }
        }

        /// <summary>
        /// Only signals the current run and does not wait for it. With no active run it does
        /// nothing.
        /// </summary>
        public void CancelSynchronization()
        {
            lock (_syncRoot)
            {
                _synchronizationCancellationTokenSource?.Cancel();
            }
        }

        private async Task DoSynchronizeAsync(CancellationToken cancellationToken)
        {
            using (Profiler.NewTask("TagCombinationListSynchronizationService.Synchronize"))
            {
                // The short delay makes the method return an incomplete task at once, so
                // SynchronizeAsync leaves its lock before any database or network work, and the
                // rest continues on the thread pool. Cancellation during the delay ends the run
                // before Started is published.
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Started);

                try
                {
                    var dbTagCombinationList = await _tagCombinationListDatabase
                        .GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, cancellationToken)
                        .ConfigureAwait(false);
                    var serverTagCombinationList = await _serverTagCombinationListService
                        .GetTagCombinationListFromServerAsync(dbTagCombinationList?.CacheTimestamp, cancellationToken)
                        .ConfigureAwait(false);
                    // NoChanges is a sentinel instance and is compared by reference. It means the
                    // server reported no new resource, so the stored list is left as it is.
                    if (!ReferenceEquals(serverTagCombinationList, ServerTagCombinationList.NoChanges))
                    {
                        // A null server result means no server URL is configured, so the stored
                        // list is deleted. If neither side has a list, neither branch runs.
                        if (serverTagCombinationList == null && dbTagCombinationList != null)
                        {
                            await _tagCombinationListDatabase
                                .DeleteTagCombinationListAsync(ServerTagSource.TagCombinationListId, cancellationToken)
                                .ConfigureAwait(false);
                        }
                        else if (serverTagCombinationList != null || dbTagCombinationList != null)
                        {
                            // This branch is reached only with a non-null server list, because the
                            // null case with a stored list is handled above. The server's ETag and
                            // tag combinations are saved, and the stored list's Timestamp is
                            // carried over.
                            await _tagCombinationListDatabase
                                .SaveTagCombinationListAsync(new TagCombinationList(ServerTagSource.TagCombinationListId,
                                                                                    serverTagCombinationList.ETag,
                                                                                    serverTagCombinationList.TagCombinations, null,
                                                                                    dbTagCombinationList?.Timestamp),
                                                             cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                {
                    // The filter reports Canceled only for this run's own token. A cancellation
                    // from any other token falls to the general handler and is logged as an error.
                    // Both handlers rethrow, so the returned task ends cancelled or faulted.
                    _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Canceled);

                    throw;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.ErrorOccured(ex));

                    throw;
                }

                _statusChangedObserver.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Completed);
            }
        }
    }
}
