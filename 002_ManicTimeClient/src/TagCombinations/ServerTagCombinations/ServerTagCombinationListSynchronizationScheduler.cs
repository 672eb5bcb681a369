/*
 * Drives periodic tag combination list synchronization with a one-shot timer. The first run fires
 * 5 seconds after StartAsync, and each run started while the scheduler is active re-arms the timer
 * for 10 minutes. Schedule can only bring the next run forward. _syncRoot guards the timer, its
 * stopwatch and the stopped state, which is a null timer. C# lock is re-entrant, so StartTimer can
 * lock again inside its callers' locks.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListSynchronizationScheduler
    {
        private readonly object _syncRoot = new object();

        private readonly ServerTagCombinationListSynchronizationService _serverTagCombinationListSynchronizationService;

        private readonly Stopwatch _updateTimerStopwatch = new Stopwatch();
        private Timer _updateTimer;

        public ServerTagCombinationListSynchronizationScheduler(ServerTagCombinationListSynchronizationService serverTagCombinationListSynchronizationService)
        {
            _serverTagCombinationListSynchronizationService = serverTagCombinationListSynchronizationService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (_updateTimer != null)
                {
                    throw new InvalidOperationException("Already started");
                }

                // AutoReset false makes each Elapsed a single shot, and the next one exists only
                // because SynchronizeNowAsync restarts the timer.
                _updateTimer = new Timer { AutoReset = false };
                _updateTimer.Elapsed += (_, __) =>
                {
                    // With onlyIfStarted, a tick that arrives after StopAsync has dropped the
                    // timer starts no run.
                    SynchronizeNowAsync(onlyIfStarted: true).Forget();
                };
            }

            StartTimer(TimeSpan.FromSeconds(5));
            return Task.FromResult(true);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                _updateTimer?.Dispose();
                _updateTimer = null;

                _serverTagCombinationListSynchronizationService.CancelSynchronization();
            }

            return Task.FromResult(true);
        }

        public void Schedule(TimeSpan time)
        {
            lock (_syncRoot)
            {
                // The time left is the interval minus the elapsed time. With a 10 min interval and
                // 8 min elapsed, 2 min are left, so Schedule(30 s) restarts the timer at 30 s
                // while Schedule(5 min) changes nothing. Before start or after stop, Schedule does
                // nothing.
                if (_updateTimer != null &&
                    TimeSpan.FromMilliseconds(_updateTimer.Interval) - _updateTimerStopwatch.Elapsed > time)
                {
                    StartTimer(time);
                }
            }
        }

        public Task SynchronizeNowAsync(bool onlyIfStarted)
        {
            lock (_syncRoot)
            {
                if (_updateTimer == null && onlyIfStarted)
                {
                    return Task.FromResult(true);
                }

                // If a run is already in progress, the service returns that run, so repeated calls
                // share a single run.
                var task = _serverTagCombinationListSynchronizationService.SynchronizeAsync();

                if (_updateTimer != null)
                {
                    StartTimer(TimeSpan.FromMinutes(10));
                }

                return task;
            }
        }

        private void StartTimer(TimeSpan time)
        {
            if (time <= TimeSpan.Zero)
            {
                throw new ArgumentException($"Invalid time: {time}", nameof(time));
            }

            lock (_syncRoot)
            {
                _updateTimer.Stop();
                _updateTimer.Interval = time.TotalMilliseconds;
                _updateTimer.Start();

                // The stopwatch restarts together with the timer so that Schedule can work out how
                // much of the interval is left.
                _updateTimerStopwatch.Restart();
            }
        }
    }
}
