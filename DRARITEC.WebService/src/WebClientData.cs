/*
 * Per-request state passed to service delegates and error handlers: endpoints, method, path,
 * headers, session, and the request and response streams. Content reads the body lazily and only
 * once, using Content-Length and the Content-Type charset. Header lookups expect upper-case keys.
 * SetSession ties a session to both the response cookie and the session manager.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace DRARITEC.WebService
{
    [Serializable]
    public class WebClientData : MarshalByRefObject
    {
        public string LocalEndpoint;
        public string RemoteEndpoint;
        public string Operation;
        public string Query;
        public string Version;
        public string Path;
        /// <summary>
        /// Part of the request path after the registered service prefix, filled in by
        /// GetServiceDelegate.
        /// </summary>
        public string RelativeUri;
        public IWebSession Session;

        private WebService WebService;

        public IAsyncWebServiceRequest AsyncRequest;
        public HttpRequestStream RequestStream;
        public HttpResponseStream ResponseStream;
        private string content = null;

        public string Content
        {
            get
            {
                // Without a Content-Length header the body is not read and Content stays null;
                // once read, the result is cached, so the stream is consumed only on first access.
                if (content == null && Headers.ContainsKey("CONTENT-LENGTH"))
                {
                    var len = int.Parse(Headers["CONTENT-LENGTH"]);
                    // Example: Content-Length 100000 starts with 65536 bytes; when that is full,
                    // the buffer grows by the remaining 34464 to exactly 100000, so the final
                    // buffer never holds bytes beyond the body and GetChars decodes nothing extra.
                    var data = new byte[Math.Min(len, 65536)];
                    var pos = 0;

                    while (len > 0)
                    {
                        if (pos == data.Length)
                        {
                            // the buffer grows with the data received, not with the length announced
                            Array.Resize(ref data, pos + Math.Min(len, pos));
                        }

                        var bytes_read = RequestStream.BaseStream.Read(data, pos, data.Length - pos);
                        // A zero-byte read means the connection closed before the announced length
                        // arrived.
                        if (bytes_read == 0)
                        {
                            throw new Exception(String.Format("Incomplete content data (total read = {0}, expected = {1})",
                                pos, pos + len));
                        }

                        pos += bytes_read;
                        len -= bytes_read;
                    }

                    var encoding = Encoding.UTF8;

                    // A missing Content-Type, a missing charset or an unknown encoding name throws
                    // here, and UTF-8 is kept.
                    try
                    {
                        encoding = Encoding.GetEncoding(GetSubHeader("Content-Type", "charset"));
                    }
                    catch
                    {
                    }

                    // The decoded text is also percent-unescaped as a whole.
                    content = Uri.UnescapeDataString(new string(encoding.GetChars(data)));
                }
                return content;
            }
        }

        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public WebClientData(WebService web_service)
        {
            WebService = web_service;
        }

        public enum WebServiceRequestStatus
        {
            NotStarted,
            InProgress,
            Error,
            Finished
        }

        /// <summary>
        /// Does nothing when no async request is attached.
        /// </summary>
        public void RequestCompleted(WebServiceRequestStatus status, string message)
        {
            if (AsyncRequest != null)
            {
                AsyncRequest.Completed(Path, status, message);
            }
        }

        public string GetHeader(string header)
        {
            // The name is upper-cased before lookup, so the dictionary must hold upper-case keys;
            // a missing header throws rather than returning null.
            string header_upper = header.ToUpper();

            if (!Headers.ContainsKey(header_upper))
            {
                throw new ExceptionFmt("Header {0} not found", header);
            }

            return Headers[header_upper];
        }

        public string GetSubHeader(string header, string sub_header)
        {
            // Example: for "text/xml; charset=utf-8" and "charset", the part " charset=utf-8"
            // matches after trimming and case folding and returns "utf-8". A matching name without
            // '=' or an absent sub-header returns ""; the value is not trimmed, and text after a
            // second '=' is dropped.
            sub_header = sub_header.ToUpper();

            foreach (var value in GetHeader(header).Split(';'))
            {
                var values = value.Split('=');
                if (values[0].Trim().ToUpper() == sub_header)
                {
                    return values.Length < 2 ? "" : values[1];
                }
            }

            return "";
        }

        /// <summary>
        /// Must run before the response headers are sent, since setting the cookie afterwards
        /// throws.
        /// </summary>
        public void SetSession(WebSession session)
        {
            Session = session;
            ResponseStream.SetSession(session);
            SessionManager.AddSession(session);
        }

        public IPAddress LocalIPAddress
        {
            // Everything from the first ':' on is removed before parsing, so the endpoint string
            // must have the address before its first colon.
            get { return IPAddress.Parse(LocalEndpoint.Remove(LocalEndpoint.IndexOf(':'))); }
        }

        public IPAddress RemoteIPAddress
        {
            get { return IPAddress.Parse(RemoteEndpoint.Remove(RemoteEndpoint.IndexOf(':'))); }
        }

        public interface IAsyncWebServiceRequest
        {
            void Progress(string path, string message, int progress);

            void Completed(string path, WebServiceRequestStatus status, string message);
        }
    }
}
