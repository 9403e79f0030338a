using System;

namespace Brarovo.Front.Api.Plugins.Common.Http
{
    public static class UriHelper
    {
        public static Uri CombineUri(string baseUrl, string relativePath)
        {
            if (baseUrl == null) throw new ArgumentNullException(nameof(baseUrl));
            var correctBaseUrl = baseUrl.TrimEnd('/');
            var correctPath = relativePath.TrimStart('/');
            return new Uri(correctBaseUrl + "/" + correctPath);
        }
    }
}
