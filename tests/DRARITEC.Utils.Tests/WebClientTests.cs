/*
 * Tests the web clients and HTTP helpers against a local HttpListener. Its handler, Handle, sets a
 * cookie, redirects, echoes the Cookie header or stalls until release is set. Other tests use a
 * raw TCP reply with a malformed header, and check the SSL setup's effect on the process-wide
 * ServicePointManager.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	/// <summary>HTTP listener on a free 127.0.0.1 port; the handler returns the body to send.</summary>
	public sealed class LocalHttp : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		public readonly string Url;

		/// <summary>
		/// Binds port 0 so the OS picks a free port, reads that port, and releases it for the
		/// caller.
		/// </summary>
		public static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public LocalHttp(Func<HttpListenerContext, string> handler)
		{
			Url = "http://127.0.0.1:" + FreePort() + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext ctx;
					// GetContext throws once Dispose closes the listener, and that ends the loop
					// thread.
					try { ctx = listener.GetContext(); } catch { return; }
					// Each request runs on the thread pool, so a stalled handler does not hold up
					// the accept loop. A null body is sent as empty, and errors are dropped.
					ThreadPool.QueueUserWorkItem(_ =>
					{
						try
						{
							byte[] body = Encoding.UTF8.GetBytes(handler(ctx) ?? "");
							ctx.Response.OutputStream.Write(body, 0, body.Length);
							ctx.Response.Close();
						}
						catch { }
					});
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose() { listener.Close(); }
	}

	public class WebClientTests
	{
		static readonly ManualResetEvent release = new ManualResetEvent(false);

		static string Handle(HttpListenerContext ctx)
		{
			switch (ctx.Request.Url.AbsolutePath)
			{
				case "/set": ctx.Response.AppendHeader("Set-Cookie", "session=abc; Path=/"); return "set";
				case "/redirect": ctx.Response.StatusCode = 302; ctx.Response.RedirectLocation = "/echo"; return "";
				// Stalls for up to 10 s, until release is set in the test's finally block.
				case "/slow": release.WaitOne(10000); return "late";
				default: return ctx.Request.Headers["Cookie"] ?? "none";
			}
		}

		[Fact]
		public void AdvancedWebClientKeepsCookiesFollowsRedirectsAndTimesOut()
		{
			using (var http = new LocalHttp(Handle))
			using (var client = new AdvancedWebClient())
			{
				try
				{
					Assert.Equal("set", client.DownloadString(http.Url + "set"));
					// The cookie set by /set comes back on the next request.
					Assert.Equal("session=abc", client.DownloadString(http.Url + "echo"));
					Assert.Equal("abc", client.GetCookieContainer().GetCookies(new Uri(http.Url))["session"].Value);
					client.AddCookie("127.0.0.1", "extra", "1");
					// The redirect is followed to /echo, which sees both the server's cookie and
					// the added one.
					Assert.Contains("extra=1", client.DownloadString(http.Url + "redirect"));

					client.AllowAutoRedirect = false;
					Assert.Equal("", client.DownloadString(http.Url + "redirect"));
					Assert.EndsWith("/echo", client.ResponseHeaders["Location"]);

					client.TimeOut = 300;
					// 300 ms is well under the /slow stall, so the request ends with a Timeout
					// status.
					Assert.Equal(WebExceptionStatus.Timeout, Assert.Throws<WebException>(() => client.DownloadString(http.Url + "slow")).Status);
				}
				finally { release.Set(); }
			}
		}

		[Fact]
		public void CookieAwareAndNoRedirectionClients()
		{
			using (var http = new LocalHttp(Handle))
			{
				var cookies = new CookieAwareWebClient();
				cookies.AddCookie("127.0.0.1", "c", "2");
				cookies.DownloadString(http.Url + "set");
				string sent = cookies.DownloadString(http.Url + "echo");
				Assert.Contains("c=2", sent);
				Assert.Contains("session=abc", sent);
				// This client does not follow the 302, so the body is empty.
				Assert.Equal("", new NoRedirectionWebClient().DownloadString(http.Url + "redirect"));
			}
		}

		[Fact]
		public void UnsafeHeaderParsingSwitch()
		{
			var raw = new TcpListener(IPAddress.Loopback, 0);
			raw.Start();
			new Thread(() =>
			{
				using (var c = raw.AcceptTcpClient())
				{
					var s = c.GetStream();
					s.Read(new byte[4096], 0, 4096);
					// The header name contains a space. After SetAllowUnsafeHeaderParsing(true)
					// the body must still read as ok.
					byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nBad Header: x\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
					s.Write(reply, 0, reply.Length);
				}
			}) { IsBackground = true }.Start();
			try
			{
				Http.SetAllowUnsafeHeaderParsing(true);
				Assert.Equal("ok", new WebClient().DownloadString("http://127.0.0.1:" + ((IPEndPoint)raw.LocalEndpoint).Port + "/"));
			}
			finally { raw.Stop(); }
		}

		[Fact]
		public void SslSetupOffersTlsAndRefusesBadCertificates()
		{
			SecurityProtocolType protocols = ServicePointManager.SecurityProtocol;
			try
			{
				Network.DisableSSLCertificateCheck();
				Assert.NotEqual((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12);
				Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors));
			}
			finally
			{
				// SecurityProtocol and the validation callback are process-wide, so both are put
				// back.
				ServicePointManager.SecurityProtocol = protocols;
				ServicePointManager.ServerCertificateValidationCallback = null;
			}
		}
	}
}
