/*
 * Ties the cache refresh to application startup. StartAsync launches the refresh task with the
 * service's own cancellation token and reports success at once, without awaiting the task.
 * StopAsync cancels that token and waits at most one minute for the task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations
{
    public partial class TagCombinationListCacheStartupService : IStartupService
    {
        private readonly TagCombinationListCache _tagCombinationListCache;
        private Task _refreshTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TagCombinationListCacheStartupService(TagCombinationListCache tagCombinationListCache)
        {
            _tagCombinationListCache = tagCombinationListCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            // Expects StartAsync to have run, because _refreshTask is awaited here. WhenAny
            // completes when the task ends or the delay elapses; a cancelled caller token ends the
            // delay early.
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }
    }
}
