/*
 * Fetches the tag combination list from the configured server, sending the locally cached ETag so
 * the server can answer with no new resource. It returns null when no server URL is configured,
 * the NoChanges sentinel when the response carries no resource, and otherwise a new list holding
 * the response ETag and its tag combinations. ServerTagCombinationListSynchronizationService uses
 * these three results to delete, keep or save its stored copy.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListService
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;

        public ServerTagCombinationListService(GlobalAppSettings globalAppSettings, ServerHttpClientFactory serverHttpClientFactory)
        {
            _globalAppSettings = globalAppSettings;
            _serverHttpClientFactory = serverHttpClientFactory;
        }

        public async Task<ServerTagCombinationList> GetTagCombinationListFromServerAsync(string etag, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (Profiler.NewTask("TagCombinationListService.GetTagCombinationListFromServer"))
            {
                var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
                var server = globalAppSettingsSnapshot.GetServer();
                // A missing server or URL is not an error, and the null result lets the caller
                // remove a previously stored list.
                if (server?.Url == null)
                {
                    return null;
                }

                using (var httpClient = _serverHttpClientFactory.CreateHttpClient(server.Url, server.Credentials, server.DefaultRequestHeaders))
                {
                    var response = await httpClient.GetTagCombinationListAsync(EnsureCacheTimestampDoubleQuoted(etag), cancellationToken).ConfigureAwait(false);
                    if (response?.Resource == null)
                    {
                        return ServerTagCombinationList.NoChanges;
                    }

                    return new ServerTagCombinationList(response.ETag, response.Resource.TagCombinations);
                }
            }
        }

        /// <summary>
        /// HTTP entity tags are quoted strings, so a bare value is wrapped: abc becomes "abc",
        /// while "abc" passes through unchanged. Blank input returns null, and the length check
        /// makes a lone " get wrapped instead of being accepted as already quoted.
        /// </summary>
        private string EnsureCacheTimestampDoubleQuoted(string cacheTimestamp)
        {
            if (string.IsNullOrWhiteSpace(cacheTimestamp))
            {
                return null;
            }

            if (cacheTimestamp.Length >= 2 &&
                cacheTimestamp.StartsWith("\"") &&
                cacheTimestamp.EndsWith("\""))
            {
                return cacheTimestamp;
            }

            return $"\"{cacheTimestamp}\"";
        }
    }
}
