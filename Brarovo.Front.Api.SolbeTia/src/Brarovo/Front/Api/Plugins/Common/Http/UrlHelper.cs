/*
 * Joins a base URL and a relative path with exactly one slash, after trimming every trailing slash
 * from the base and every leading slash from the path.
 */
using System;

namespace Brarovo.Front.Api.Plugins.Common.Http
{
    public static class UrlHelper
    {
        public static string CombineUrl(string baseUrl, string relativePath)
        {
            if (baseUrl == null) throw new ArgumentNullException(nameof(baseUrl));
            var correctBaseUrl = baseUrl.TrimEnd('/');
            var correctPath = relativePath.TrimStart('/');
            // For example, "a/b//" and "/c" give "a/b/c".
            return correctBaseUrl + "/" + correctPath;
        }
    }
}
