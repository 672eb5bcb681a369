/*
 * Builds a ServerHttpClient for one server address, with the given credentials on the handler and
 * the extra headers, if any, on every request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClientFactory
    {
        public ServerHttpClient CreateHttpClient(string url, NetworkCredential credentials, Dictionary<string, string> defaultRequestHeaders)
        {
            var httpClient = new HttpClient(new HttpClientHandler { Credentials = credentials })
            {
                // A trailing slash is added so relative paths resolve under the base path: with a
                // base ending in /app, the path api/x goes to /app/api/x rather than /api/x.
                BaseAddress = new Uri(url.EndsWith("/") ? url : url + "/")
            };
            foreach (var header in defaultRequestHeaders ?? new Dictionary<string, string>())
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }

            return new ServerHttpClient(httpClient);
        }
    }
}
