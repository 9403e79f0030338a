/*
 * Joins dictionary entries into a "key=value&key=value" query string without a leading "?".
 * Entries whose key or value is blank are dropped, so {a:"1", b:"", c:"3"} gives "a=1&c=3", and
 * null or empty input gives an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Plugins.Common.Http
{
    public static class QueryBuilder
    {
        public static string BuildQuery(Dictionary<string, string> parameters)
        {
            if (parameters != null && parameters.Count() > 0)
                return string.Join("&", parameters.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value)).Select(kvp => kvp.Key + "=" + kvp.Value));
            else
                return string.Empty;
        }
    }
}
