using System;
using System.Collections.Generic;
using System.Linq;

namespace dalviNo.Helper
{
    public static class UriHelper
    {
        /// <summary>
        /// Appends the parameters, each key and value escaped, to the query of the given URI, e.g.
        /// ("https://host/path", [("scope", "a b")]) gives "https://host/path?scope=a%20b". A port
        /// other than -1 replaces the port of the URI.
        /// </summary>
        public static string BuildUri(string uri, IEnumerable<KeyValuePair<string, string>> parameters, int port = -1)
        {
            var builder = new UriBuilder(uri);

            if (port != -1)
            {
                builder.Port = port;
            }

            string query = string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? string.Empty)}"));
            if (query.Length > 0)
            {
                string existingQuery = builder.Query.TrimStart('?');
                builder.Query = existingQuery.Length > 0 ? $"{existingQuery}&{query}" : query;
            }

            return builder.Uri.AbsoluteUri;
        }
    }
}
