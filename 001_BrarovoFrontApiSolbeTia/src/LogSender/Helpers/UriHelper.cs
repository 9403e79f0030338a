using System;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Helpers
{
    internal static class UriHelper
    {
        public static Uri CombineUri(string baseUrl, string realativePath)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            string text = baseUrl.TrimEnd('/');
            string text2 = realativePath.TrimStart('/');
            return new Uri(text + "/" + text2);
        }
    }
}
