/*
 * Runs periodic synchronization for every valid server in the app settings. A one-second timer
 * scans the scheduled entries; each entry that is due is removed, and if its server is still in
 * settings it is synchronized in the background and scheduled again by its interval. Start-up and
 * every settings change schedule all valid servers: new servers become due in five seconds, and
 * servers already scheduled can only be moved earlier. All state changes happen under one lock,
 * and a null timer or subscription means the scheduler is stopped.
 */
namespace ManicTime.Client
{
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.Helpers;
    using ManicTime.Client.Synchronization;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class ServerSynchronizationScheduler
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ServerSynchronizationService _serverSynchronizationService;
        /// <summary>
        /// Keyed by server ID, with null stored as the empty string, so each server has at most one
        /// pending entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScheduledServerSynchronization> _scheduledServers = new ConcurrentDictionary<string, ScheduledServerSynchronization>();
        private readonly object _syncRoot = new object();

        private System.Timers.Timer _updateTimer;
        private IDisposable _appSettingsSubscription;

        public ServerSynchronizationScheduler(GlobalAppSettings appSettings, ServerSynchronizationService serverSynchronizationService)
        {
            _appSettings = appSettings;
            _serverSynchronizationService = serverSynchronizationService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                // Starting twice throws. StopAsync sets the timer back to null, so starting again
                // after a stop is allowed.
                if (_updateTimer != null)
                {
                    throw new InvalidOperationException("Already started");
                }

                _updateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
                _updateTimer.Elapsed += (s, e) => OnUpdateTimerElapsed();
                _updateTimer.Start();

                // Settings updates arrive on the task pool and then take the same lock, so they
                // wait until start-up has finished.
                _appSettingsSubscription = _appSettings.ObserveUpdates()
                    .ObserveOn(Schedulers.TaskPool)
                    .Subscribe(OnAppSettingsChanged);

                _appSettings.GetSnapshot()
                    .GetAllValidServers()
                    .Each(Schedule);
            }

            return Task.FromResult(true);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                // A timer callback that is already queued can still run after Dispose; the null
                // checks in the handlers make such late callbacks return.
                _appSettingsSubscription?.Dispose();
                _appSettingsSubscription = null;

                _updateTimer?.Dispose();
                _updateTimer = null;
                _scheduledServers.Clear();
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Does nothing when stopped. It replaces an entry only if there is none or the entry is
        /// due later than time: with an entry due in 120 s, Schedule(id, 10 s) replaces it, while
        /// Schedule(id, 200 s) leaves it as it is.
        /// </summary>
        public void Schedule(string serverId, TimeSpan time)
        {
            lock (_syncRoot)
            {
                if (_updateTimer == null)
                {
                    return;
                }

                DoSchedule(serverId, time, time);
            }
        }

        private void OnUpdateTimerElapsed()
        {
            lock (_syncRoot)
            {
                if (_updateTimer == null)
                {
                    return;
                }

                // Settings are read at most once per tick, and only when some entry is due.
                Dictionary<string, SettingsServer> servers = null;
                // Values of a ConcurrentDictionary is a copy, so entries can be removed and added
                // inside this loop.
                foreach (var kv in _scheduledServers.Values)
                {
                    if (kv.TimeUntilNextSync <= TimeSpan.Zero)
                    {
                        if (servers == null)
                        {
                            servers = _appSettings.GetSnapshot()
                                .GetAllValidServers()
                                .ToDictionary(s => s.Id ?? string.Empty);
                        }

                        var server = servers.GetValueOrDefault(kv.ServerId);
                        // The entry must be removed first. Otherwise the Schedule below would find
                        // an overdue entry whose remaining time is not greater than the interval,
                        // and it would not replace it. A server no longer in settings is simply
                        // not scheduled again.
                        _scheduledServers.TryRemove(kv.ServerId, out ScheduledServerSynchronization _);
                        if (server != null)
                        {
                            // Not awaited; the service itself skips timelines that are still being
                            // synchronized.
                            _serverSynchronizationService.SynchronizeAsync(server).Forget();
                            // The public Schedule takes _syncRoot again on the same thread, which
                            // lock allows.
                            Schedule(server.Id, GetSyncInterval(server));
                        }
                    }
                }
            }
        }

        private void OnAppSettingsChanged(GlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            lock (_syncRoot)
            {
                // Ignores updates that arrive after StopAsync has disposed the subscription.
                if (_appSettingsSubscription == null)
                {
                    return;
                }

                _appSettings.GetSnapshot()
                    .GetAllValidServers()
                    .Each(Schedule);
            }
        }

        /// <summary>
        /// A new server becomes due in five seconds. A scheduled one is moved to its interval only
        /// if that is sooner, for example after the interval is cut from 600 to 60 seconds.
        /// </summary>
        private void Schedule(SettingsServer server)
        {
            DoSchedule(server.Id, TimeSpan.FromSeconds(5), GetSyncInterval(server));
        }

        private TimeSpan GetSyncInterval(SettingsServer settingsServer)
        {
            // SyncInterval is in seconds; null means 180 seconds.
            return TimeSpan.FromSeconds(settingsServer.SyncInterval ?? (int)TimeSpan.FromMinutes(3.0).TotalSeconds);
        }

        /// <summary>
        /// Every caller holds _syncRoot.
        /// </summary>
        private void DoSchedule(string serverId, TimeSpan timeIfNotScheduled, TimeSpan timeIfAlreadyScheduled)
        {
            serverId = serverId ?? string.Empty;
            var existingSchedule = _scheduledServers.GetValueOrDefault(serverId);
            var time = existingSchedule == null ? timeIfNotScheduled : timeIfAlreadyScheduled;
            // With no entry, the first time is used. With an entry due in 300 s and 60 s given as
            // the second time, 300 > 60, so a new 60 s entry replaces it.
            if (existingSchedule == null || existingSchedule.TimeUntilNextSync > timeIfAlreadyScheduled)
            {
                _scheduledServers[serverId] = new ScheduledServerSynchronization(serverId, time);
            }
        }
    }
}
