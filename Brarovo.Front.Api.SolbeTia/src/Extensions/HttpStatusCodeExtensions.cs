/*
 * Sorts HTTP status codes into success, client-error and server-error groups by their numeric
 * hundreds range.
 */
using System.Net;

namespace Brarovo.Front.Api.SolbeTia.Extensions
{
    public static class HttpStatusCodeExtensions
    {
        public static bool IsServerError(this HttpStatusCode code)
        {
            var c = (int)code;
            // The bounds are half-open, so 500 through 599 match and 600 does not; a code such as
            // 302 is false for all three checks.
            return c >= 500 && c < 600;
        }

        public static bool IsClientError(this HttpStatusCode code)
        {
            var c = (int)code;
            return c >= 400 && c < 500;
        }

        public static bool IsSuccess(this HttpStatusCode code)
        {
            var c = (int)code;
            return c >= 200 && c < 300;
        }
    }
}
