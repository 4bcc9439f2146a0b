/*
 * Runs an openvpn executable as a child process and drives it through its management interface on
 * a local TCP port. SetOption collects options in order, and Start renders them into the command
 * line. A background thread reads management lines, splits each at the first colon and passes it
 * to the virtual ProcessManagementLine, which subclasses extend. ChangeState raises StateChanged
 * and runs a watchdog that restarts openvpn after 30 seconds in Resolving. Unless acks are
 * disabled, SendCommand waits for openvpn to echo the previous command before it writes the next
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DRARITEC.OpenVPN {
	public class OpenVPN {
		/// <summary>
		/// When true, SendCommand neither waits for nor records openvpn's echo of the previous
		/// command.
		/// </summary>
		public bool DisableSendCommandAck { get; set; }

		protected void DebugLog(string text) {
			// Doubling the braces passes the text to Log.Debug as a format string with no
			// placeholders.
			Log.Debug(text.Replace("{", "{{").Replace("}", "}}"));
		}

		/// <summary>
		/// UTC time of the last real State change; the Resolving watchdog measures from it.
		/// </summary>
		public DateTime LastStateChange { get; private set; }

		public State State { get; private set; }
		public IPAddress VPNAddress { get; private set; }
		public IPAddress RemoteAddress { get; private set; }

		/// <summary>
		/// Chosen at random by Start from ports at or above 32768 that are not the local port of an
		/// active TCP connection.
		/// </summary>
		public int ManagementPort { get; private set; }

		/// <summary>
		/// Options kept in insertion order; a name may appear more than once, and a null value
		/// means an option without arguments.
		/// </summary>
		List<KeyValuePair<string, string[]>> options = new List<KeyValuePair<string, string[]>>();
		bool running;
		Process process;

		StreamReader reader;
		StreamWriter writer;
		Thread thread;

		public void ClearOptions() {
			this.options.Clear();
		}

		// Remove first option that matches `name`
		public bool RemoveOption(string name) {
			for (int i = 0; i < this.options.Count; i++) {
				if (this.options[i].Key == name) {
					this.options.RemoveAt(i);
					return true;
				}
			}

			return false;
		}

		public void SetOption(string name) {
			// The cast picks the params overload with a null array, so the option is stored with
			// no arguments rather than an empty array.
			this.SetOption(name, (object[])null);
		}

		public void SetOption(string name, params object[] args) {
			string[] str_args = null;

			if (args != null) {
				var list = new List<string>();
				// Each argument is stored as its ToString(), e.g. SetOption("keepalive", 10, 60)
				// stores ["10", "60"].
				foreach (var arg in args)
					list.Add(arg.ToString());
				str_args = list.ToArray();
			}

			this.options.Add(new KeyValuePair<string, string[]>(name, str_args));
		}

		/// <summary>
		/// Returns the arguments of the first option with this name; null both when it is absent
		/// and when it has no arguments.
		/// </summary>
		public string[] GetOption(string name) {
			foreach (var option in this.options) {
				if (option.Key == name)
					return option.Value;
			}

			return null;
		}

		string CommandLineArgs {
			get {
				string cmd = string.Empty;

				// Each option becomes --name followed by each argument in double quotes, e.g.
				// keepalive 10 60 renders as --keepalive "10" "60" with a trailing space.
				foreach (var option in this.options) {
					cmd += "--" + option.Key + " ";
					if (option.Value != null) {
						foreach (var arg in option.Value)
							cmd += string.Format("\"{0}\" ", arg);
					}
				}

				return cmd;
			}
		}

		public event EventHandler<StateChangeEventArgs> StateChanged;
		public event EventHandler<InformationEventArgs> Information;
		public event EventHandler<ProcessOutputEventArgs> ProcessOutput;
		public event EventHandler<ErrorEventArgs> Error;

		/*
		 * Find a free tcp port to bind the management interface
		 * in order to launch multiple OpenVPN instances
		 */
		int FindFreePort(int min_port) {
			/* Let default max port limit at the most
			 * common port number uint16 */
			return this.FindFreePort(min_port, 65535);
		}

		/// <summary>
		/// Validates the range, then tries up to 500 random ports in it and returns the first one
		/// not already taken as a local port by an active TCP connection.
		/// </summary>
		int FindFreePort(int min_port, int max_port) {
			if (min_port < 0 || max_port < 0) {
				throw new ArgumentException("Port numbers cannot be negative");
			}

			if (max_port < min_port) {
				throw new ArgumentException("Max port is lower than min port");
			}

			if (max_port > 65535) {
				throw new ArgumentException("Upper port limit is too high");
			}

			/* grab all used ports */
			var used_ports = new List<int>();

			var global_props = IPGlobalProperties.GetIPGlobalProperties();
			var tcp_conns = global_props.GetActiveTcpConnections();

			foreach (TcpConnectionInformation info in tcp_conns) {
				used_ports.Add(info.LocalEndPoint.Port);
			}

			/* Get the first unused port */
			Random rnd = new Random();
			for (int i = 0; i < 500; ++i) {
				// Next(n) returns 0..n-1, so the range is inclusive: min 32768 and max 65535 give
				// Next(32768) and ports 32768 to 65535.
				int port_number = min_port + rnd.Next(max_port - min_port + 1);
				if (used_ports.Contains(port_number) == false) {
					return port_number;
				}
			}

			// Reached only after 500 random picks all hit used ports.
			throw new Exception("Error while finding open port");
		}

		/// <summary>
		/// Passing null makes the other constructor extract the embedded CA certificate to a
		/// temporary file.
		/// </summary>
		public OpenVPN() : this(null) {
		}

		List<string> extracted_resource_files = new List<string>();

		public OpenVPN(string ca_file) {
			// openvpn waits for a hold release over the management interface; the >HOLD handler
			// sends it once the management thread has connected.
			this.SetOption("management-hold");

			if (ca_file == null) {
				ca_file = Path.GetTempFileName();
				// Overwrite is needed because GetTempFileName has already created the empty file;
				// extraction also records it for deletion by the finalizer.
				this.ExtractResourceFile("DRARITEC.OpenVPN.Resources.draritec.crt", ca_file, true);
			}

			this.SetOption("ca", ca_file);
		}

		/// <summary>
		/// Deletes the extracted resource files when the object is collected.
		/// </summary>
		~OpenVPN() {
			this.CleanupResourceFiles();
		}

		public const int DefaultPort = 1194;

		#region ResolveTimeout

		/// <summary>
		/// Watchdog thread, its stop signal, and the lock that serialises starting and stopping the
		/// watchdog.
		/// </summary>
		Thread ResolveTimeoutCheckThread = null;
		ManualResetEvent ResolveTimeoutCheckTerminate = null;
		object ResolveTimeoutCheckLock = new object();

		void StartResolveTimeoutCheckThread() {
			lock (ResolveTimeoutCheckLock) {
				// Before starting the thread, stop old one in case it's currently running
				this.StopResolveTimeoutCheckThread();

				this.ResolveTimeoutCheckTerminate = new ManualResetEvent(false);
				// Wakes once a second until the stop event is set, and restarts openvpn whenever
				// the state has been Resolving for at least 30 seconds since LastStateChange.
				this.ResolveTimeoutCheckThread = new Thread(() =>
				{
					while (!this.ResolveTimeoutCheckTerminate.WaitOne(1000)) {
						if (State == State.Resolving) {
							// If state is "Resolving" for more than 30 seconds, openvpn is probably stuck, restart it!
							if (DateTime.UtcNow.Subtract(LastStateChange).TotalSeconds >= 30) {
								Log.Warning("OpenVPN is stuck in \"Resolving\" state for too long, restarting it");

								this.Restart();
							}
						}
					}
				});
				this.ResolveTimeoutCheckThread.Start();
			}
		}

		/// <summary>
		/// Signals the stop event and waits up to 5 seconds. The field is cleared either way, so
		/// the next start creates a new thread and a new event.
		/// </summary>
		void StopResolveTimeoutCheckThread() {
			lock (ResolveTimeoutCheckLock) {
				if (this.ResolveTimeoutCheckThread != null) {
					this.ResolveTimeoutCheckTerminate.Set();
					// Wait for thread to finish, if it doesn't, kill it brutally ;)
					if (!this.ResolveTimeoutCheckThread.Join(5000)) {
						try { this.ResolveTimeoutCheckThread.Abort(); }
						catch { }
					}
					this.ResolveTimeoutCheckThread = null;
				}
			}
		}

		#endregion

		/// <summary>
		/// Serves one openvpn process: it connects to the management port, dispatches lines until
		/// the socket closes, then reports Disconnected and relaunches openvpn unless Stop was
		/// called.
		/// </summary>
		void ProcessingThread() {
			using (var tcp = new TcpClient()) {
				DateTime start = DateTime.UtcNow;
				// openvpn may not be listening yet, so connection attempts repeat about every 10
				// ms for up to 5 seconds; after that the process is stopped.
				while (!tcp.Connected) {
					if ((DateTime.UtcNow - start) > new TimeSpan(0, 0, 5)) {
						this.OnError(new TimeoutException("Timeout waiting for connection to management interface, shutting down"));
						this.Stop();
						return;
					}

					try { tcp.Connect("127.0.0.1", this.ManagementPort); } catch { Thread.Sleep(10); }
				}

				using (var stream = tcp.GetStream()) {
					this.reader = new StreamReader(stream);
					// AutoFlush sends each command at once; otherwise a command could stay
					// buffered while SendCommand waits for its echo.
					this.writer = new StreamWriter(stream) {
						AutoFlush = true
					};

					try {
						while (!this.reader.EndOfStream) {
							var line = this.reader.ReadLine();
							// Password values in client ENV lines are masked before logging.
							DebugLog("[MANAGEMENT] " + (line.StartsWith(">CLIENT:ENV,password=") ? ">CLIENT:ENV,password=***" : line));

							// Splits at the first colon only, e.g. ">INFO:a:b" gives ">INFO" and
							// "a:b". A line without a colon makes split[1] throw, and the catch
							// below reports it.
							var split = line.Split(new char[] { ':' }, 2);
							try {
								this.ProcessManagementLine(split[0], split[1]);
							}
							catch (Exception e) {
								// A failing line is wrapped, logged and reported, and reading
								// continues with the next line.
								var msg = string.Format("Could not process line '{0}'", line);
								var ex = new Exception(msg, e);
								Log.Error(msg + ": {0}", e);
								this.OnError(ex);								
							}
						}
					}
					catch (Exception ex) {
						DebugLog(string.Format("Management thread exited: {0}", ex.Message));
						// connection to the client management interface
						// was lost, this can happen on shut down
						// so we just catch any exception and silently exit
					}
				}
			}

			// Reached after the management socket closes or fails, including after Stop kills the
			// process.
			this.UpdateState(State.Disconnected);

			// running is still true only if the process ended without Stop, so openvpn is
			// relaunched with the same executable.
			if (this.running) {
				this.DebugLog("Restarting process");
				this.Restart();
			}
		}

		/// <summary>
		/// Receives the part before the first colon as cmd and the rest as args; Client and Server
		/// override this and fall back to it for lines they don't handle.
		/// </summary>
		protected virtual void ProcessManagementLine(string cmd, string args) {
			switch (cmd) {
				case ">INFO":
					this.OnInformation(args);
					break;

				case ">HOLD":
					// Switches on state notifications and byte counts every 5 seconds before
					// releasing the hold, so they cover the whole connection.
					if (args.StartsWith("Waiting for hold release")) {
						this.SendCommand("hold off");
						this.SendCommand("state on");
						this.SendCommand("bytecount {0}", 5);
						this.SendCommand("hold release");
						this.UpdateState(State.Connecting);
					}
					break;

				case ">STATE": {
					// >STATE fields are Unix time, state name, description, local VPN address and
					// remote address; empty address fields become null.
					var split = args.Split(',');

					var seconds = long.Parse(split[0]);
					var timestamp = new DateTime(1970, 1, 1) + TimeSpan.FromSeconds(seconds);
					timestamp = TimeZone.CurrentTimeZone.ToLocalTime(timestamp);

					var new_state_str = split[1];

					var desc = split[2];
					var vpn_addr = split[3] == string.Empty ? null : IPAddress.Parse(split[3]);
					var remote_addr = split[4] == string.Empty ? null : IPAddress.Parse(split[4]);

					// Unknown state names are logged and leave None, which ChangeState still
					// applies.
					var new_state = DRARITEC.OpenVPN.State.None;

					switch (new_state_str) {
						case "CONNECTING":
							new_state = DRARITEC.OpenVPN.State.Connecting;
							break;

						case "RESOLVE":
							new_state = DRARITEC.OpenVPN.State.Resolving;
							break;

						case "WAIT":
							new_state = DRARITEC.OpenVPN.State.Wait;
							break;

						case "AUTH":
							new_state = DRARITEC.OpenVPN.State.Authenticating;
							break;

						case "GET_CONFIG":
							new_state = DRARITEC.OpenVPN.State.GettingConfiguration;
							break;

						case "ADD_ROUTES":
							new_state = DRARITEC.OpenVPN.State.AddingRoutes;
							break;

						case "ASSIGN_IP":
							new_state = DRARITEC.OpenVPN.State.AssigningAddress;
							break;

						case "CONNECTED":
							new_state = DRARITEC.OpenVPN.State.Connected;
							break;

						case "RECONNECTING":
							new_state = DRARITEC.OpenVPN.State.Reconnecting;
							break;

						case "EXITING":
							new_state = DRARITEC.OpenVPN.State.Exiting;
							break;

						default:
							DebugLog(string.Format("Unhandled STATE: {0}", new_state_str));
							break;
					}

					// Unlike UpdateState, this passes the description and addresses so they can be
					// stored or logged.
					this.ChangeState(new_state, desc, vpn_addr, remote_addr);
					break;
				}

				case "SUCCESS":
					this.OnInformation(args);
					break;

				case "ERROR":
					this.OnError(new Exception(args));
					break;
				
				case ">FATAL":
					this.OnError(new Exception(args));
					break;

				default:
					DebugLog(string.Format("Unhandled management message: {0}", cmd));
					break;
			}
		}

		/// <summary>
		/// Handles each line of openvpn's stdout and stderr; an empty or null line is logged as the
		/// stream closing and is not forwarded.
		/// </summary>
		void ProcessDataReceived(object sender, DataReceivedEventArgs e) {
			if (string.IsNullOrEmpty(e.Data)) {
				DebugLog("[PROCESS]>Stream is closed");
				return;
			}

			DebugLog("[PROCESS] " + e.Data);

			if (this.ProcessOutput != null)
				this.ProcessOutput(this, new ProcessOutputEventArgs(e.Data));

			// A line containing MANAGEMENT: CMD '<last sent command>' releases the wait in
			// SendCommand.
			if ( !DisableSendCommandAck && 
				!string.IsNullOrEmpty(this.SendCommandToAck) &&
				e.Data.Contains("MANAGEMENT: CMD '" + this.SendCommandToAck + "'")
			) {
				this.SendCommandAck.Set();
			}
		}

		void ProcessExit(object sender, EventArgs e) {
			this.DebugLog("[PROCESS EXIT]");
		}

		protected virtual void OnInformation(string message) {
			if (this.Information != null)
				this.Information(this, new InformationEventArgs(message));
		}

		protected virtual void OnError(Exception ex) {
			this.DebugLog(string.Format("[MANAGEMENT-ERROR]: {0}", ex.Message));

			if (this.Error != null)
				this.Error(this, new ErrorEventArgs(ex));
		}

		protected virtual void OnStateChanged(State old_state, State new_state) {
			if (this.StateChanged != null)
				this.StateChanged(this, new StateChangeEventArgs(old_state, new_state));
		}

		/// <summary>
		/// Shortcut for ChangeState with no description or addresses.
		/// </summary>
		internal void UpdateState(State state) {
			this.ChangeState(state, null, null, null);
		}

		/// <summary>
		/// Addresses are stored on AssigningAddress and Connected even when the state is unchanged.
		/// For Reconnecting and Exiting, the description is logged against the previous state.
		/// </summary>
		internal void ChangeState(State state, string description, IPAddress vpn_address, IPAddress remote_address) {
			switch (state) {
				case State.AssigningAddress:
				case State.Connected:
					if (vpn_address != null)
						this.VPNAddress = vpn_address;

					if (remote_address != null)
						this.RemoteAddress = remote_address;
					break;

				case State.Reconnecting:
				case State.Exiting:
					if (description != null)
						this.DebugLog(string.Format("{0}: {1}", this.State, description));
					break;
			}

			var old_state = this.State;

			// A repeated state raises no event and leaves LastStateChange unchanged, so the
			// 30-second Resolving timer keeps counting from the first Resolving.
			if (state == old_state)
				return;

			this.State = state;
			this.LastStateChange = DateTime.UtcNow;

			// State changed
			if (this.State == State.Resolving) {
				// Entering Resolving starts the watchdog, replacing any running one; every other
				// new state stops it.
				this.StartResolveTimeoutCheckThread();
			} else {
				this.StopResolveTimeoutCheckThread();
			}

			this.OnStateChanged(old_state, state);
		}

		/// <summary>
		/// Name of the executable that Start places in the temp directory; Client and Server
		/// override it so different instances get different names.
		/// </summary>
		protected virtual string GetProcessName() {
			var p = Environment.OSVersion.Platform;
			if (p == PlatformID.Unix)
				return "openvpn";
			else
				return "openvpn.exe";
		}

		public string ProcessName {
			get {
				return this.GetProcessName();
			}
		}

		// Kills OpenVPN instances left behind by an unclean shutdown
		// In case more than one OpenVPN instance is being used, this
		// method will break as all openvpn/openvpn.exe processes will
		// be killed.
		// This is usually done at startup but can be called by subclasses
		// to customise it.
		public static void KillRemainingInstances(string process_name) {
			// Matches every process whose name starts with process_name, e.g. "openvpn-1194" also
			// matches "openvpn-11940".
			var processes = Process.GetProcesses()
				// A process that ends during the scan has no name any more: it is no leftover.
				.Where(p => { try { return p.ProcessName.StartsWith(process_name); } catch (InvalidOperationException) { return false; } });
			
			foreach (var p in processes) {
				try {
					if (!p.HasExited) {
						Log.Warning("Kill existing process {0}", process_name);
						try {
							// If Kill throws InvalidOperationException, the fallback runs kill
							// with the process id through Shell.ShellCmd.
							p.Kill();
						} catch(InvalidOperationException) {
							Log.Warning("Mono workaround: killing process {0}, id={1}", process_name, p.Id);
							Shell.ShellCmd("", true, "kill", "{0}", p.Id);
						}
						p.WaitForExit();
						Log.Warning("Process killed");
					}
				} catch ( Exception e ) {
					// Each failure is logged and the loop goes on with the next process.
					Log.Error("Error killing remaining OpenVPN instance: {0}", e);
				}
			}
		}

		/// <summary>
		/// Puts an executable named by GetProcessName in the temp directory, copied from
		/// /usr/sbin/openvpn on Unix or extracted from an embedded resource elsewhere, and starts
		/// it.
		/// </summary>
		public void Start() {
			string 
				process_name = this.GetProcessName(),
				executable = Path.Combine(Path.GetTempPath(), process_name);

			var p = Environment.OSVersion.Platform;
			if (p == PlatformID.Unix) {
				// https://github.com/IronLanguages/main/issues/872
				if(File.Exists(executable))
					File.Delete(executable);
				// The old copy is deleted first because File.Copy without overwrite throws when
				// the target already exists.
				File.Copy("/usr/sbin/openvpn", executable);
			} else {
				// ".exe" is appended to the name from GetProcessName before extraction.
				executable += ".exe";
				this.ExtractResourceFile("DRARITEC.OpenVPN.Resources.openvpn.exe", executable, true);
			}

			this.Start(executable);
		}

		/// <summary>
		/// Does nothing if already running. It kills leftovers named like the executable, checks
		/// that the CA file exists, picks a management port, then launches the process and the
		/// management thread.
		/// </summary>
		public void Start(string openvpn_executable) {
			if (this.running)
				return;

			KillRemainingInstances(Path.GetFileNameWithoutExtension(openvpn_executable));

			var ca = this.GetOption("ca");
			if (ca != null && !File.Exists(ca[0]))
				throw new Exception(string.Format("Certificate {0} not found", ca[0]));

			// Obtain a random, free port for OpenVPN instance to bind to
			this.ManagementPort = FindFreePort(32768);
			this.SetOption("management", "127.0.0.1", this.ManagementPort);
			Log.Warning("[OPENVPN] Management port set to {0}", this.ManagementPort);

			Log.Info("[OPENVPN] Args: " + this.CommandLineArgs);

			this.process = new Process();
			this.process.StartInfo.UseShellExecute = false;
			this.process.StartInfo.RedirectStandardError = true;
			this.process.StartInfo.RedirectStandardOutput = true;
			this.process.StartInfo.RedirectStandardInput = true;
			this.process.StartInfo.CreateNoWindow = true;
			// Needed for Exited to fire; BeginOutputReadLine and BeginErrorReadLine below start
			// the asynchronous reads that call ProcessDataReceived.
			this.process.EnableRaisingEvents = true;
			this.process.StartInfo.FileName = openvpn_executable;
			this.process.StartInfo.Arguments = this.CommandLineArgs;
			this.process.Exited += this.ProcessExit;
			this.process.OutputDataReceived += this.ProcessDataReceived;
			this.process.ErrorDataReceived += this.ProcessDataReceived;
			this.process.Start();

			this.process.BeginOutputReadLine();
			this.process.BeginErrorReadLine();

			this.thread = new Thread(this.ProcessingThread);
			this.thread.Start();

			// Set only after the process and thread have started; if any step above throws,
			// running stays false.
			this.running = true;
		}

		/// <summary>
		/// Clears running before killing openvpn, so the management thread sees the socket close
		/// and does not restart it.
		/// </summary>
		public void Stop() {
			if (!this.running)
				return;

			this.running = false;

			if (!this.process.HasExited) {
				// openvpn can end by itself between the HasExited check and the kill.
				try { this.process.Kill(); } catch (InvalidOperationException) { }
				this.process.WaitForExit();
			}

			this.process.Close();
			this.process = null;
		}

		/// <summary>
		/// Reads the executable path before Stop discards the process; with no process there is
		/// nothing to restart.
		/// </summary>
		void Restart() {
			// Just restart the process
			var executable = this.process != null ? this.process.StartInfo.FileName : null;
			this.Stop();
			if (executable != null)
				this.Start(executable);
		}

		/// <summary>
		/// Set by ProcessDataReceived when openvpn echoes SendCommandToAck; SendCommand waits on it
		/// before sending the next command.
		/// </summary>
		ManualResetEvent SendCommandAck = new ManualResetEvent(false);
		string SendCommandToAck = string.Empty;

		/// <summary>
		/// Synchronized locks the instance, so one command and its ack wait happen at a time.
		/// Commands sent before the management thread connects are dropped while writer is null.
		/// Before each write it waits up to 5 seconds for the previous command's echo; on timeout
		/// it only logs and sends anyway.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal void SendCommand(string cmd, params object[] args) {
			var full_command = string.Format(cmd, args);
			if(this.writer != null) {
				if(!DisableSendCommandAck) {
					if ( !string.IsNullOrEmpty(this.SendCommandToAck) &&
						!this.SendCommandAck.WaitOne(5000) 
					) {
						Log.Debug("[OpenVPN] Previous command was not acknowledged");
					}

					this.SendCommandAck.Reset();
					this.SendCommandToAck = full_command;
				}
				// The password argument is masked in the log.
				this.DebugLog("[MANAGEMENT] " + (full_command.StartsWith("password ") ? "password ***" : full_command));
				this.writer.WriteLine(full_command);
			}
		}

		/// <summary>
		/// Backslashes are escaped first so the ones added for quotes and spaces are not doubled,
		/// e.g. a b"c becomes a\ b\"c.
		/// </summary>
		internal static string Escape(string value) {
			value = value.Replace("\\", "\\\\");
			value = value.Replace("\"", "\\\"");
			value = value.Replace(" ", "\\ ");
			return value;
		}

		/// <summary>
		/// Writes an embedded resource to target_filename and records it for CleanupResourceFiles.
		/// With overwrite, an existing file is deleted first; if that fails, the existing file is
		/// used as it is and is not recorded. Without overwrite, an existing file throws.
		/// </summary>
		void ExtractResourceFile(string resource_name, string target_filename, bool overwrite) {
			bool keep_existing_file = false;

			lock (this.extracted_resource_files) {
				if (File.Exists(target_filename)) {
					if (overwrite) {
						try {
							File.Delete(target_filename);
						}
						catch (Exception e) {
							// Try to use already extracted file
							Log.Warning("File '{0}' already exists but cannot be deleted, it will be re-used: {1}", target_filename, e);
							keep_existing_file = true;
						}
					}
					else {
						throw new Exception("Target file already exists");
					}
				}

				if (keep_existing_file)
					return;

				var asm = Assembly.GetExecutingAssembly();

				using (var target_file = File.Create(target_filename)) {
					using (var res = asm.GetManifestResourceStream(resource_name)) {
						if (res == null)
							throw new Exception("Resource not found");

						res.CopyTo(target_file);
					}
				}

				if (!this.extracted_resource_files.Contains(target_filename))
					this.extracted_resource_files.Add(target_filename);
			}
		}

		/// <summary>
		/// Deletes every recorded file, logging and skipping those that can't be deleted, then
		/// clears the list; called from the finalizer.
		/// </summary>
		void CleanupResourceFiles() {
			lock (this.extracted_resource_files) {
				foreach (var f in this.extracted_resource_files) {
					try {
						if (File.Exists(f))
							File.Delete(f);
					}
					catch (Exception e) {
						Log.Debug("[CleanupResourceFiles] Error deleting extracted file '{0}': {1}", f, e);
					}
				}

				this.extracted_resource_files.Clear();
			}
		}
	}
}
