/*
 * Runs TimelineMasterAndReplicaChanger's check in the background, once a minute from a timer and
 * again after every settings update. Each check runs through CheckTimelines, which counts itself
 * in _checkCount while it runs. StopAsync first stops both triggers, then cancels the shared token
 * and waits for the count to reach zero, so stop normally returns only after running checks have
 * ended.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Synchronization
{
    public class TimelineMasterAndReplicaChangeService : IStartupService
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private readonly GlobalAppSettings _appSettings;
        private readonly TimelineMasterAndReplicaChanger _changer;
        private readonly Timer _checkTimer;

        private IDisposable _settingsSubscription;
        private int _checkCount;

        public TimelineMasterAndReplicaChangeService(GlobalAppSettings appSettings,
                                                     TimelineMasterAndReplicaChanger changer)
        {
            _appSettings = appSettings;
            _changer = changer;

            // AutoReset defaults to true, so the timer fires every minute until stopped. Elapsed
            // runs on a thread-pool thread, and overlapping checks queue on the changer's lock.
            _checkTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _checkTimer.Elapsed += (sender, args) =>
            {
                CheckTimelines();
            };
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _settingsSubscription = _appSettings.ObserveUpdates()
                                                .ObserveOn(Schedulers.TaskPool)
                                                .Subscribe(_ => CheckTimelines());

            _checkTimer.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _checkTimer.Stop();
            _settingsSubscription?.Dispose();
            _cancellationTokenSource.Cancel();
            while (_checkCount > 0)
            {
                // Polls every 100 ms. Cancelling the stop token makes Task.Delay throw, which ends
                // the wait before the checks finish.
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Declared async void so it can serve as a fire-and-forget handler. Every exception is
        /// caught here: cancellation is ignored and anything else is logged, because an escaping
        /// exception would have no caller to receive it.
        /// </summary>
        private async void CheckTimelines()
        {
            Interlocked.Increment(ref _checkCount);

            try
            {
                await _changer.CheckTimelinesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                Interlocked.Decrement(ref _checkCount);
            }
        }
    }
}
