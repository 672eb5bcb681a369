using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// One update lock for each timeline key; a lock not had within the timeout fails with
    /// TimeoutException.
    /// </summary>
    public class TimelineLockService
    {
        private readonly ITimelineService _timelineService;
        private readonly AsyncLockWithKey _locks = new AsyncLockWithKey(false);

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                try
                {
                    return await _locks.LockAsync(timelineKey, timeoutSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"Timeline '{timelineKey}' was not locked within {timeout}.");
                }
            }
        }

        public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
            try
            {
                return new SingleTimelineLock(timelineLock, await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false));
            }
            catch
            {
                timelineLock.Dispose();
                throw;
            }
        }
    }
}
