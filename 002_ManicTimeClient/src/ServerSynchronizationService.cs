/*
 * Starts one synchronization pass for each timeline of a server, in a direction chosen by the
 * server type. A per-server async lock makes passes for the same server start one call at a time.
 * A key set of server and timeline stops a new pass for a pair while an earlier pass for that pair
 * is still running. Each pass runs in the background and publishes Started, then Completed or
 * ErrorOccured, on an observable. Its key is freed afterwards under the same per-server lock.
 * SynchronizeAsync logs its errors instead of throwing them.
 */
namespace ManicTime.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading;
    using System.Threading.Tasks;
    using Client.Storage.Synchronization;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AsyncHelpers;
    using Oblatix.ManicTime.Shared.Logging;

    public class ServerSynchronizationService
    {
        private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
        private readonly TimelineSynchronizationService _timelineSynchronizationService;
        private readonly Synchronization.ITimelineSynchronizerMaxChangeIdFilterProvider _maxChangeIdFilterProvider;
        /// <summary>
        /// Keyed by server ID. It is held while passes start and while a finished pass frees its
        /// key.
        /// </summary>
        private readonly AsyncLockWithKey _lock = new AsyncLockWithKey(true);

        /// <summary>
        /// Keys are serverId;timelineKey for passes that are running. Only the keys matter; every
        /// value stored is true.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Observe delivers events on the task pool, so subscribers do not run on the thread that
        /// raised them.
        /// </summary>
        private readonly Subject<Synchronization.TimelineSynchronizationStatusChanged> _statusChangedSubject = new Subject<Synchronization.TimelineSynchronizationStatusChanged>();

        public ServerSynchronizationService(
            TimelineSynchronizationFactory timelineSynchronizationFactory,
            TimelineSynchronizationService timelineSynchronizationService,
            Synchronization.ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider = null)
        {
            _timelineSynchronizationFactory = timelineSynchronizationFactory;
            _timelineSynchronizationService = timelineSynchronizationService;
            _maxChangeIdFilterProvider = maxChangeIdFilterProvider;
        }

        public IObservable<Synchronization.TimelineSynchronizationStatusChanged> Observe()
        {
            return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
        }

        public async Task SynchronizeAsync(Synchronization.SettingsServer server)
        {
            try
            {
                if (server == null)
                {
                    return;
                }

                var serverKey = server.Id ?? string.Empty;
                using (await _lock.LockAsync(serverKey, CancellationToken.None).ConfigureAwait(false))
                {
                    // ExchangeUpwards sends local changes to the remote side; every other server
                    // type pulls downstream.
                    var direction = server.ServerType == Synchronization.SettingsServerType.ExchangeUpwards
                        ? TimelineSynchronizationDirection.LocalToRemote
                        : TimelineSynchronizationDirection.Downstream;
                    foreach (var serverTimeline in server.Timelines)
                    {
                        // A server with ID 'a' and a timeline whose unique key is 'k' gives 'a;k'.
                        // A null server ID gives ';k'.
                        var serverTimelineUniqueKey = $"{serverKey};{serverTimeline.GetUniqueKey()}";
                        // TryAdd fails while a pass for this pair is still running, so the
                        // timeline is skipped in this call, not queued.
                        if (_updatingTimelines.TryAdd(serverTimelineUniqueKey, true))
                        {
                            try
                            {
                                _statusChangedSubject.OnNext(new Synchronization.TimelineSynchronizationStatusChanged(
                                    serverTimeline, Synchronization.TimelineStatusChangeType.Started));
                                // The factory creates fresh local and remote endpoints and a
                                // handler for each pass.
                                var localSynchronization = _timelineSynchronizationFactory.CreateLocal(serverTimeline);
                                var remoteSynchronization = _timelineSynchronizationFactory.CreateRemote(server, serverTimeline);
                                var handler = _timelineSynchronizationFactory.CreateHandler(server, serverTimeline);
                                // Not awaited. The server lock is released as soon as every pass
                                // has started, and results arrive through the continuation.
                                // Batches hold at most 1000 changes, remote locking is off, and
                                // the pass cannot be cancelled.
                                _timelineSynchronizationService
                                    .SynchronizeAsync(
                                        remoteSynchronization,
                                        localSynchronization,
                                        handler,
                                        direction,
                                        maxBatchSize: 1000,
                                        enableRemoteLocking: false,
                                        maxChangeIdFilterProvider: _maxChangeIdFilterProvider,
                                        cancellationToken: CancellationToken.None)
                                    .ContinueWith(async t =>
                                    {
                                        try
                                        {
                                            // Completed is sent whenever the finished task holds
                                            // no exception, so the exception passed with it is
                                            // null.
                                            if (t.Exception == null)
                                            {
                                                _statusChangedSubject.OnNext(new Synchronization.TimelineSynchronizationStatusChanged(
                                                    serverTimeline, Synchronization.TimelineStatusChangeType.Completed, t.Exception));
                                            }
                                            else
                                            {
                                                // t.Exception is the task's AggregateException,
                                                // which wraps the actual failure.
                                                ApplicationLog.WriteError(t.Exception);
                                                _statusChangedSubject.OnNext(new Synchronization.TimelineSynchronizationStatusChanged(
                                                    serverTimeline, Synchronization.TimelineStatusChangeType.ErrorOccured, t.Exception));
                                            }

                                            // Freeing the key waits for any start-up loop for this
                                            // server to finish, so a pair cannot become free in
                                            // the middle of that loop.
                                            using (await _lock.LockAsync(serverKey, CancellationToken.None))
                                            {
                                                _updatingTimelines.TryRemove(serverTimelineUniqueKey, out bool _);
                                            }
                                        }
                                        catch (OperationCanceledException)
                                        {
                                        }
                                    }).Forget();
                            }
                            catch
                            {
                                // A run that fails to start frees its entry, so later syncs of the pair
                                // still start.
                                _updatingTimelines.TryRemove(serverTimelineUniqueKey, out bool _);
                                // The rethrow reaches the outer catch, which logs it. Timelines
                                // after this one in the list are not started in this call.
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure ends this call after it is logged, including one rethrown for a
                // single timeline.
                ApplicationLog.WriteError(x);
            }
        }

        /// <summary>
        /// Checks every 100 ms until no pass is running; passes started during the wait make it
        /// longer. A cancelled token makes Task.Delay throw TaskCanceledException.
        /// </summary>
        public async Task WaitForSynchronizationToCompleteAsync(CancellationToken cancellationToken)
        {
            while (_updatingTimelines.Count > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
            }
        }
    }
}
