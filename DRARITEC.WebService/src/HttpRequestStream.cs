/*
 * Wraps the client's buffered network stream and reads request lines from it one byte at a time,
 * exposing the same BufferedStream so that body readers continue exactly where line reading
 * stopped.
 */
using System;
using System.IO;
using System.Text;

namespace DRARITEC.WebService
{
    public class HttpRequestStream : MarshalByRefObject, IDisposable
    {
        private BufferedStream base_stream;

        public HttpRequestStream(BufferedStream stream)
        {
            base_stream = stream;
        }

        public BufferedStream BaseStream
        {
            get { return base_stream; }
        }

        public void Dispose()
        {
            base_stream.Dispose();
        }

        /// <summary>
        /// Each byte becomes one char, so multi-byte UTF-8 is not decoded; every '\r' is dropped
        /// and '\n' ends the line without being kept, e.g. "Host: x\r\n" yields "Host: x". End of
        /// stream throws even after a partial line.
        /// </summary>
        public string ReadLine()
        {
            var line = new StringBuilder();

            while (true)
            {
                var read = BaseStream.ReadByte();
                if (read == -1)
                {
                    throw new EndOfStreamException("No more data available (connection closed)");
                }

                var ch = (char) read;

                if (ch == '\r')
                {
                    continue;
                }

                if (ch == '\n')
                {
                    break;
                }

                line.Append(ch);
            }

            return line.ToString();
        }
    }
}
