/*
 * Hosts a set of server objects in one process. Run initializes them in order, gives each its own
 * thread for Execute, waits on a global event, then stops and finalizes them in reverse order. A
 * local console thread and an optional loopback TCP console read command lines and dispatch them
 * through a shared, sorted registry of methods marked with ConsoleCommandAttribute, which each
 * Server constructor fills. InitConsole must be called before InitializeServices for the console
 * threads to start. Output from Write goes to stdout and to the connected network client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using ThreadState = System.Threading.ThreadState;

namespace DRARITEC {
    /// <summary>
    /// Server abstract service base class
    /// </summary>
    public abstract class Server {

        public delegate void OnServerStartDelegate();
        /// <summary>
        /// Raised once per server from InitializeServices, after every Initialization call and
        /// before PostInitialization or any thread start. Exceptions from handlers are logged and
        /// ignored.
        /// </summary>
        public event OnServerStartDelegate OnServerStart = null;

        /// <summary>
        /// This event is set to request the termination of all servers
        /// </summary>
        public static ManualResetEvent GlobalTerminate = new ManualResetEvent(false);
        /// <summary>
        /// Per-server stop signal. FinalizeServices sets it, then allows the thread ten seconds to
        /// end before aborting it.
        /// </summary>
        public ManualResetEvent Terminate = new ManualResetEvent(false);

        /// <summary>
        /// When true, InitLog creates a log file if none has been set up yet.
        /// </summary>
        public static bool AutomaticLogFileInitialization = true;
        /// <summary>
        /// Fallback network console port, used when ConsoleConfig.Port is not positive.
        /// NetworkConsoleThreadProc writes the port it actually uses back here.
        /// </summary>
        public static int ConsolePort = 0;

        /// <summary>
        /// Counts servers whose Initialization has been called, including one that threw.
        /// FinalizeServices walks this count back down, finalizing in reverse order, and leaves it
        /// at -1.
        /// </summary>
        private static int InitializedServers = 0;
        private static Thread[] server_threads = null;
        private static Server[] server_objects = null;

        static Server() {
            // Sets the remoting lease poll interval to 60 seconds once, before the first Server is
            // used.
            System.Runtime.Remoting.Lifetime.LifetimeServices.LeaseManagerPollTime = TimeSpan.FromSeconds(60.0);
        }

        /// <summary>
        /// Server agent constructor, it initialize internally console commands map structure
        /// </summary>
        public Server() {
            // Registers this instance's console commands in the shared static list, so commands
            // exist as soon as the server object is constructed.
            InitConsoleCommands();
        }

        /// <summary>
        /// Used as the prefix of instance console commands and in log messages. It defaults to the
        /// runtime type name.
        /// </summary>
        public virtual string Name {
            get { return GetType().Name; }
        }
        protected abstract void Initialization();
        protected virtual void PostInitialization() { }
        protected abstract void Execute();
        protected abstract void Finalization();

        /// <summary>
        /// This routine is called before any server is instantiated
        /// </summary>
        private static void InitLog() {
            //Init logger
            try {
                // A failure to load the log settings is only logged, and startup continues with
                // whatever values LogConfig already holds.
                NiniMap.Load(typeof(LogConfig));
            }
            catch(Exception x) {
                Log.Error("Failed to load log configuration: {0}", x);
            }

            if(AutomaticLogFileInitialization && Log.LogFile==null) {
                Log.InitializeLogFile();
            }
        }

        /// <summary>
        /// Thread body for each server. An exception escaping Execute is logged and sets
        /// GlobalTerminate, which wakes Run and shuts down every server, not only this one.
        /// </summary>
        private void ExecuteThreadSafe() {
            try {
                Execute();
            }
            catch(Exception x) {
                Log.Error("Fatal error in thread {0} : \n{1}", Name, Log.GetFullExceptionDetails(x));
                GlobalTerminate.Set();
            }
        }

        /// <summary>
        /// Initialize all services
        /// </summary>
        /// <param name="servers">services to initialize</param>
        public static void InitializeServices(params Server[] servers) {
            InitLog();

            // Reset so that, if startup fails part-way, the count tells FinalizeServices how many
            // servers to finalize.
            InitializedServers = 0;
            server_threads = new Thread[servers.Length];
            server_objects = servers;

            try {
                // Initialize servers
                while(InitializedServers < servers.Length) {
                    // The index is incremented before Initialization runs, so a server that throws
                    // is counted and will have Finalization called. Its thread slot stays null, so
                    // no join is attempted for it.
                    servers[InitializedServers++].Initialization();
                }
            }
            catch(Exception x) {
                // InitializedServers-1 is the failed server because of the post-increment above.
                // The exception is rethrown to Run, whose finally block runs FinalizeServices.
                Log.Error("Initialization of server {0} failed: {1}", servers[InitializedServers-1].Name, x);
                throw;
            }

            // Create threads (but not launch them, to allow for post-initialization)
            for(int i = 0; i != servers.Length; ++i) {
                // Threads are created but not started, so every server's PostInitialization runs
                // before any Execute begins.
                server_threads[i] = new Thread(servers[i].ExecuteThreadSafe);
                try {
                    if(servers[i].OnServerStart!=null) {
                        servers[i].OnServerStart();
                    }
                }
                catch(Exception x) {
                    Log.Error("OnServerStart callback failed for server {0}:\n{1}", servers[i].Name, x);
                }
            }

            // Launch post-initialization
            for(int i = 0; i != servers.Length; ++i) {
                try {
                    // Runs after all servers are initialized and have threads, so a server may
                    // rely on the others' Initialization here. A failure is rethrown and stops
                    // startup.
                    servers[i].PostInitialization();
                }
                catch(Exception x) {
                    Log.Error("Post-initialization of server {0} failed:\n{1}", servers[i].Name, x);
                    throw;
                }
            }

            // Launch threads
            Log.Warning("Launching threads");
            for(int i = 0; i != servers.Length; ++i)
                server_threads[i].Start();

            // Console threads exist only if InitConsole was called beforehand; otherwise no
            // console input is read.
            if(ConsoleThread != null) {
                ConsoleThread.Start();
                Write("  Type '?' for help.");
            }
            if(NetworkConsoleThread != null) {
                NetworkConsoleThread.Start();
            }
        }

        public static void FinalizeServices() {

            // Post-decrement: with 3 servers the loop visits indices 2, 1 and 0, and the counter
            // ends at -1.
            while(InitializedServers-- > 0) {
                Server server = server_objects[InitializedServers];
                try {
                    // Stop thread
                    Thread t = server_threads[InitializedServers];
                    // Null when startup failed before threads were created.
                    if(t != null) {
                        Log.Warning("Shutdown server {0}", server.Name);
                        server.Terminate.Set();
                        if(!t.Join(TimeSpan.FromSeconds(10.0))) {
                            Log.Error("Server {0} failed to stop", server.Name);
                            // A thread that does not exit within ten seconds of Terminate being
                            // set is aborted.
                            t.Abort();
                        }
                    }

                    // Release server
                    Log.Warning("Finalizing server {0}", server.Name);
                    // Finalization runs even after a forced abort. An exception from it is logged
                    // and the loop moves on to the next server.
                    server.Finalization();
                }
                catch(Exception x) {
                    Log.Error("Error finalizing service {0}: {1}", server.Name, x);
                }
                server_threads[InitializedServers] = null;
                server_objects[InitializedServers] = null;
            }
            server_threads = null;
            server_objects = null;

            Log.Warning("Finalized");
        }

        /// <summary>
        /// Main run method that initializes, then runs an array of the given server agents
        /// </summary>
        /// <param name="servers">array of the servers to be run</param>
        public static void Run(params Server[] servers) {
            try {
                try {
                    InitializeServices(servers);

                    // Wait for termination
                    Log.Warning("Ready");
                    // Blocks until something sets GlobalTerminate: Ctrl-C, the exit command, or a
                    // fatal error in a server thread.
                    GlobalTerminate.WaitOne();
                }
                finally {
                    // Runs both on normal termination and when initialization throws, so partly
                    // started services are still stopped.
                    FinalizeServices();
                }
            }
            catch(Exception x) {
                Log.Error("Server.Run: Fatal error: {0}", x);
                throw;
            }
        }

        /// <summary>
        /// Cross platform up-to-date stdout console writer (handles color, and copies to the network console)
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Write(string format, params object[] args) {
            // Prints in the Information color, then switches back to the Debug color.
            Log.SetConsoleColor(lt.Information);
            Console.WriteLine(String.Format(format, args));
            Log.SetConsoleColor(lt.Debug);

            // The same text is also sent to the network client, if one is connected.
            NetworkConsoleWrite(String.Format(format, args));
        }

        /// <summary>
        /// Special version of Write that logs into the log file without interfering with stdout
        /// if the given log level is currently active (for optimization)
        /// </summary>
        /// <param name="log_type">log level type</param>
        /// <param name="format">A formatted string</param>
        /// <param name="args">Format variables</param>
        public static void Write(lt log_type, string format, params object[] args) {
            // Echoes to stdout only when this level is not active in the log, then always hands
            // the message to Log.Add.
            if(!Log.Active(log_type))
                Write(format, args);
            Log.Add(log_type, format, args);
        }

        /// <summary>
        /// Check console configuration from .ini file
        /// </summary>
        public static void InitConsole() {
            // Configuration is loaded on every call, but threads are created only on the first
            // one.
            if(ConsoleConfig.LoadFromIniFile) {
                try {
                    NiniMap.Load(typeof(ConsoleConfig));
                }
                catch(Exception x) {
                    Log.Error("Failed to load console configuration: {0}", x);
                }
            }
            if(ConsoleThread!=null)
                return;

            // Turns Ctrl-C into a graceful shutdown instead of ending the process.
            Console.CancelKeyPress += Console_CancelKeyPress;

            ConsoleThread = new Thread(ConsoleThreadProc);
            // The network console thread is created only when at least one of the two ports is
            // positive. ConsoleConfig.Port takes priority when the thread runs.
            if(ConsoleConfig.Port>0 || ConsolePort>0)
                NetworkConsoleThread = new Thread(NetworkConsoleThreadProc);
        }

        /// <summary>
        /// Aborts the input thread and, if it was started, waits up to one second. If it has not
        /// ended, for example while blocked in Console.ReadLine, this either exits the process or
        /// asks the user to press Enter.
        /// </summary>
        public static void StopConsole(bool force_exit) {
            if(ConsoleThread==null)
                return;

            // Abort the input thread
            ConsoleThread.Abort();
            if((ConsoleThread.ThreadState & ThreadState.Unstarted)==0) {
                if(!ConsoleThread.Join(TimeSpan.FromMilliseconds(1000.0))) {
                    if(force_exit)
                        Environment.Exit(0);
                    else
                        Write("Press <ENTER> to exit");
                }
            }
            ConsoleThread = null;
        }
        /// <summary>
        /// Variant that aborts only a live thread and then waits for it without a time limit.
        /// </summary>
        public static void StopConsole() {
            if(ConsoleThread==null)
                return;
            if(ConsoleThread.IsAlive) {
                ConsoleThread.Abort();
                ConsoleThread.Join();
            }
            ConsoleThread = null;
        }

        #region ConsoleCommandAttribute
        /// <summary>
        /// Attribute structure that registers a method as a console command handler
        /// </summary>
        public class ConsoleCommandAttribute : Attribute {
            public string Command;          // Command verb
            public string Hint;             // Short description of the command
            public string[] Args = null;    // Command parameters, (separated by commas)
            public bool SessionSafe = false;// If true, the command can be called from a remote client
            public bool Default = false;    // If true, execute this command if no signature match

            public ConsoleCommandAttribute(string command, string hint) {
                Command = command;
                Hint = hint;
            }

            public ConsoleCommandAttribute(string command, string hint, string args) {
                Command = command;
                Hint = hint;
                // Splits on commas only, so "<a>,<b>" declares two arguments. NumArgs must equal
                // the number of words typed after the verb for an exact match.
                Args = args.Split(',');
            }

            public int NumArgs {
                get {
                    if(Args != null)
                        return Args.Length;
                    return 0;
                }
            }

            public string ArgsStr {
                get {
                    if(Args == null)
                        return "";
                    // Each argument is followed by a space; DisplayHelp appends this after the
                    // full name.
                    string s = "";
                    foreach(string arg in Args)
                        s += arg + " ";
                    return s;
                }
            }
        }

        /// <summary>
        /// Binds one attributed method to the server instance that registered it. Static methods
        /// have a null server.
        /// </summary>
        public class ConsoleCommand : IComparable<ConsoleCommand> {
            public Server server = null;
            public MethodInfo mi = null;
            public ConsoleCommandAttribute attr = null;

            public string FullName {
                // Instance commands appear as "ServerName.verb" and static ones as the bare verb.
                // This is also the key used to sort the registry.
                get { return (server == null ? "" : server.Name + ".") + attr.Command; }
            }

            public int CompareTo(ConsoleCommand obj) {
                return FullName.CompareTo(obj.FullName);
            }
        }

        /// <summary>
        /// Shared by all servers and both console threads, and kept sorted by FullName.
        /// </summary>
        private static List<ConsoleCommand> ConsoleCommands = new List<ConsoleCommand>();
        #endregion
            
        /// <summary>
        /// For each method of the class, add a console command if
        /// the method has a custom ConsoleCommand attribute
        /// </summary>
        protected void InitConsoleCommands() {
            // FlattenHierarchy includes inherited public and protected static methods, such as
            // _flush, _log and _exit below, for every subclass.
            foreach(MethodInfo mi in GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                                                 | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy)) {

                // Static commands are registered once across all servers: a method with the same
                // declaring type and name already in the list is skipped. Instance methods are
                // added again for every server object.
                if(mi.IsStatic) {
                    // Check whether the command has already be registered (static command)
                    bool found = false;
                    foreach(ConsoleCommand cc in ConsoleCommands)
                        if(cc.mi.DeclaringType.FullName + "." + cc.mi.Name == mi.DeclaringType.FullName + "." + mi.Name) {
                            found = true;
                            break;
                        }
                    if(found)
                        continue;
                }

                // A method with several ConsoleCommand attributes becomes several commands.
                foreach(object o in mi.GetCustomAttributes(typeof(ConsoleCommandAttribute), true)) {
                    ConsoleCommand cc = new ConsoleCommand();
                    cc.server = mi.IsStatic? null : this;
                    cc.mi = mi;
                    cc.attr = o as ConsoleCommandAttribute;
                    ConsoleCommands.Add(cc);
                }
            }

            // Re-sorted after each server registers, so help output stays ordered.
            ConsoleCommands.Sort();
        }

        /// <summary>
        /// Display sorted all registered console commands and their parameters
        /// </summary>
        /// <param name="cmds"></param>
        public static void DisplayHelp(IEnumerable<ConsoleCommand> cmds, bool require_session_safe) {
            // With require_session_safe, commands not marked SessionSafe are hidden.
            foreach(ConsoleCommand cmd in cmds)
                if(!require_session_safe || cmd.attr.SessionSafe)
                    Write("  {0,-35} - {1}", cmd.FullName + " " + cmd.attr.ArgsStr, cmd.attr.Hint);
        }

        /// <summary>
        /// Parse, dispatch, and call a console command string,
        /// taking into account the parameter number and automatically displays help
        /// </summary>
        /// <param name="cmd">The command line string to parse (ex: service command p1 p2 p3 ...)</param>
        public static void ExecuteConsoleCommand(string cmd, bool require_session_safe) {

            // Log lines written while the command runs carry the Console prefix. The finally block
            // pops it even on an early return or an error.
            Log.PushPrefix("Console");
            try {
                // parse out the command line arguments
                string service_name = "";
                // Spaces, tabs and commas all separate words, and runs of separators collapse. The
                // whole array, verb included, is passed to the handler, so the first parameter is
                // args[1].
                string[] args = cmd.Split(new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);

                if(args.Length == 0)
                    return;

                // remove "service name" from the command line arguments
                if(args[0].Contains(".")) {
                    // Only the first dot splits: "A.b.c" gives service A and verb "b.c".
                    string[] parts = args[0].Split(new char[] { '.' }, 2);
                    service_name = parts[0];
                    args[0] = parts[1];
                }

                // if the user typed help or ?, display help
                if(args[0] == "help" || args[0] == "?") {
                    // Help lists the whole registry, whatever service prefix was typed.
                    DisplayHelp(ConsoleCommands, require_session_safe);
                    return;
                }
                
                // find a matching command
                List<ConsoleCommand> cmds = new List<ConsoleCommand>();
                List<ConsoleCommand> syntax_ambiguous_cmds = new List<ConsoleCommand>();
                ConsoleCommand default_command = null;
                foreach(ConsoleCommand tmp in ConsoleCommands) {
                    // A command is a candidate when the verb matches exactly and either no service
                    // was named or the command belongs to the named server. Static commands have
                    // no server, so a prefixed verb never reaches them.
                    if(args[0] == tmp.attr.Command) {
                        if(service_name == "" || (tmp.server != null && service_name == tmp.server.Name)) {
                            // Exact arity: "log Debug" has 2 words and matches the one-argument
                            // log command, while "log" alone matches the no-argument one.
                            if(args.Length == tmp.attr.NumArgs + 1)
                                cmds.Add(tmp);
                            // If several candidates are marked Default, the last one in sorted
                            // order wins.
                            if(tmp.attr.Default)
                                default_command = tmp;
                            // Every verb match, whatever its argument count, is kept so the
                            // possible syntax can be shown.
                            syntax_ambiguous_cmds.Add(tmp);
                        }
                    }
                }

                // The default command is used only when no candidate has the exact number of
                // arguments.
                if(cmds.Count == 0 && default_command != null)
                    cmds.Add(default_command);

                // no results, if the first parameter matches, display help
                if(cmds.Count == 0) {
                    if(syntax_ambiguous_cmds.Count > 0) {
                        Write("No exact matching command (bad parameters number and no default command)");
                        Write("Possible syntax:");
                        DisplayHelp(syntax_ambiguous_cmds, require_session_safe);
                    }
                    else
                        Write("No command found ({0}). Type help for a list of available commands", args[0]);
                }

                // ambiguous results
                else if(cmds.Count > 1) {
                    // More than one exact match, such as the same instance command on two servers,
                    // is reported rather than guessed.
                    Write("Ambiguous command");
                    Write("Please prefix with the server name in one of the following possibilities:");
                    DisplayHelp(cmds, require_session_safe);
                }

                // else invoke command
                else {
                    ConsoleCommand cmd_match = cmds[0];

                    // Checked only after a single match is found, so unauthenticated clients still
                    // see help and syntax for restricted commands.
                    if(require_session_safe && !cmd_match.attr.SessionSafe)
                        throw new Exception("You must be logged in to execute this command");

                    // Handlers take the string array as their only parameter. Instance handlers
                    // run on their registering server, static ones with a null target. Exceptions
                    // from a handler reach the caller wrapped by reflection.
                    cmd_match.mi.Invoke(cmd_match.server, new object[] { args });
                }
            }
            finally {
                Log.PopPrefix();
            }
        }

        //--------------------------------------------------------------------------
        // Telnet-like Management (Dynamic Console)
        //--------------------------------------------------------------------------

        public class NetworkConsole {
            /// <summary>
            /// Serves one connected TCP client on its own thread. Disconnect sets the stream fields
            /// to null, which makes later writes do nothing.
            /// </summary>
            private Thread thread;
            private TcpClient tcp_client;
            private NetworkStream ns;
            private StreamWriter writer;
            private StreamReader reader;

            /// <summary>
            /// Per-thread value: while SessionEnabled is true and the current thread has no session
            /// object, only SessionSafe commands may run.
            /// </summary>
            [ThreadStatic] public static object Session = null;
            public static bool SessionEnabled = false;

            /// <summary>
            /// Starts the reading thread at once, so the object is live as soon as it is
            /// constructed.
            /// </summary>
            internal NetworkConsole(TcpClient tcp_client) {
                this.tcp_client = tcp_client;
                this.ns = tcp_client.GetStream();
                reader = new StreamReader(this.ns);
                // Lines sent to the client end with CR LF.
                writer = new StreamWriter(this.ns); writer.NewLine = "\r\n";

                thread = new Thread(ThreadProc);
                thread.Start();
            }

            private void Disconnect() {
                try {
                    // Takes the same lock as Write, so a line is never written to a stream being
                    // closed. The fields are cleared even if Close throws, and any exception is
                    // swallowed.
                    lock(this) {
                        try {
                            ns.Close();
                            tcp_client.Close();
                        }
                        finally {
                            ns = null;
                            tcp_client = null;
                        }
                    }
                }
                catch { }
            }

            private void ThreadProc() {
                try {
                    try {
                        // This Write is the instance method, so the greeting goes only to this
                        // client, not to stdout.
                        Write(String.Format("Welcome to {0}", Assembly.GetEntryAssembly().GetName()));
                        Log.Info("Network console connected");
                        // Polls every 10 ms so the loop notices GlobalTerminate, and reads a line
                        // only when bytes are waiting.
                        while(!GlobalTerminate.WaitOne(10, true)) {
                            if(ns.DataAvailable) {
                                string cmd = reader.ReadLine();
                                // Typing exit ends this connection only; the application keeps
                                // running.
                                if(cmd=="exit")
                                    break;
                                Log.PushPrefix("Network");
                                try {
                                    try {
                                        // Session-safe checks apply only when sessions are enabled
                                        // and no session is set on this thread. Command errors are
                                        // logged and the connection stays open.
                                        ExecuteConsoleCommand(cmd, SessionEnabled && Session == null);
                                    }
                                    catch(Exception x) {
                                        Log.Error("Error: {0}", x);
                                    }
                                }
                                finally {
                                    Log.PopPrefix();
                                }
                            }
                        }
                    }
                    catch(ThreadAbortException) {
                        // Reached when the listener aborts this thread because a newer client
                        // connected. The notice is written before the socket is closed.
                        Log.Debug("Network console aborted");
                        Write("You have been disconnected by another user");
                        ns.Flush();
                    }
                    finally {
                        Log.Info("Network console disconnected");
                        Disconnect();
                    }
                }
                catch(Exception x) {
                    // Errors caused by an abort already in progress are not logged.
                    if(thread.ThreadState!=ThreadState.AbortRequested)
                        Log.Error("NetworkConsoleHandlerThreadProc error: {0}", x);
                }
            }

            internal void Write(string s) {
                try {
                    // After disconnection ns is null and the line is dropped.
                    lock(this) {
                        if(ns!=null) {
                            writer.WriteLine(s);
                            writer.Flush();
                        }
                    }
                }
                catch(Exception x) {
                    // A write failure closes the connection and stops the reading thread if it is
                    // running.
                    Disconnect();
                    Log.Error("NetworkConsoleWrite: {0}", x);
                    if(thread.ThreadState==ThreadState.Running)
                        thread.Abort();
                }
            }

            internal void Abort() {
                // Only a running or waiting thread is aborted; one that has already ended is left
                // alone.
                ThreadState ts = thread.ThreadState;
                if(ts == ThreadState.Running || ts == ThreadState.WaitSleepJoin)
                thread.Abort();
            }
        }

        /// <summary>
        /// Forwards output to the current client, if any.
        /// </summary>
        public static void NetworkConsoleWrite(string s) {
            if(network_console != null) {
                network_console.Write(s);
            }
        }

        /// <summary>
        /// The single active client; each new connection replaces it.
        /// </summary>
        internal static NetworkConsole network_console = null;
        /// <summary>
        /// Both console threads are created by InitConsole and started at the end of
        /// InitializeServices.
        /// </summary>
        protected static Thread ConsoleThread = null;
        protected static Thread NetworkConsoleThread = null;

        /// <summary>
        /// Thread procedure that simulates a telnet server and
        /// handles telnet sessions
        /// </summary>
        private static void NetworkConsoleThreadProc() {

            try {
                // Listen on Port
                ConsolePort = (ConsoleConfig.Port>0)? ConsoleConfig.Port : ConsolePort;
                // Bound to the loopback address, so only local connections are accepted.
                TcpListener tcp_listener = new TcpListener(IPAddress.Loopback, ConsolePort);
                tcp_listener.Start();
                Log.Warning("Console enabled on port {0}", ConsolePort);

                try {
                    // Polls every 100 ms for a pending connection, so the loop ends soon after
                    // GlobalTerminate is set.
                    while(!GlobalTerminate.WaitOne(100, true)) {
                        if(tcp_listener.Pending()) {
                            lock(NetworkConsoleThread) {
                                TcpClient tc = tcp_listener.AcceptTcpClient();

                                Log.Info("Network console connecting from {0}", tc.Client.RemoteEndPoint);

                                if(network_console != null) {
                                    // The previous client's thread is aborted and that client is
                                    // told it was disconnected, so at most one client is served at
                                    // a time.
                                    network_console.Abort();
                                }
                                network_console = new NetworkConsole(tc);
                            }
                        }
                    }
                }
                catch(ThreadAbortException)                          // Terminated by Thread.Abort() very brutal
                {
                    Console.WriteLine("Console Thread Aborted");
                    Log.Debug("Console Thread Aborted");
                }
                finally {
                    // The listener is stopped however the loop ends.
                    tcp_listener.Stop();
                }
            }
            catch(Exception e) {
                Log.Error("NetworkConsoleThreadProc: {0}", e);
            }
        }

        private static void ConsoleThreadProc() {
            try {
                // GlobalTerminate is checked only between lines, because ReadLine blocks until
                // input arrives.
                while(!GlobalTerminate.WaitOne(100, true)) {
                    string cmd = Console.ReadLine();
                    // Null means standard input has ended. That ends this thread without stopping
                    // the application.
                    if(cmd == null)
                        break;
                    // Blank lines are ignored, and local input always bypasses the session-safe
                    // check.
                    if(cmd != "")
                        try {
                            ExecuteConsoleCommand(cmd, false);
                        }
                        catch(Exception e) {
                            Log.Error("Error in Console.Execute ({0}) : {1}", cmd, e);
                        }
                }
            }
            catch(ThreadAbortException)                          // Terminated by Thread.Abort() very brutal
            {
                Console.WriteLine("Console Thread Aborted");
                Log.Debug("Console Thread Aborted");
            }
            catch(Exception e) {
                Log.Error("ConsoleThreadProc: {0}", e);
            }
        }

        /// <summary>
        /// Handles Ctrl key
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e) {

            // Cancelling keeps the process alive, so Run can return from its wait and
            // FinalizeServices runs.
            e.Cancel = true;
            GlobalTerminate.Set();
            Console.WriteLine("Control-C pressed");            
        }


        /// <summary>
        /// Flush log file
        /// Register to console commands
        /// </summary>
        /// <param name="args"></param>
        [ConsoleCommandAttribute("flush", "flush log file")]
        protected static void _flush(string[] args) {
            // Clears the log file name while the file is deleted, then sets the same name again.
            string log_file = Log.LogFile.LogFileName;
            Log.LogFile.LogFileName = null;
            if(File.Exists(log_file))
                File.Delete(log_file);
            Log.LogFile.LogFileName = log_file;
            Write(lt.Warning, "Log flushed by console key ({0})", Log.LogFile.LogFileName);
        }

        /// <summary>
        /// Modify the server log level
        /// Register to console commands
        /// </summary>
        /// <param name="args"></param>
        [ConsoleCommandAttribute("log", "modify log level", "<new log level>")]
        protected static void _log(string[] args) {
            try {
                // Enum.Parse accepts a member name or a number and matches case exactly. Anything
                // else lands in the catch and prints invalid level.
                Log.LogType = (lts)Enum.Parse(typeof(lts), args[1]);
                Write(lt.Warning, "new log level = {0}", Log.LogType);
            }
            catch(Exception) {
                Write(lt.Warning, "invalid level");
            }
        }

        /// <summary>
        /// Display the server log level
        /// Register to console commands
        /// </summary>
        /// <param name="args"></param>
        [ConsoleCommandAttribute("log", "display log level")]
        protected static void _log2(string[] args) {
            // Reached by "log" with no argument; with one argument the same verb reaches _log, by
            // arity.
            Write(lt.Warning, "log level = {0}", Log.LogType);
        }

        /// <summary>
        /// Quit the console and stop application
        /// Register to console commands
        /// </summary>
        /// <param name="args"></param>
        [ConsoleCommandAttribute("exit", "exit application")]
        protected static void _exit(string[] args) {
            Write(lt.Warning, "User aborted application by typing 'exit'");
            // Same effect as Ctrl-C: Run stops waiting and finalizes all services.
            GlobalTerminate.Set();
        }

        public static string Version {
            get {
                // Reads the product version of the file at Utils.AppBase and joins its four parts
                // with dots.
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Utils.AppBase);
                return string.Format("{0}.{1}.{2}.{3}", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart, fvi.ProductPrivatePart);
            }
        }
    }
}
