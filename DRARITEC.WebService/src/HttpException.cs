/*
 * Exception carrying an HTTP status code, which the request handler copies into the response
 * status; a 404 thrown by a service delegate falls through to the built-in paths instead of
 * producing an error page.
 */
using System;
using System.Runtime.Serialization;

namespace DRARITEC.WebService
{
    [Serializable]
    public class HttpException : ExceptionFmt
    {
        internal int HttpCode;

        public HttpException()
        {
        }

        public HttpException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public HttpException(int http_code, string message) : base(message)
        {
            HttpCode = http_code;
        }

        public HttpException(int http_code, string fmt, params object[] args) : base(fmt, args)
        {
            HttpCode = http_code;
        }
    }
}
