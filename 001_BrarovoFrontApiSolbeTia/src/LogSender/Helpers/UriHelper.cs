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

            string trimmedBase = baseUrl.TrimEnd('/');
            string trimmedPath = realativePath.TrimStart('/');
            return new Uri(trimmedBase + "/" + trimmedPath);
        }
    }
}
