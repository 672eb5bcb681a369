// Stand-in for the plug-in host's API that the socket plug-in compiles against; the real host supplies it.
using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        /// <summary>
        /// Parses an address as a browser shows it; one without a scheme is taken as http. Null
        /// when the text is no absolute address.
        /// </summary>
        public static Uri ExtractUrl(string url)
        {
            var text = url?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
                Uri.TryCreate("http://" + text, UriKind.Absolute, out uri))
            {
                return uri;
            }

            return null;
        }
    }
}
