/*
 * Keeps the tag combination list cache fresh in the background, looping until the token is
 * cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.TagCombinations
{
    public partial class TagCombinationListCacheStartupService
    {
        /// <summary>
        /// Serves as both the staleness age and the pause between checks.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Reloads the cache whenever it has grown stale, until cancelled; a failed reload is
        /// logged and tried again later.
        /// </summary>
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        await _tagCombinationListCache.RefreshCacheIfStaleAsync(RefreshInterval, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        ApplicationLog.WriteError(ex);
                    }

                    // The first check runs at once and then one follows every minute; cancelling
                    // during the delay throws TaskCanceledException, which the outer catch
                    // swallows to end the loop quietly.
                    await Task.Delay(RefreshInterval, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
