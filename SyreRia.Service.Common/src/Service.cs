/*
 * Runs the service host: Initialization consumes a reboot marker, prunes old install folders and
 * builds the web service. Execute then binds it to the first free port in the configured range,
 * hands that port to local clients over a named pipe, starts each sub-service and loops until
 * termination, expiring idle users. Clients report in through /UserStatus, which records or
 * refreshes a User and lets each sub-service append lines to the reply. Other paths go to handlers
 * that sub-services register. DispatchEvent pushes notifications to each known user's own port
 * through one serialized task chain, and the shared Users list is only touched under its own lock.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;

using DRARITEC;
using DRARITEC.OpenVPN;
using DRARITEC.WebService;

using SyreRia.Common;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting.Messaging;
using System.IO.Pipes;
using System.Web;

namespace SyreRia.Service.Common
{
    public abstract class Service : DRARITEC.Server, IWebHttpGet
    {
        private const double UsersInactivityCheckInterval = 1; // in minutes
        /// <summary>
        /// A user that has sent no /UserStatus report for this long is dropped at the next periodic
        /// check, so removal lands between 5 and about 6 minutes after its last report.
        /// </summary>
        private const double UserInactivityTimeout = 5; // in minutes

        /// <summary>
        /// Signature for sub-service GET handlers stored per path in WebHttpGetHandlers.
        /// </summary>
        public delegate void WebHttpGetHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data);
        
        /// <summary>
        /// Set only by Initialization when the marker file exists, then reported on every
        /// /UserStatus reply.
        /// </summary>
        private bool RebootRequired = false;
        private Thread DispatchWebservicePortThread = null;
        /// <summary>
        /// The port the web service actually listens on; Execute advances it from WebServicePortMin
        /// until Start succeeds, and the pipe thread hands this value to clients.
        /// </summary>
        private int WebservicePort;
        private WebService WebService = null;
        private Dictionary<string, int> account_webservice_ports = new Dictionary<string, int>();
        /// <summary>
        /// Routing table for every path except /UserStatus; lookups use the dictionary's default
        /// ordinal comparison, so paths must match exactly.
        /// </summary>
        private Dictionary<string, WebHttpGetHandler> WebHttpGetHandlers = new Dictionary<string, WebHttpGetHandler>();
        /// <summary>
        /// Shared across the web handler, dispatch and main loop threads and always locked on
        /// itself; index 0 is the earliest registered user still present, which feeds Dns and
        /// Login.
        /// </summary>
        private List<User> Users = new List<User>();
        /// <summary>
        /// Starts at MinValue so the first pass of Execute's loop runs the inactivity check at
        /// once.
        /// </summary>
        private DateTime NextUsersInactivityCheck = DateTime.MinValue;
        /// <summary>
        /// Lets only the first of a run of failed sends be logged; any successful send re-arms it.
        /// </summary>
        private bool LogDispatchEventError = true;
        /// <summary>
        /// Starts as an already completed task so the first queued send runs without waiting.
        /// </summary>
        private System.Threading.Tasks.Task DispatchQueue = System.Threading.Tasks.Task.FromResult(0); // events reach the users in the order they were raised

        /// <summary>
        /// Derived services fill this before Execute; the same array order is used to start them,
        /// stop them and call HandleUserStatus.
        /// </summary>
        protected SubService[] SubServices = new SubService[] { };

        public override string Name
        {
            get { return "SyreRia Service";  }
        }

        /// <summary>
        /// Port is only a starting value here, since Execute reassigns it before Start; /UserStatus
        /// is registered at construction, so it exists before any sub-service adds its own paths.
        /// </summary>
        private void InitializeWebService()
        {
            this.WebService = new WebService(Constants.WebServicePortMin);
            this.WebService.OnError += new WebService.ErrorHandlerDelegate(this.WebService_OnError);
            this.WebService.RegisterService("/UserStatus", new WebHttpGet(this).WebHttpGetHandler);
        }

        /// <summary>
        /// Needs WebService, so it is only valid after Initialization; sub-services call it from
        /// Start, which Execute runs after the web service is up. A duplicate path throws before
        /// anything reaches the web service.
        /// </summary>
        public void RegisterWebHttpGetHandler(string path, WebHttpGetHandler handler)
        {
            if (WebHttpGetHandlers.ContainsKey(path))
                throw new ExceptionFmt("A handler is already registered for '{0}'", path);

            WebHttpGetHandlers[path] = handler;

            WebService.RegisterService(path, new WebHttpGet(this).WebHttpGetHandler);
        }

        /// <summary>
        /// An unknown path only logs a warning, so Stop on a sub-service that never registered does
        /// not throw.
        /// </summary>
        public void UnregisterWebHttpGetHandler(string path)
        {
            if (WebHttpGetHandlers.ContainsKey(path))
            {
                WebService.UnregisterService(path);
                WebHttpGetHandlers.Remove(path);
            }
            else
            {
                Log.Warning("Cannot remove WebHttpGetHandler for {0}: no handler registered for that path", path);
            }
        }

        /// <summary>
        /// /UserStatus is matched before the table, so it always reaches the built-in handler; any
        /// other unmatched path throws, leaving the error to the web service caller.
        /// </summary>
        public void HttpGetHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
        {
            if (client_data.Path == "/UserStatus")
            {
                HttpGetUserStatusHandler(parameters, response, client_data);
                return;
            }

            if (WebHttpGetHandlers.ContainsKey(client_data.Path))
            {
                WebHttpGetHandlers[client_data.Path].Invoke(parameters, response, client_data);
                return;
            }

            throw new ExceptionFmt("Unhandled url '{0}'", client_data.Path);
        }
        /// <summary>
        /// DNS reported by the first user, or null when nobody is registered; UpdateManager waits
        /// for this before checking for updates.
        /// </summary>
        public string Dns
        {
            get
            {
                lock (Users)
                {
                    if (Users.Count == 0)
                        return null;

                    return Users[0].Dns;
                }
            }
        }

        /// <summary>
        /// Login of the first registered user, or null when the list is empty.
        /// </summary>
        public string Login
        {
            get
            {
                lock (Users)
                {
                    if (Users.Count == 0)
                        return null;

                    return Users[0].Login;
                }
            }
        }

        public bool HasMultipleUsers
        {
            get
            {
                lock (Users)
                {
                    return Users.Count > 1;
                }
            }
        }

        /// <summary>
        /// Read by UpdateManager to choose between installing at once, warning users first, or
        /// leaving the choice to the single user.
        /// </summary>
        public int UserCount
        {
            get
            {
                lock (Users)
                {
                    return Users.Count;
                }
            }
        }

        /// <summary>
        /// Reads the request body as "name: value" lines after dropping carriage returns. A line
        /// without a colon throws on items[1] and is skipped, and only the text between the first
        /// and second colon becomes the value. Repeated names are kept, and the indexer returns
        /// them comma-joined. Each required field is checked in turn, and the first missing or
        /// invalid one writes a single error line and returns before Users is touched.
        /// </summary>
        public void HttpGetUserStatusHandler(WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data)
        {
            NameValueCollection qry_string = new NameValueCollection();

            foreach (string line in client_data.Content.Replace("\r", "").Split(new char[] { '\n' }))
            {
                try
                {
                    string[] items = line.Split(new char[] { ':' });
                    qry_string.Add(items[0].Trim(), items[1].Trim());
                }
                catch { }
            }

            string key = qry_string["key"];
            if (string.IsNullOrEmpty(key))
            {
                response.WriteLine("Error: Missing 'key' parameter");
                return;
            }

            string computer_account = qry_string["computer_account"];
            if (string.IsNullOrEmpty(computer_account))
            {
                response.WriteLine("Error: Missing 'computer_account' parameter");
                return;
            }

            string computer_culture = qry_string["computer_culture"];
            if (string.IsNullOrEmpty(computer_culture))
            {
                response.WriteLine("Error: Missing 'computer_culture' parameter");
                return;
            }

            string webservice_port_str = qry_string["webservice_port"];
            if (string.IsNullOrEmpty(webservice_port_str))
            {
                response.WriteLine("Error: Missing 'webservice_port' parameter");
                return;
            }

			int webservice_port;
			// For example "webservice_port: 8123" parses to 8123, while "webservice_port: abc"
			// stops here with an error line.
			if (!int.TryParse(webservice_port_str, out webservice_port))
            {
                response.WriteLine("Error: Invalid value for 'webservice_port' parameter");
                return;
            }

            string server_dns = qry_string["server_dns"];
            if (string.IsNullOrEmpty(server_dns))
            {
                response.WriteLine("Error: Missing 'server_dns' parameter");
                return;
            }

            string user_login = qry_string["user_login"];
            if (string.IsNullOrEmpty(user_login))
            {
                response.WriteLine("Error: Missing 'user_login' parameter");
                return;
            }

            lock (Users)
            {
                // Accounts match case-insensitively, so "PC\Alice" and "pc\alice" refresh the same
                // entry.
                var user = Users.FirstOrDefault(p => p.ComputerAccount.ToLowerInvariant() == computer_account.ToLowerInvariant());
                if (null == user)
                {
                    user = new User { ComputerAccount = computer_account };
                    Users.Add(user);

                    Log.Info("User account '{0}' uses port {1} for its webservice (dns='{2}', login='{3}', culture='{4}')", computer_account, webservice_port, server_dns, user_login, computer_culture);

                    // Logs only when the count reaches exactly 1 or 2; later arrivals add no extra
                    // message.
                    switch (Users.Count)
                    {
                        case 1:
                            Log.Info("Talsavik updates will be checked with DNS '{0}'", server_dns);
                            break;

                        case 2:
                            Log.Info("Multiple simultaneous user accounts, VPN is disabled");
                            break;
                    }
                }

                // Every report overwrites all fields, including the key used for notifications,
                // and refreshes LastActivity, which is what keeps the user from being expired.
                user.ComputerCulture = computer_culture;
                user.Dns = server_dns;
                user.Login = user_login;
                user.WebservicePort = webservice_port;
                user.Key = key;
                user.LastActivity = DateTime.Now;

                // Sub-services write to the reply while the Users lock is held; Monitor locks are
                // reentrant, so their calls back to UserCount do not block, but other threads wait
                // on the list until they finish.
                foreach (SubService svc in SubServices)
                {
                    svc.HandleUserStatus(user, response);
                }
            }

            // Written last, after every sub-service line.
            response.WriteLine("Reboot: {0}", this.RebootRequired);
        }

        private void WebService_OnError(Exception ex, HttpResponseStream response, WebClientData client_data)
        {
            Log.Error("WebService request {0} failed. Reason: {1}", response, ex);
        }

        /// <summary>
        /// Copies the list under the lock so the sends run without holding it; the User objects
        /// themselves are shared, so a later status report can change the port or key before a
        /// queued send runs.
        /// </summary>
        public void DispatchEvent(SyreRia.Common.NotifyEvent e, string data)
        {
            User[] users;
            lock (Users)
            {
                users = Users.ToArray();
            }

            foreach (var user in users)
            {
                // Each send is chained after the previous one, and ContinueWith with default
                // options runs whether that one succeeded or failed. Because every failure is
                // caught inside, the chain keeps going. The lock keeps the read-and-replace of
                // DispatchQueue atomic when several threads dispatch at once.
                lock (Users) DispatchQueue = DispatchQueue.ContinueWith(delegate (System.Threading.Tasks.Task o)
                {
                    try
                    {
                        // The event is sent as its integer id together with the user's own key,
                        // with data passed along to the user's webservice port.
                        NetworkUtils.ExecuteLocalClientWebRequest(user.WebservicePort, String.Format("/NotifyEvent?id={0}&key={1}", (int)e, user.Key), data);
                        LogDispatchEventError = true;
                    }
                    catch (Exception ex)
                    {
                        if (LogDispatchEventError)
                        {
                            Log.Error("Failed to send notification '{0}' on port {1}: {2}", e, user.WebservicePort, ex);
                        }
                        LogDispatchEventError = false;
                    }
                }
                );
            }
        }

        /// <summary>
        /// Each pass creates a fresh outbound pipe instance, waits for one client, writes the port
        /// as a text line and disposes the instance. The server allows at most 4 instances of the
        /// pipe name. It runs until the process ends.
        /// </summary>
        private void DispatchWebservicePort()
        {
            try
            {
                Log.Info("Ready to dispatch webservice port to clients");

                while (true)
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(Constants.DispatchWebservicePortPipeName, PipeDirection.Out, 4, PipeTransmissionMode.Byte, PipeOptions.None))
                    {
                        using (StreamWriter writer = new StreamWriter(pipe))
                        {
                            pipe.WaitForConnection();
                            // AutoFlush pushes the line to the client as soon as it is written.
                            writer.AutoFlush = true;

                            try
                            {
                                writer.WriteLine(this.WebservicePort.ToString());
                            }
                            catch (System.IO.IOException)
                            { 
                                // broken pipe
                            }
                            catch (System.Threading.ThreadAbortException)
                            {
                                // Rethrown so the outer handler ends the thread quietly instead of
                                // logging it as a client error.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error DispatchWebservicePort while handling client: {0}", ex);
                            }
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            { /* do nothing */ }
            catch (Exception ex)
            {
                // Any other failure, such as being unable to create the pipe, ends the thread, and
                // the port is no longer handed out.
                Log.Error("Error in DispatchWebservicePort thread: {0}", ex);
            }
        }

        protected override void Initialization()
        {
            Log.Info("Initializing {0} v{1}...", Name, InstallUtils.GetDisplayVersionString(true));

            Utils.CleanPreviousVersions();

            // Check if a reboot is required
            try
            {
                // The marker is deleted once seen, so the flag is reported for this run only
                // unless the file is created again.
                string reboot_required_path = Utils.RebootRequiredFilePath();
                if (File.Exists(reboot_required_path))
                {
                    this.RebootRequired = true;
                    File.Delete(reboot_required_path);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error checking for .reboot_required file: {0}", e);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(Envelope));

            InitializeWebService();
        }

        /// <summary>
        /// Order matters: the web service must listen before the port is handed out, and
        /// sub-services start only after both, since they register paths on it.
        /// </summary>
        protected override void Execute()
        {
            DispatchWebservicePortThread = new Thread(new ThreadStart(DispatchWebservicePort));
            // Not aborted on stop: under Mono, closing the pipe of a thread aborted while it waits for a client hangs
            // the process; as a background thread it ends with the process
            DispatchWebservicePortThread.IsBackground = true;

            try
            {
                // Start command port
                this.WebservicePort = Constants.WebServicePortMin;
                // Tries ports upward one at a time; with a range of 8000 to 8002, failures on 8000
                // and 8001 move on, and a failure on 8002 throws and ends Execute.
                while (true)
                {
                    this.WebService.Port = this.WebservicePort;
                    try
                    {
                        this.WebService.Start();
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to start webservice on port {0}: {1}", this.WebservicePort, ex);

                        if (this.WebservicePort == Constants.WebServicePortMax)
                        {
                            Log.Error("Fatal error starting webservice: no available ports found");
                            throw new Exception("Fatal error starting webservice: no available ports found");
                        }
                    }

                    this.WebservicePort++;
                }

                Log.Info("Successfully started webservice on port {0}", this.WebservicePort);
                // Clients are given the port only once the webservice listens on it
                DispatchWebservicePortThread.Start();

                foreach (SubService svc in SubServices)
                {
                    svc.Start();
                }

                // Polls every 100 ms so a termination signal is noticed quickly, while the
                // inactivity check itself runs at most once a minute.
                while (!Terminate.WaitOne(100))
                {
                    DateTime now = DateTime.Now;
                    if (now > NextUsersInactivityCheck)
                    {
                        try
                        {
                            lock (Users)
                            {
                                // Uses the single now captured for this pass, so every user is
                                // measured against the same instant.
                                User[] inactive_users = Users.Where(p => now.Subtract(p.LastActivity).TotalMinutes >= UserInactivityTimeout).ToArray();
                                if (inactive_users.Length > 0)
                                {
                                    foreach (User user in inactive_users)
                                    {
                                        Log.Info("User '{0}' with account '{1}' is inactive, removing it from list of users", user.Login, user.ComputerAccount);
                                        Users.Remove(user);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to check for inactive users: {0}", ex);
                        }

                        // The next check is scheduled from the end of this one, even when it
                        // failed.
                        NextUsersInactivityCheck = DateTime.Now.AddMinutes(UsersInactivityCheckInterval);
                    }
                }

                // Sub-services are stopped only on normal termination; if starting the web service
                // throws, the finally block below still stops the web service.
                foreach (SubService svc in SubServices)
                {
                    svc.Stop();
                }

            }
            finally
            {
                this.WebService.Stop();
            }
        }

        protected override void Finalization()
        {
            Log.Info("Finalizing {0}...", Name);
        }
    }
}
