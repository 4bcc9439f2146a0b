/*
 * Text writer for an HTTP response that holds the status code, extra headers and a single cookie
 * until output starts, then emits the status line, headers and blank line once before any body.
 * Every Write and WriteLine override, and Dispose, call SendHeaders first, so headers can only be
 * changed before the first write. Raw byte output and the XML writer go to the underlying stream
 * after the header block has been flushed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace DRARITEC.WebService
{
    public class HttpResponseStream : StreamWriter
    {
        /// <summary>
        /// Set when the header block is written; later changes to HttpCode or added headers no
        /// longer reach the client, and setting Cookie throws.
        /// </summary>
        private bool HeadersSent;
        public int HttpCode = 200;

        public HttpResponseStream(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// Disposing without writing anything still sends the status line and headers, so a handler
        /// that produces no body yields a header-only reply.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            SendHeaders();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Accumulated raw header lines, each ending in CRLF, written verbatim after the status
        /// line.
        /// </summary>
        private string Headers = "";

        public void AddHeader(string header)
        {
            Headers = Headers + header + "\r\n";
        }

        public void AddHeader(string header, bool prevent_duplicate)
        {
            // The duplicate check is a substring match over all accumulated header text, so an
            // identical line is added at most once.
            if (prevent_duplicate && Headers.Contains(header))
            {
                return;
            }

            AddHeader(header);
        }

        public void SetCookie(string name, string value, DateTime expiration)
        {
            // Only one cookie is held: each call replaces the previous one. DateTime.MaxValue
            // means no expires attribute; otherwise the time is converted to UTC and written with
            // invariant abbreviations as "Wdy, dd-Mon-yyyy HH:mm:ss GMT".
            Cookie = String.Format("{0}={1}; path=/", name, value);

            if (expiration != DateTime.MaxValue)
            {
                expiration = expiration.ToUniversalTime();
                var info = CultureInfo.InvariantCulture.DateTimeFormat;
                var days = info.AbbreviatedDayNames;
                var months = info.AbbreviatedMonthNames;

                Cookie += string.Format("; expires={0}, {1}-{2}-{3} {4} GMT",
                    days[(int) expiration.DayOfWeek],
                    expiration.ToString("dd"),
                    months[expiration.Month - 1],
                    expiration.ToString("yyyy"),
                    expiration.ToString("HH:mm:ss"));
            }
        }

        public void SetSession(WebSession session)
        {
            SetCookie("SessionId", session.SessionId.ToString(), session.ExpireOn);
        }

        private string cookie = "";

        protected string Cookie
        {
            get { return cookie; }
            set
            {
                if (HeadersSent)
                {
                    throw new Exception("Cookie cannot be set after headers are sent");
                }
                cookie = value;
            }
        }

        public void SendHeaders()
        {
            if (!HeadersSent)
            {
                // The flag is set before writing because Write and WriteLine are overridden to
                // call SendHeaders, so without it this method would recurse; the Flush below
                // pushes the header block out so later raw writes to BaseStream follow it.
                HeadersSent = true;
                WebService.AddLogDebug("Sending HTTP Headers {0}", HttpCode);
                NewLine = "\r\n";

                WriteLine(string.Format("HTTP/1.1 {0} OK", HttpCode));
                Write(Headers);

                if (Cookie != "")
                {
                    WriteLine("Set-Cookie: " + Cookie);
                }

                WriteLine();
                Flush();
            }
        }

        public override void Write(string value)
        {
            SendHeaders();
            base.Write(value);
        }

        public override void Write(char[] buffer)
        {
            SendHeaders();
            base.Write(buffer);
        }

        public override void Write(string format, object arg0)
        {
            SendHeaders();
            base.Write(format, arg0);
        }

        public override void Write(string format, params object[] arg)
        {
            SendHeaders();
            base.Write(format, arg);
        }

        public override void WriteLine(string value)
        {
            SendHeaders();
            base.WriteLine(value);
        }

        public override void WriteLine()
        {
            SendHeaders();
            base.WriteLine();
        }

        public void Write(byte[] raw)
        {
            SendHeaders();
            BaseStream.Write(raw, 0, raw.Length);
        }

        public static XmlWriter CreateResponseXmlWriter(HttpResponseStream response)
        {
            var settings = new XmlWriterSettings();

            settings.Encoding = Encoding.UTF8;

            response.AddHeader("Content-Type: text/xml; charset=utf-8");
            // The header has to be added before SendHeaders fixes the header block; the XmlWriter
            // then writes UTF-8 straight to the base stream, bypassing this writer.
            response.SendHeaders();


            return XmlWriter.Create(response.BaseStream, settings);
        }
    }
}
