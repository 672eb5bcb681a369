/*
 * Hands server synchronization to its scheduler while the application runs, and at shutdown
 * performs one last synchronization unless a quick exit is requested. StopAsync stops the
 * scheduler first so that no timed run starts next to the final one.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Synchronization
{
    public class ServerSynchronizationStartupService : IStartupService
    {
        private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
        private readonly ServerSynchronizationService _serverSynchronizationService;
        private readonly GlobalAppSettings _appSettings;

        public ServerSynchronizationStartupService(ServerSynchronizationScheduler serverSynchronizationScheduler,
                                                   ServerSynchronizationService serverSynchronizationService,
                                                   GlobalAppSettings appSettings)
        {
            _serverSynchronizationScheduler = serverSynchronizationScheduler;
            _serverSynchronizationService = serverSynchronizationService;
            _appSettings = appSettings;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await _serverSynchronizationScheduler.StartAsync(cancellationToken);
            return StartupServiceStartResult.Success;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await _serverSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);

            var appSettings = _appSettings.GetSnapshot();

            // With the "quickExit" setting true, shutdown returns right after stopping the
            // scheduler and makes no final synchronization.
            if (appSettings.Get<bool>("quickExit"))
            {
                return;
            }

            // The final run targets the server from the settings snapshot read above. The wait
            // honours the shutdown token, so cancelling it can end shutdown before synchronization
            // finishes.
            await _serverSynchronizationService.SynchronizeAsync(appSettings.GetServer()).ConfigureAwait(false);
            await _serverSynchronizationService.WaitForSynchronizationToCompleteAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
