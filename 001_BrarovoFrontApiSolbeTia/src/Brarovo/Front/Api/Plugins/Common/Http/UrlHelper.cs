using System;

namespace Brarovo.Front.Api.Plugins.Common.Http
{
    public static class UrlHelper
    {
        public static string CombineUrl(string baseUrl, string realativePath)
        {
            if (baseUrl == null) throw new ArgumentNullException(nameof(baseUrl));
            var correctBaseUrl = baseUrl.TrimEnd('/');
            var correctPath = realativePath.TrimStart('/');
            return correctBaseUrl + "/" + correctPath;
        }
    }
}
