/*
 * Starts the tag combination list scheduler with the application and stops it at shutdown, which
 * also cancels any synchronization in progress. StartAsync reports success whenever the
 * scheduler's start does not throw, and starting twice makes the scheduler throw
 * InvalidOperationException.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListSynchronizationSchedulerStartupService : IStartupService
    {
        private readonly ServerTagCombinationListSynchronizationScheduler _serverTagCombinationListSynchronizationScheduler;

        public ServerTagCombinationListSynchronizationSchedulerStartupService(ServerTagCombinationListSynchronizationScheduler
                                                                                  serverTagCombinationListSynchronizationScheduler)
        {
            _serverTagCombinationListSynchronizationScheduler = serverTagCombinationListSynchronizationScheduler;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await _serverTagCombinationListSynchronizationScheduler.StartAsync(cancellationToken);
            return StartupServiceStartResult.Success;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping does not wait for a cancelled run to end, because the scheduler returns a
            // completed task right after requesting cancellation.
            await _serverTagCombinationListSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
