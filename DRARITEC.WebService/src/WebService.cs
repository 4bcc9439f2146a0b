/*
 * Runs a small HTTP server. Start opens a TCP listener and a listen thread that hands each
 * accepted connection to a thread-pool worker. The worker parses the request and relays it raw to
 * another host if its path matches a registered proxy. Otherwise it fills a WebClientData (path,
 * query parameters, headers, session from the SessionId cookie) and dispatches to the delegate
 * registered for the longest matching path prefix. Unmatched paths get built-in policy files or
 * the overridable 404 handler, and exceptions become an error page or go to OnError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace DRARITEC.WebService
{
    public class WebService : IWebServiceProxy
    {
        /// <summary>
        /// Serializes Start and Stop so the listener and the listen thread are created and torn
        /// down together.
        /// </summary>
        private object listen_thread_sync_obj = new object();
        private int port;
        private TcpListener tcp_listener;
        /// <summary>
        /// Read by the listen loop; Stop sets it before stopping the listener so the resulting
        /// SocketException ends the loop instead of retrying.
        /// </summary>
        private bool terminate;
        private Thread listen_thread;

        /// <summary>
        /// Thread-static, so each thread-pool worker sees the socket of the request it is handling;
        /// it is not cleared afterwards.
        /// </summary>
        [ThreadStatic] public static Socket ClientSocket;

        public WebService(int port)
        {
            this.port = port;
        }

        public int Port
        {
            get { return port; }
            set
            {
                // Running depends only on listen_thread, so the port can be changed between Stop
                // and the next Start.
                if (Running)
                {
                    throw new Exception("Cannot change webservice port while it is running");
                }
                port = value;
            }
        }

        internal static void AddLog(string fmt, params object[] args)
        {
            Log.Add(lt.WebServer, fmt, args);
        }

        internal static void AddLogDebug(string fmt, params object[] args)
        {
            Log.Add(lt.WebServerDebug, fmt, args);
        }

        public static void XmlSerialize(object o, HttpResponseStream response)
        {
            // The serializer is built from the object's runtime type, so derived types serialize
            // with their own members.
            var serializer = new XmlSerializer(o.GetType());

            // Disposing the XmlWriter flushes the document to the response's base stream after
            // CreateResponseXmlWriter has sent the text/xml header.
            using (var writer = HttpResponseStream.CreateResponseXmlWriter(response))
            {
                serializer.Serialize(writer, o);
            }
        }

        public static void WriteUrl(string text, string url, TextWriter stream_writer, bool lf)
        {
            // When lf is true a <br> follows the anchor.
            stream_writer.Write(String.Format("<a href=\"{0}\">{1}</a>", url, text) + (lf ? "<br>" : ""));
        }

        public static T XmlDeserialize<T>(WebClientData client_data)
        {
            return XmlDeserialize<T>(client_data, null);
        }

        public static T XmlDeserialize<T>(WebClientData client_data, string save_xml_file)
        {
            // Content is null when the request had no Content-Length, and a body without '<' makes
            // Substring throw; anything before the first '<' is dropped.
            string data = client_data.Content;
            data = data.Substring(data.IndexOf('<'));
            // The text is re-encoded as UTF-8 bytes so the same MemoryStream can be saved to a
            // file and then parsed.
            var encoding = new UTF8Encoding();
            var bytes = encoding.GetBytes(data);

            using (var memory_stream = new MemoryStream(bytes))
            {
                // When a file name is given, the exact bytes being parsed are written there first.
                if (save_xml_file != null)
                {
                    using (var file = new FileStream(save_xml_file, FileMode.Create))
                    {
                        memory_stream.WriteTo(file);
                    }

                    memory_stream.Seek(0, SeekOrigin.Begin);
                }

                var serializer = new XmlSerializer(typeof(T));
                var reader = new XmlTextReader(memory_stream);
                // With no resolver, external DTDs and entities referenced by the document are not
                // fetched.
                reader.XmlResolver = null;
                return (T) serializer.Deserialize(reader);
            }
        }

        public static void ParseQueryParameters(WebRequestParameters parameters, string query_params)
        {
            // Example: "a=1&b=x+y&c&&d=%41&e=p=q" gives a="1", b="x y", c=null, d="A", e="p=q";
            // empty segments are skipped, and a repeated name keeps its last value.
            foreach (var param in query_params.Split('&'))
            {
                if (param == String.Empty)
                {
                    continue;
                }

                var kv = param.Split(new[] {'='}, 2);
                // '+' becomes a space before unescaping, so "%2B" still yields '+'; keys get no
                // '+' conversion.
                parameters.Add(Uri.UnescapeDataString(kv[0]), kv.Length >= 2 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : null);
            }
        }

        public event ErrorHandlerDelegate OnError;

        private void WebServiceThreadProc()
        {
            try
            {
                while (!terminate)
                {
                    try
                    {
                        // Blocks until a client connects; each connection runs on a pool thread,
                        // so a slow client does not hold up accepting others.
                        var tcp_client = tcp_listener.AcceptTcpClient();

                        ThreadPool.QueueUserWorkItem(ClientHandlerThreadProc, tcp_client);
                    }
                    catch (SocketException)
                    {
                        // the socket will throw a SocketException when stopped while waiting for a client -> log output only, no action
                        AddLog("WebServiceThreadProc socket exception");

                        // Outside shutdown, the 250 ms pause keeps a persistent socket error from
                        // spinning the loop.
                        if (!terminate)
                        {
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when Stop aborts the thread because it did not exit within 100 ms.
                AddLog("WebServiceThreadProc aborted");
            }
        }

        public bool Running
        {
            get { return listen_thread != null; }
        }

        public virtual void Start()
        {
            lock (listen_thread_sync_obj)
            {
                // terminate is reset so a listener restarted after Stop keeps looping.
                terminate = false;
                if (Running)
                {
                    throw new Exception("Already started");
                }

                tcp_listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    tcp_listener.Start();
                }
                catch (Exception ex)
                {
                    // A failure here, such as the port already in use, is rethrown with the port
                    // number while listen_thread stays null, so Running remains false.
                    throw new ExceptionFmt(ex, "Could not start webservice on port {0}", port);
                }

                listen_thread = new Thread(WebServiceThreadProc);
                listen_thread.Name = "WebService listen thread";
                listen_thread.Start();
            }
        }

        public virtual void Stop()
        {
            lock (listen_thread_sync_obj)
            {
                if (!Running)
                {
                    return;
                }

                // terminate has to be set before the listener is stopped and nulled, so that the
                // listen loop exits on the SocketException instead of calling Accept again on a
                // null listener.
                terminate = true;
                AddLog("Stopping tcp listener");
                tcp_listener.Stop();
                tcp_listener = null;

                // Gives the loop 100 ms to notice terminate; otherwise the thread is aborted and
                // then joined without a time limit.
                if (!listen_thread.Join(100))
                {
                    AddLog("Aborting");
                    listen_thread.Abort();
                    AddLog("Joining");
                    listen_thread.Join();
                }

                AddLog("EndJoining");
                listen_thread = null;
            }
        }

        private void ClientHandlerThreadProc(object param)
        {
            try
            {
                var parameters = new WebRequestParameters();
                var client_data = new WebClientData(this);

                using (var tcp_client = param as TcpClient)
                using (var network_stream = tcp_client.GetStream())
                {
                    // Reads that stall for 2.5 seconds fail; the outer catch then logs the error
                    // and the using blocks close the connection.
                    network_stream.ReadTimeout = 2500;
                    var request_info = HttpUtilities.ParseHttpRequestInfo(network_stream);

                    // Proxied paths bypass the local services entirely; returning here lets the
                    // using blocks close the client and its stream after the relay ends.
                    if (GetProxyInfo(request_info))
                    {
                        Proxy(tcp_client, network_stream, request_info);
                        return;
                    }

                    // Both wrappers share network_stream: the request side is buffered for line
                    // and body reads, while the response writer writes to the same stream.
                    using (var request_stream = new HttpRequestStream(new BufferedStream(network_stream)))
                    {
                        using (var response_stream = new HttpResponseStream(network_stream))
                        {
                            try
                            {
                                ClientSocket = tcp_client.Client;
                                client_data.LocalEndpoint = tcp_client.Client.LocalEndPoint.ToString();
                                client_data.RemoteEndpoint = tcp_client.Client.RemoteEndPoint.ToString();
                                client_data.Operation = request_info.Method.ToString();
                                client_data.Query = request_info.RequestUri;
                                client_data.Version = request_info.HttpVersion;

                                // Example: "/svc//items?id=%33" gives Path "/svc/items" and
                                // parameter id="3"; the path is unescaped before "//" is
                                // collapsed.
                                var query_params = client_data.Query.Split(new[] {'?'}, 2);
                                client_data.Path = Uri.UnescapeDataString(query_params[0]).Replace("//", "/");

                                var qp = query_params.Length > 1 ? query_params[1] : null;

                                if (qp != null)
                                {
                                    ParseQueryParameters(parameters, qp);
                                }

                                client_data.Headers = request_info.Headers;

                                // The header is split on ',', then ';', then '='; only a pair
                                // named SessionId is used, and a pair without '=' throws inside
                                // the inner try and is ignored.
                                if (client_data.Headers.ContainsKey("COOKIE"))
                                {
                                    foreach (var cookie in client_data.Headers["COOKIE"].Split(','))
                                    {
                                        AddLogDebug("Cookie: {0}", cookie);

                                        foreach (var nv in cookie.Split(';'))
                                        {
                                            try
                                            {
                                                var cookie_info = nv.Split('=');
                                                var cookie_name = cookie_info[0].Trim();
                                                var cookie_val = cookie_info[1];

                                                if (cookie_name == "SessionId")
                                                {
                                                    try
                                                    {
                                                        // Each SessionId pair replaces the session found
                                                        // before it; a lookup error is logged and leaves the
                                                        // earlier session in place.
                                                        client_data.Session = SessionManager.GetSession(cookie_val);

                                                        if (client_data.Session != null)
                                                        {
                                                            AddLog("Using session {0}", client_data.Session.ToString());
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log.Error("Error retrieving session: {0}", ex);
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }

                                client_data.RequestStream = request_stream;
                                client_data.ResponseStream = response_stream;
                                var log_time = DateTime.MinValue;

                                // The start time is captured only when web-server logging is on,
                                // and the duration is logged only then.
                                if (Log.Active(lt.WebServer))
                                {
                                    log_time = DateTime.Now;
                                    AddLog("WebService: {0} {1}", client_data.Operation, client_data.Query);
                                }

                                response_stream.NewLine = "\r\n";

                                ExecutePathRequest(parameters, response_stream, client_data);

                                if (Log.Active(lt.WebServer))
                                {
                                    AddLog("WebService request took {0} ms", (DateTime.Now - log_time).TotalMilliseconds);
                                }
                            }
                            catch (HttpException hex)
                            {
                                // The exception's status only reaches the client if nothing has
                                // been written yet, since the status line is sent once.
                                response_stream.HttpCode = hex.HttpCode;

                                if (OnError == null)
                                {
                                    // Without an OnError handler, a minimal HTML page shows the
                                    // exception message with newlines turned into <br>.
                                    response_stream.WriteLine("<html>");

                                    response_stream.WriteLine("<b>" + Log.GetExceptionMessage(hex).Replace("\n", "<br>\n") + "</b><br>");

                                    response_stream.WriteLine("</html>");
                                }
                                else
                                {
                                    OnError(hex, response_stream, client_data);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A status already set by the handler, such as 404, is kept; only
                                // the default 200 becomes a server error.
                                if (response_stream.HttpCode == 200)
                                {
                                    response_stream.HttpCode = HttpCode.ServerError;
                                }

                                Log.Error("Web service error: {0} {1} {2} ({3})",
                                    client_data.Operation, client_data.Query, ex.GetType().Name, ex);
                                if (OnError == null)
                                {
                                    response_stream.WriteLine("<html>");

                                    response_stream.WriteLine("<b>An exception has been thrown by the webservice handler:</b><br>");
                                    // The default page shows the full exception text, including
                                    // the stack trace.
                                    response_stream.WriteLine(ex.ToString().Replace("\n", "<br>\n"));

                                    response_stream.WriteLine("</html>");
                                }
                                else
                                {
                                    OnError(ex, response_stream, client_data);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the response block, such as request parsing, proxying
                // or read timeouts; nothing is sent to the client in that case.
                Log.Error("Error while handling WebClient: {0}", ex);
            }
        }

        private void Proxy(TcpClient request_client, NetworkStream request_stream, HttpRequestInfo request_info)
        {
            Log.Warning("Proxying {0}", request_info.RequestUri);
            using (var proxy_client = new TcpClient())
            {
                // The Host header, already rewritten by GetProxyInfo, gives the host and an
                // optional port, with 80 used when no port is given.
                var sp = request_info.Headers["HOST"].Split(new[] {':'}, 2);
                proxy_client.Connect(sp[0], sp.Length > 1 ? Int32.Parse(sp[1]) : 80);
                using (var proxy_stream = proxy_client.GetStream())
                {
                    proxy_stream.ReadTimeout = 500;
                    // The rewritten request goes to the target before the relay loop starts.
                    HttpUtilities.SendHttpRequestInfo(proxy_stream, request_info);

                    var buff = new byte[1024];
                    var timeout = DateTime.Now.AddSeconds(3);

                    // Relays bytes both ways by polling every 10 ms and echoes them to the console
                    // as ASCII; each transfer resets a 3-second idle deadline, and the loop ends
                    // when either side disconnects or nothing moves for 3 seconds.
                    while (request_client.Connected && proxy_client.Connected && DateTime.Now < timeout)
                    {
                        Thread.Sleep(10);
                        if (request_stream.DataAvailable)
                        {
                            var read = request_stream.Read(buff, 0, buff.Length);
                            proxy_stream.Write(buff, 0, read);
                            Console.Write(Encoding.ASCII.GetChars(buff, 0, read));
                            timeout = DateTime.Now.AddSeconds(3);
                        }

                        if (proxy_stream.DataAvailable)
                        {
                            var read = proxy_stream.Read(buff, 0, buff.Length);
                            request_stream.Write(buff, 0, read);
                            Console.Write(Encoding.ASCII.GetChars(buff, 0, read));
                            timeout = DateTime.Now.AddSeconds(3);
                        }
                    }
                }
            }
            Log.Warning("Proxying {0} completed", request_info.RequestUri);
        }

        private bool GetProxyInfo(HttpRequestInfo request_info)
        {
            // Walks up the path to the deepest registered prefix. Example: with "/api/" registered
            // to "backend:8080/v1", "/api/x/y?q=1" tries "/api/x/y", then "/api/x/", then matches
            // "/api/" with dirs "/x/y". HOST becomes "backend:8080" and RequestUri becomes
            // "/v1/x/y?q=1".
            string path = request_info.Uri.LocalPath;
            var working_path = path;
            var dirs = "";

            while (true)
            {
                if (proxies.ContainsKey(working_path))
                {
                    var pi = proxies[working_path];
                    var sp = pi.Target.Split(new[] {'/'}, 2);

                    Log.Warning("Proxying {0} to {1}", request_info.RequestUri, pi.Target + dirs);

                    // HOST is set before the overrides are applied, so a HOST entry among the
                    // overrides wins.
                    request_info.Headers["HOST"] = sp[0];

                    if (pi.HeadersOverride != null)
                    {
                        foreach (var header in pi.HeadersOverride)
                        {
                            request_info.Headers[header.Key] = header.Value;
                        }
                    }

                    request_info.Uri = new Uri(request_info.Uri.Scheme + "://" + sp[0]
                                               + (sp.Length > 1 ? "/" + sp[1] : "") + dirs + request_info.Uri.Query);
                    request_info.RequestUri = request_info.Uri.PathAndQuery;
                    return true;
                }

                // Once no '/' remains the search stops; a root "/" registration is tried just
                // before that.
                var pos = path.LastIndexOf('/');
                if (pos == -1)
                {
                    break;
                }

                dirs = path.Substring(pos) + dirs;
                path = path.Remove(pos);
                working_path = path + "/";
            }

            return false;
        }

        internal class ProxyInfo
        {
            internal string Target;
            internal List<KeyValuePair<string, string>> HeadersOverride;
        }

        private readonly Dictionary<string, ProxyInfo> proxies = new Dictionary<string, ProxyInfo>();

        public void RegisterProxy(string path, string target)
        {
            // Registering an existing path replaces its earlier target.
            proxies[path] = new ProxyInfo
            {
                Target = target
            };
        }

        public void RegisterProxy(string path, string target, params string[] headers_override)
        {
            var pi = new ProxyInfo
            {
                Target = target,
                HeadersOverride = new List<KeyValuePair<string, string>>()
            };

            foreach (var o in headers_override)
            {
                // Each override has to be "Name=Value": without '=' reading sp[1] throws, and text
                // after a second '=' is dropped.
                var sp = o.Split('=');
                pi.HeadersOverride.Add(new KeyValuePair<string, string>(sp[0], sp[1]));
            }

            proxies[path] = pi;
        }

        public void UnRegisterProxy(string path)
        {
            proxies.Remove(path);
        }

        public void ExecutePathRequest(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
        {
            var d = GetServiceDelegate(client_data.Path, client_data);
            if (d != null)
            {
                // The status and a no-cache header are set before the delegate runs, so its output
                // goes out with them; the duplicate check skips the header if it is already
                // present.
                response.HttpCode = 200;

                response.AddHeader("Cache-Control: private, max-age=0, no-cache", true);

                try
                {
                    // An empty parameter set gets one entry with an empty name and value, so
                    // delegates never see an empty Params.
                    if (parameters.Params.Count == 0)
                    {
                        parameters.Add("", "");
                    }

                    if (d is WebServiceDelegate)
                    {
                        (d as WebServiceDelegate)(parameters, response, client_data);
                    }
                    else if (d is WebServiceSimpleDelegate)
                    {
                        (d as WebServiceSimpleDelegate)(parameters, response);
                    }
                    else
                    {
                        throw new Exception("Unsupported web service delegate prototype");
                    }

                    return;
                }
                catch (HttpException ex)
                {
                    // A 404 from the delegate falls through to the built-in paths and the default
                    // handler; any other HttpException propagates to the client handler's error
                    // page.
                    if (ex.HttpCode != 404)
                    {
                        throw;
                    }
                }
            }

            // Without a matching delegate, two policy files are served with fixed content that
            // grants access only to the local loopback host; every other path goes to
            // DefaultServiceHandler.
            if (client_data.Path == "/crossdomain.xml")
            {
                AddLog("Request for crossdomain");
                response.HttpCode = 200;
                response.AddHeader("Content-Type: text/x-cross-domain-policy");
                response.AddHeader("X-Permitted-Cross-Domain-Policies: master-only");
                response.WriteLine("<?xml version=\"1.0\"?>");
                response.WriteLine("<!DOCTYPE cross-domain-policy SYSTEM \"http://www.macromedia.com/xml/dtds/cross-domain-policy.dtd\">");
                response.WriteLine("<cross-domain-policy>");
                response.WriteLine("<site-control permitted-cross-domain-policies=\"master-only\"/>");
                response.WriteLine("<allow-access-from domain=\"127.0.0.1\" to-ports=\"*\" secure=\"false\"/>");
                response.WriteLine("<allow-http-request-headers-from domain=\"127.0.0.1\" headers=\"SOAPAction\"/>");
                response.WriteLine("</cross-domain-policy>");
            }
            else if (client_data.Path == "/clientaccesspolicy.xml")
            {
                AddLog("Request for clientaccesspolicy");
                response.HttpCode = 200;
                response.AddHeader("Content-Type: text/x-cross-domain-policy");
                response.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                response.WriteLine("<access-policy>");
                response.WriteLine("<cross-domain-access>");
                response.WriteLine("<policy>");
                response.WriteLine("<allow-from http-request-headers=\"*\">");
                response.WriteLine("<domain uri=\"http://127.0.0.1\"/>");
                response.WriteLine("</allow-from>");
                response.WriteLine("<grant-to>");
                response.WriteLine("<resource path=\"/\" include-subpaths=\"true\"/>");
                response.WriteLine("</grant-to>");
                response.WriteLine("</policy>");
                response.WriteLine("</cross-domain-access>");
                response.WriteLine("</access-policy>");
            }
            else
            {
                DefaultServiceHandler(parameters, response, client_data);
            }
        }

        /// <summary>
        /// Virtual so subclasses can serve unmatched paths; the base version answers with a 404
        /// page.
        /// </summary>
        protected virtual void DefaultServiceHandler(WebRequestParameters parameters, HttpResponseStream response,
            WebClientData client_data)
        {
            AddLog("No path {0} -> 404 not found", client_data.Path);
            response.HttpCode = 404;
            response.WriteLine("<HTML>Document not found</HTML>");
        }

        private readonly Dictionary<string, Delegate> services = new Dictionary<string, Delegate>();

        public Dictionary<string, Delegate> Services
        {
            get { return services; }
        }

        /// <summary>
        /// Tries the full path, then each parent with a trailing '/'. Example: with "/api/"
        /// registered, "/api/items/5" tries "/api/items/5", then "/api/items/", then matches
        /// "/api/", setting RelativeUri to "items/5"; an exact key match gives RelativeUri "".
        /// </summary>
        protected virtual Delegate GetServiceDelegate(string path, WebClientData client_data)
        {
            string orig_path = path;
            string working_path = path;

            while (path != "")
            {
                if (services.ContainsKey(path))
                {
                    client_data.RelativeUri = orig_path.Substring(path.Length);
                    return services[path];
                }

                // After the root "/" has been tried, working_path is "" and the search ends with
                // null.
                if (working_path == "")
                {
                    break;
                }

                working_path = working_path.Remove(working_path.LastIndexOf('/'));
                path = working_path + "/";
            }

            return null;
        }

        private void RegisterService(string name, Delegate handler)
        {
            try
            {
                // Add throws ArgumentException on an existing name, reported as a duplicate
                // registration; the public overloads limit registrations to the two delegate types
                // ExecutePathRequest can call.
                services.Add(name, handler);
            }
            catch (ArgumentException)
            {
                throw new ExceptionFmt("WebService registration error: {0} is already defined", name);
            }
        }

        public void RegisterService(string name, WebServiceDelegate handler)
        {
            RegisterService(name, (Delegate) handler);
        }

        public void RegisterService(string name, WebServiceSimpleDelegate handler)
        {
            RegisterService(name, (Delegate) handler);
        }

        public void UnregisterService(string name)
        {
            // Removing a name that is not registered does nothing.
            services.Remove(name);
        }

        /// <summary>
        /// Percent-encodes every string written through WriteString, e.g. "a b&lt;" becomes
        /// "a%20b%3C"; XmlEscapedTextReader.ReadString reverses this.
        /// </summary>
        public class XmlEscapedTextWriter : XmlTextWriter
        {
            public XmlEscapedTextWriter(TextWriter text_writer)
                : base(text_writer)
            {
            }

            public override void WriteString(string text)
            {
                base.WriteString(Uri.EscapeDataString(text));
            }
        }

        public class XmlEscapedTextReader : XmlTextReader
        {
            public XmlEscapedTextReader(TextReader text_reader)
                : base(text_reader)
            {
                // No resolver, so external resources referenced by the document are not loaded.
                XmlResolver = null;
            }

            public XmlEscapedTextReader(Stream stream)
                : base(stream)
            {
                XmlResolver = null;
            }

            public override string ReadString()
            {
                return Uri.UnescapeDataString(base.ReadString());
            }
        }

        /// <summary>
        /// Assigned to OnError, it replaces the default HTML error page and receives the exception
        /// after the status code has been set.
        /// </summary>
        public delegate void ErrorHandlerDelegate(Exception ex, HttpResponseStream response, WebClientData client_data);
    }
}
