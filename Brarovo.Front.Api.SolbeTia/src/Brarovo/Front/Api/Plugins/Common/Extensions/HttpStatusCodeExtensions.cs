/*
 * Sorts an HttpStatusCode into a range by its number: 2xx is success, 4xx is client error, 5xx is
 * server error.
 */
using System.Net;

namespace Brarovo.Front.Api.Plugins.Common.Extensions
{
    public static class HttpStatusCodeExtensions
    {
        public static bool IsServerError(this HttpStatusCode code)
        {
            var status = (int)code;
            return status >= 500 && status < 600;
        }

        public static bool IsClientError(this HttpStatusCode code)
        {
            var status = (int)code;
            return status >= 400 && status < 500;
        }

        /// <summary>
        /// Unlike BaseHttpClient's fixed set of four success codes, this accepts any code from 200
        /// to 299, such as 206.
        /// </summary>
        public static bool IsSuccess(this HttpStatusCode code)
        {
            var status = (int)code;
            return status >= 200 && status < 300;
        }
    }
}
