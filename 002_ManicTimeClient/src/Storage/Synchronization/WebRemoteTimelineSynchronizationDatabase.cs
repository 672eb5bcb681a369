/*
 * Implements the remote side of timeline sync as HTTP calls under api/timelines, each sent through
 * a fresh ServerHttpClient built from the server's settings. Results follow ServerHttpClient's
 * rules: a 404 comes back as null, which the state handler reads as the server lacking the
 * timeline, and a 409 becomes a DBConcurrencyException, which the handler retries.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Storage.Synchronization
{
    /// <summary>
    /// The server's timelines over HTTP.
    /// </summary>
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly SettingsServer _server;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;

        public WebRemoteTimelineSynchronizationDatabase(SettingsServer server, ServerHttpClientFactory serverHttpClientFactory)
        {
            _server = server;
            _serverHttpClientFactory = serverHttpClientFactory;
        }

        public Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return SendAsync<TimelineSynchronizationState>(HttpMethod.Get, Path(timelineKey), null, cancellationToken);
        }

        public Task<TimelineSynchronizationState> AddPublicChangesAsync(string timelineKey, ChangeLogSchemaType schemaType, string homeEnvironmentId,
            RandomSequence expectedLastChangeId, Change[] changes, string lockKey, CancellationToken cancellationToken)
        {
            // The anonymous object is serialized as the JSON body, with one property per argument.
            var request = new
            {
                SchemaType = schemaType,
                HomeEnvironmentId = homeEnvironmentId,
                ExpectedLastChangeId = expectedLastChangeId,
                Changes = changes,
                LockKey = lockKey
            };
            // The reply is deserialized as the timeline's state after the changes are added.
            return SendAsync<TimelineSynchronizationState>(HttpMethod.Post, Path(timelineKey) + "/changes", request, cancellationToken);
        }

        public Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken)
        {
            // A null afterChangeId leaves the after value empty; otherwise it is the text from the
            // id's Format method.
            return SendAsync<TimelineSynchroniationChanges>(HttpMethod.Get,
                $"{Path(timelineKey)}/changes?after={afterChangeId?.Format()}&max={maxChangeCount}", null, cancellationToken);
        }

        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            // The lock key is escaped for the query string, and Uri.EscapeDataString throws on a
            // null key; the reply body is read as a plain object and dropped.
            return SendAsync<object>(HttpMethod.Post, $"{Path(timelineKey)}/unlock?lockKey={Uri.EscapeDataString(lockKey)}", null, cancellationToken);
        }

        private static string Path(string timelineKey)
        {
            // Escaping keeps the key a single path segment: a key a/b becomes api/timelines/a%2Fb.
            return "api/timelines/" + Uri.EscapeDataString(timelineKey);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            // Each call reads the server's current url, credentials and headers, and disposes the
            // client, and with it the HttpClient, when the call ends.
            using (var client = _serverHttpClientFactory.CreateHttpClient(_server.Url, _server.Credentials, _server.DefaultRequestHeaders))
            {
                return await client.SendAsync<T>(method, path, body, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
