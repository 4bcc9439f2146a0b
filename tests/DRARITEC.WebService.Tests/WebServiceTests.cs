/*
 * Exercises the embedded HTTP server end to end. Each test gets a fresh WebService on a free
 * loopback port and a temp folder, and registers handlers, a proxy, a SOAP object or file
 * handlers. Send writes raw HTTP/1.1 requests over TCP, and responses are checked by status code
 * and text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services;
using DRARITEC.WebService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRARITEC.WebService.Tests
{
	public class Calc
	{
		[WebMethod] public int Add(int a, int b) { return a + b; }
		[WebMethod] public string Secret() { throw new AuthenticationException("no access"); }
		[WebMethod] public int Parse(string text) { throw new FormatException("not a number: " + text); }
		/// <summary>
		/// Has no WebMethod attribute, so it must not be callable.
		/// </summary>
		public int Hidden() { return 1; }
	}

	public class WebServiceTests : IDisposable
	{
		readonly WebService service;
		readonly int port;
		readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own service and
		/// folder, freed in Dispose.
		/// </summary>
		public WebServiceTests()
		{
			// Port 0 lets the OS pick a free port, which is released and then handed to the
			// service.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			service = new WebService(port);
			service.Start();
			Directory.CreateDirectory(Path.Combine(root, "pub"));
		}

		public void Dispose()
		{
			service.Stop();
			Directory.Delete(root, true);
		}

		string Send(string method, string path, string headers = "", string body = null)
		{
			using (var tcp = new TcpClient("127.0.0.1", port))
			using (var stream = tcp.GetStream())
			{
				var request = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n" + headers;
				if (body != null)
					request += "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n";
				var bytes = Encoding.UTF8.GetBytes(request + "\r\n" + body);
				stream.Write(bytes, 0, bytes.Length);
				using (var reader = new StreamReader(stream))
					return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Takes the second space-separated field of the status line: 'HTTP/1.1 404 Not Found'
		/// gives 404.
		/// </summary>
		static int Status(string response) { return int.Parse(response.Split(' ')[1]); }

		[Fact]
		public void RoutesGetRequestsByPathAndPrefixElse404()
		{
			// A path without a trailing slash matches exactly. "/api/" matches as a prefix, and
			// the rest of the path, users/42, becomes RelativeUri.
			service.RegisterService("/hello", (p, r, c) => r.Write("hi " + p["name"]));
			service.RegisterService("/api/", (p, r, c) => r.Write("rel=" + c.RelativeUri));

			var hello = Send("GET", "/hello?name=J%C3%BCrg+en");
			Assert.Equal(200, Status(hello));
			// %C3%BC is UTF-8 for ü and + stands for a space; both are decoded in the query value.
			Assert.EndsWith("hi Jürg en", hello);
			Assert.EndsWith("rel=users/42", Send("GET", "/api/users/42"));
			Assert.Equal(404, Status(Send("GET", "/nothing")));
			// Registering the same path a second time throws, whichever handler overload is used.
			Assert.Throws<ExceptionFmt>(() => service.RegisterService("/hello", (p, r) => { }));
			// The policy files must not grant access to every domain.
			Assert.DoesNotContain("domain=\"*\"", Send("GET", "/crossdomain.xml"));
			Assert.DoesNotContain("uri=\"*\"", Send("GET", "/clientaccesspolicy.xml"));
		}

		[Fact]
		public void ProxyRelaysASlowBackendWhole()
		{
			var backend = new TcpListener(IPAddress.Loopback, 0);
			backend.Start();
			service.RegisterProxy("/box/", "127.0.0.1:" + ((IPEndPoint)backend.LocalEndpoint).Port);
			new Thread(() =>
			{
				using (var peer = backend.AcceptTcpClient())
				using (var stream = peer.GetStream())
					foreach (var part in new[] { "HTTP/1.1 404 Not Found\r\n\r\nfirst", " second", " third" })
					{
						// The status line comes first and the body follows in three parts 2 s
						// apart, with no Content-Length, so the body ends when the backend closes.
						stream.Write(Encoding.ASCII.GetBytes(part), 0, part.Length);
						Thread.Sleep(2000);
					}
				backend.Stop();
			}).Start();

			using (var tcp = new TcpClient("127.0.0.1", port))
			using (var stream = tcp.GetStream())
			{
				var request = Encoding.ASCII.GetBytes("GET /box/page HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
				stream.Write(request, 0, request.Length);
				var info = HttpUtilities.ParseHttpResponseInfo(stream);
				Assert.Equal("Not Found", info.Reason);
				// The proxy must pass every part on, not only the first one.
				Assert.Equal("first second third", new StreamReader(stream).ReadToEnd());
			}
		}

		[Fact]
		public void RequestLineEndsWithTheStream()
		{
			// A stream that ends before any line feed must make ReadLine fail within 2 s. Wait
			// then throws AggregateException, while a hang or a normal return fails the test.
			var read = Task.Run(() => new HttpRequestStream(new BufferedStream(new MemoryStream(Encoding.ASCII.GetBytes("no line feed")))).ReadLine());
			Assert.Throws<AggregateException>(() => read.Wait(2000));
		}

		[Fact]
		public void SessionCookieIsCarriedToTheNextRequest()
		{
			service.RegisterService("/login", (p, r, c) =>
			{
				var session = new WebSession();
				session.SetParameter("user", p["user"]);
				c.SetSession(session);
				r.Write("ok");
			});
			service.RegisterService("/who", (p, r, c) =>
				r.Write(c.Session == null ? "nobody" : (string)c.Session.GetParameter("user", "?")));

			var login = Send("GET", "/login?user=alice");
			// Captures the session id from the Set-Cookie header produced by SetSession.
			var id = Regex.Match(login, "Set-Cookie: SessionId=([0-9a-f-]+); path=/").Groups[1].Value;
			Assert.NotEqual("", id);
			// The id is found among several cookies and restores the stored session.
			Assert.EndsWith("alice", Send("GET", "/who", "Cookie: lang=fr; SessionId=" + id + "\r\n"));
			// An id the server never issued gives no session.
			Assert.EndsWith("nobody", Send("GET", "/who", "Cookie: SessionId=" + Guid.NewGuid() + "\r\n"));
		}

		[Fact]
		public void SoapObjectAnswersWsdlJsonAndSoapPost()
		{
			new SoapServer().RegisterSoapObject(service, "/calc", new Calc());

			var wsdl = Send("GET", "/calc/WSDL");
			Assert.Contains("definitions", wsdl);
			Assert.Contains("\"Add\"", wsdl);

			// Query flags pick the output format: json gives a JSON value, invoke_xml gives XML,
			// and html_method gives an HTML page.
			Assert.EndsWith("5", Send("GET", "/calc?json&method=Add&a=2&b=3"));
			Assert.Contains("<int>7</int>", Send("GET", "/calc?invoke_xml&method=Add&a=3&b=4"));
			var denied = Send("GET", "/calc?json&method=Secret");
			// AuthenticationException maps to 403 with its message in the JSON body, and Hidden
			// gives 500.
			Assert.Equal(403, Status(denied));
			Assert.Contains("\"Message\":\"no access\"", denied);
			Assert.Equal(500, Status(Send("GET", "/calc?json&method=Hidden")));
			// The exception text is HTML-escaped, so 1<2 shows as 1&lt;2.
			Assert.Contains("not a number: 1&lt;2", Send("GET", "/calc?html_method&method=Parse&text=1%3C2"));

			string envelope = "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";
			var sum = Send("POST", "/calc", "Content-Type: text/xml; charset=utf-8\r\n",
				string.Format(envelope, "<Add xmlns=\"http://tempuri.org/\"><a>20</a><b>22</b></Add>"));
			// The SOAP body element names the method and its child elements carry the arguments:
			// 20 + 22 gives 42.
			Assert.Contains("<AddResponse xmlns=\"http://tempuri.org/\"><AddResult>42</AddResult></AddResponse>", sum);

			var fault = Send("POST", "/calc", "", string.Format(envelope, "<Hidden xmlns=\"http://tempuri.org/\"/>"));
			// Calling a method without WebMethod comes back as a SOAP fault.
			Assert.Contains("<faultstring>Method Hidden not found or is not decorated with WebMethod attribute", fault);
		}

		[Fact]
		public void FilesAreServedAndStoredOnlyInsideTheirFolder()
		{
			File.WriteAllText(Path.Combine(root, "pub", "a.txt"), "public text");
			File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");
			service.RegisterService("/files/", new WebHttpDownload(Path.Combine(root, "pub")).HttpDownloadHandler);
			var upload = new WebSilverlightUpload(Path.Combine(root, "pub"));
			string completed = null;
			upload.OnUploadCompleted += (name, c) => completed = name;
			service.RegisterService("/upload", upload.HttpUploadHandler);

			var file = Send("GET", "/files/a.txt");
			Assert.Contains("Content-Type: text/plain", file);
			Assert.EndsWith("public text", file);
			// A plain ../ and a percent-encoded one would both leave the folder, and both are
			// refused with 403.
			Assert.Equal(403, Status(Send("GET", "/files/../secret.txt")));
			Assert.Equal(403, Status(Send("GET", "/files/%2e%2e%2fsecret.txt")));
			Assert.Equal(404, Status(Send("GET", "/files/none.txt")));

			Assert.Equal(200, Status(Send("POST", "/upload?filename=b.txt&complete=true", "", "part1")));
			// startbyte=5 is the length of part1, so the second chunk is written right after it.
			Send("POST", "/upload?filename=b.txt&startbyte=5&complete=true", "", "+part2");
			Assert.Equal("part1+part2", File.ReadAllText(Path.Combine(root, "pub", "b.txt")));
			Assert.Equal(Path.Combine(root, "pub", "b.txt"), completed);
			// A file name leading out of the folder is refused, and nothing is written there.
			Assert.Equal(403, Status(Send("POST", "/upload?filename=../c.txt", "", "x")));
			Assert.False(File.Exists(Path.Combine(root, "c.txt")));
		}
	}
}
