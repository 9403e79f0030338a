/*
 * Joins a base URL and a relative path into one Uri, with a single slash between them.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Helpers
{
    internal static class UriHelper
    {
        public static Uri CombineUri(string baseUrl, string relativePath)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            // All trailing and leading slashes are trimmed, so "a//" and "/b" give "a/b".
            string trimmedBase = baseUrl.TrimEnd('/');
            string trimmedPath = relativePath.TrimStart('/');
            return new Uri(trimmedBase + "/" + trimmedPath);
        }
    }
}
