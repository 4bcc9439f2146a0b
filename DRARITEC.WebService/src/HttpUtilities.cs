using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DRARITEC.WebService
{
	public class HttpRequestInfo
	{
		public HttpMethod Method { get; set; }
		public string RequestUri { get; set; }
		public Dictionary<string, string> Headers { get; internal set; }
		public Uri Uri { get; set; }
		public string HttpVersion = "HTTP/1.1";
	}

	public class HttpResponseInfo
	{
        public string HttpVersion { get; set; }
        public int StatusCode { get; set; }
        public string Reason { get; set; }
		public Dictionary<string, string> Headers { get; internal set; }
	}

	/// <summary>
	/// Contains various methods for parsing raw TCP streams as HTTP.
	/// </summary>
	public static class HttpUtilities
	{
		/// <summary>
		/// Reads a line, assuming standard HTTP line endings.
		/// Throws if the end of the stream is reached.
		/// </summary>
		public static string ReadLine(Stream stream)
		{
			StringBuilder builder = new StringBuilder();
			while (true)
			{
				int read_char = stream.ReadByte();
				if (read_char == -1) throw new Exception("No more data available (connection closed)");
				char c = (char)read_char;
				if (c == '\r') continue;
				if (c == '\n') break;
				builder.Append(c);
			}
			return builder.ToString();
		}

		public static void WriteLine(Stream stream, string line)
		{
			byte[] data = System.Text.Encoding.ASCII.GetBytes(line);
			stream.Write(data, 0, data.Length);
			stream.WriteByte((byte)'\r');
            stream.WriteByte((byte)'\n');
		}

		private static Dictionary<string, string> ParseHttpHeaders(NetworkStream stream)
		{
			string line;
			var headers = new Dictionary<string, string>();
			while (!string.IsNullOrEmpty(line = ReadLine(stream)))
			{
				string[] header = line.Split(new char[] { ':' }, 2);
				headers[header[0].ToUpper()] = header[1].Trim();
			}
			return headers;
		}

		/// <summary>
		/// Parses the header of an HTTP request from the given network stream.
		/// The stream is left at the point where the actual data, if any, begins.
		/// </summary>
		public static HttpRequestInfo ParseHttpRequestInfo(NetworkStream stream)
		{
			var ret = new HttpRequestInfo();
			string request_header = ReadLine(stream);
			if (request_header == null) throw new ExceptionFmt("No request header");

			string[] request_header_parts = request_header.Split(' ');
			if (request_header_parts.Length != 3) throw new ExceptionFmt("Wrong request header");

			ret.Method = (HttpMethod)Enum.Parse(typeof(HttpMethod), request_header_parts[0]);
			ret.RequestUri = request_header_parts[1];
			ret.HttpVersion = request_header_parts[2];
			ret.Headers = ParseHttpHeaders(stream);
			ret.Uri = new Uri("http://" + ret.Headers["HOST"] + ret.RequestUri, UriKind.Absolute);
			return ret;
		}

		/// <summary>
		/// Parses the header of an HTTP response from the given network stream.
		/// The stream is left at the point where the actual data, if any, begins.
		/// </summary>
		public static HttpResponseInfo ParseHttpResponseInfo(NetworkStream stream)
		{
			var ret = new HttpResponseInfo();
			string response_header = ReadLine(stream);
			if (response_header == null) throw new ExceptionFmt("No response header");

			string[] response_header_parts = response_header.Split(new char[] { ' ' }, 3);
			if (response_header_parts.Length != 3) throw new ExceptionFmt("Wrong response header");

			ret.HttpVersion = response_header_parts[0];
			ret.StatusCode = int.Parse(response_header_parts[1]);
			ret.Reason = response_header_parts[2];
			ret.Headers = ParseHttpHeaders(stream);
			return ret;
		}

		/// <summary>
		/// Sends the header of an HTTP request to the given network stream.
		/// </summary>
		public static void SendHttpRequestInfo(Stream stream, HttpRequestInfo request_info)
		{
			WriteLine(stream, request_info.Method.ToString() + " " + request_info.RequestUri + " " + request_info.HttpVersion);
			foreach (string key in request_info.Headers.Keys)
				WriteLine(stream, key + ": " + request_info.Headers[key]);
			WriteLine(stream, "");
		}
	}
}
