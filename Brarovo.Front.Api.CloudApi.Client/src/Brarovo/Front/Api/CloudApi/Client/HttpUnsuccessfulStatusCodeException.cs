/*
 * Client-side form of the server's HTTP failure, holding the response body and status code.
 * ServerClassName is the assembly-qualified name matched against Response.ExceptionType, and
 * ToString prints, for example, "404 NotFound <body>".
 */
using System;
using System.Net;

namespace Brarovo.Front.Api.CloudApi.Client
{
    public class HttpUnsuccessfulStatusCodeException : Exception
    {
        public const string ServerClassName = "galveRio.ServiceClient.HttpUnsuccessfulStatusCodeException, galveRio.ServiceClient";

        public HttpUnsuccessfulStatusCodeException(string responseBody, HttpStatusCode statusCode)
        {
            ResponseBody = responseBody;
            StatusCode = statusCode;
        }

        public string ResponseBody { get; }
        public HttpStatusCode StatusCode { get; }

        public override string ToString()
        {
            return $"{(int) StatusCode} {StatusCode} {ResponseBody}";
        }
    }
}
