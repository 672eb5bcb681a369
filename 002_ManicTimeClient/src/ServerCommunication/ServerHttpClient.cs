/*
 * Wraps one HttpClient for talking to the server, sending and receiving bodies as JSON through
 * Newtonsoft.Json. Both request methods end in ReadAsync, which turns a 409 into a
 * DBConcurrencyException carrying the server's text and any other failure status into the
 * HttpRequestException of EnsureSuccessStatusCode. The instance owns the HttpClient and disposes
 * it along with itself.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.V2.Resources;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Calls to the server, with JSON bodies. Not found gives the default value; a conflict is a
    /// DBConcurrencyException.
    /// </summary>
    public class ServerHttpClient : IDisposable
    {
        private readonly HttpClient _httpClient;

        public ServerHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<ServerResponse<TagCombinationListResource>> GetTagCombinationListAsync(string eTag, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, "api/tagcombinations"))
            {
                // The stored tag is sent back as If-None-Match; it must be in header form, which
                // is the form the ETag saved from an earlier response takes.
                if (eTag != null)
                {
                    request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(eTag));
                }

                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // A 304 gives a null resource and keeps the caller's tag, meaning the list
                        // is unchanged since that tag.
                        return new ServerResponse<TagCombinationListResource>(null, eTag);
                    }

                    // A 404 is not treated specially here, so it reaches ReadAsync and throws.
                    return new ServerResponse<TagCombinationListResource>(
                        await ReadAsync<TagCombinationListResource>(response, cancellationToken).ConfigureAwait(false),
                        response.Headers.ETag?.ToString());
                }
            }
        }

        public async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // A 404 returns default without reading the body, which is null for reference
                    // types.
                    return response.StatusCode == HttpStatusCode.NotFound
                        ? default
                        : await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that the conflict exception carries the
            // server's explanation.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new DBConcurrencyException(content);
            }

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(content);
        }
    }
}
