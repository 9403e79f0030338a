/*
 * Serializable connector reply that holds a text body, a stream, or an error type name with its
 * body. GetHttpException returns a result only when ExceptionType exactly equals
 * HttpUnsuccessfulStatusCodeException.ServerClassName, and then it deserializes Body as JSON into
 * that exception; otherwise it returns null.
 */
using System;
using System.IO;
using galveRio.Utils;

namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
    [Serializable]
    public class Response
    {
        public Response(
            string body = null,
            string exceptionType = null,
            Stream stream = null)
        {
            Body = body;
            ExceptionType = exceptionType;
            Stream = stream;
        }

        public string Body { get; }

        public string ExceptionType { get; }

        public Stream Stream { get; }

        public HttpUnsuccessfulStatusCodeException GetHttpException()
        {
            if (ExceptionType != HttpUnsuccessfulStatusCodeException.ServerClassName)
                return null;
            return Body.FromJson<HttpUnsuccessfulStatusCodeException>();
        }
    }
}
