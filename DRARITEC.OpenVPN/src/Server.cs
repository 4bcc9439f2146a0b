/*
 * Runs openvpn as a UDP tun server whose clients log in with a username and password checked by
 * the abstract ValidateAuthentication. It keeps one ClientConnection per client id from >CLIENT
 * lines and updates traffic from >BYTECOUNT_CLI lines. The latest non-ENV >CLIENT line selects
 * client_connection, and the following ENV lines fill its environment. At ENV,END an
 * Authenticating client is accepted with client-auth-nt or refused with client-deny.
 * ChangeClientState raises ClientStateChanged and removes a client once it is Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Timers;

namespace DRARITEC.OpenVPN {
	public abstract class Server : OpenVPN {
		public readonly int Port;

		/// <summary>
		/// Connection named by the last non-ENV &gt;CLIENT line; ENV lines carry no client id and
		/// are applied to it.
		/// </summary>
		private ClientConnection client_connection;
		private Dictionary<int, ClientConnection> client_connections = new Dictionary<int, ClientConnection>();

		/// <summary>
		/// A snapshot array, so callers can enumerate it while connections are added or removed.
		/// </summary>
		public ClientConnection[] Clients { get { return this.client_connections.Values.ToArray(); } }

		public Server(int port, string network, string netmask, bool client_to_client, string dh_file, string key_file, string cert_file) :
			this(port, network, netmask, client_to_client, dh_file, key_file, cert_file, null) {
		}

		public Server(int port, string network, string netmask, bool client_to_client, string dh_file, string key_file, string cert_file, string ca_file) : base(ca_file) {
			this.Port = port;

			this.SetOption("server", network, netmask);
			this.SetOption("dev", "tun");
			this.SetOption("proto", "udp");
			this.SetOption("port", port);
			this.SetOption("float");
			if (client_to_client)
				this.SetOption("client-to-client");

			this.SetOption("username-as-common-name");
			// With no client certificate required, the management-client-auth check below is the
			// only per-client login check in these options.
			this.SetOption("verify-client-cert", "none");
			this.SetOption("duplicate-cn");
			this.SetOption("dh", dh_file);
			this.SetOption("key", key_file);
			this.SetOption("cert", cert_file);
			this.SetOption("comp-lzo");
			this.SetOption("keepalive", 10, 60);
			this.SetOption("persist-tun");
			this.SetOption("persist-key");
			// Makes openvpn pass each client login to the management interface; the ENV,END branch
			// below answers it.
			this.SetOption("management-client-auth");
			this.SetOption("topology", "subnet");
		}

		protected override void ProcessManagementLine(string cmd, string args) {
			switch (cmd) {
				case ">CLIENT": {
					// Status comes first; non-ENV lines then carry the client id and, for CONNECT
					// and REAUTH, the key id, e.g. CONNECT,5,0 gives cid 5 and kid 0.
					var split = args.Split(',');

					var status = split[0];

					if (status != "ENV") {
						var cid = int.Parse(split[1]);

						if (this.client_connections.ContainsKey(cid)) {
							this.client_connection = this.client_connections[cid];
						}
						else {
							this.DebugLog("Creating new ClientConnection");
							this.client_connection = new ClientConnection(this, cid);
							this.client_connections[cid] = this.client_connection;
							// A new connection starts in Connecting, which raises its own
							// StateUpdated but not ClientStateChanged.
							this.client_connection.UpdateState(State.Connecting);
						}
					}

					// The client stays in Authenticating until ENV,END, when its collected
					// credentials are checked.
					if (status == "CONNECT" || status == "REAUTH") {
						var client = this.client_connection;
						client.kid = int.Parse(split[2]);

						// Defer authentication
						this.ChangeClientState(client, State.Authenticating);
					}
					else if (status == "ESTABLISHED") {
						this.ChangeClientState(this.client_connection, State.Connected);
					}
					else if (status == "DISCONNECT") {
						this.ChangeClientState(this.client_connection, State.Disconnected);
					}
					else if (status == "ADDRESS") {
						var address = split[2];
						var primary = split[3] == "1";

						var ip = IPAddress.Parse(address);

						this.client_connection.UpdateAddress(ip);

						// The address usually comes after the connection is established, which it leaves Connected
						if (this.client_connection.State != State.Connected)
							this.ChangeClientState(this.client_connection, State.AssigningAddress);
					}
					else if (status == "ENV") {
						if (split[1] == "END") {
							/*
							 * After the client send the auth-username, auth-password combination,
							 * this handler must verify that these are valid credentials.
							 * If they are valid, send back client-auth-nt <cid> <kid>.
							 * Otherwise send back client-deny <cid> <kid> reason, where
							 * reason is a human readable error message
							 */
							if (this.client_connection.State == State.Authenticating) {
								var cid = this.client_connection.cid;
								var kid = this.client_connection.kid;
								var username = this.client_connection.Username;
								var password = this.client_connection.Password;

								try {
									this.ValidateAuthentication(this.client_connection, username, password);

									this.SendCommand("client-auth-nt {0} {1}", cid, kid);
									this.ChangeClientState(this.client_connection, State.Connected);
								} catch (Exception e) {
									// The escaped message fills both reason fields of client-deny,
									// the one openvpn logs and the one sent to the client.
									this.SendCommand("client-deny {0} {1} \"{2}\" \"{2}\"", cid, kid, OpenVPN.Escape(e.Message));
								}
							}
						} else {
							// Drops the "ENV," prefix and splits at the first '=', so values may
							// contain '=', e.g. ENV,username=user1 stores username as user1.
							var key_value = args.Substring(4).Split(new char[] { '=' }, 2);
							this.client_connection.environment[key_value[0]] = key_value[1];
						}
					}
					break;
				}

				case ">BYTECOUNT_CLI": {
					// Args are cid,in,out; counts for ids not in client_connections are ignored.
					var split = args.Split(',');

					var cid = int.Parse(split[0]);

					var bytes_in = ulong.Parse(split[1]);
					var bytes_out = ulong.Parse(split[2]);

					if (this.client_connections.ContainsKey(cid))
						this.client_connections[cid].UpdateTraffic(bytes_in, bytes_out);

					break;
				}

				default:
					base.ProcessManagementLine(cmd, args);
					break;
			}
		}

		protected override string GetProcessName() {
			// Includes the port so servers on different ports use differently named executables.
			return string.Format("openvpn-{0}", this.Port);
		}

		public event EventHandler<ClientConnectionEventArgs> ClientStateChanged;

		/// <summary>
		/// old_state and new_state are not passed on; handlers read the connection's current State.
		/// </summary>
		public virtual void OnClientStateChanged(ClientConnection client_connection, State old_state, State new_state) {
			if (this.ClientStateChanged != null)
				this.ClientStateChanged(this, new ClientConnectionEventArgs(client_connection));
		}

		/// <summary>
		/// A repeated state does nothing. A Disconnected client is removed only after the event, so
		/// handlers still find it in Clients.
		/// </summary>
		void ChangeClientState(ClientConnection client_connection, State state) {
			var old_state = client_connection.State;

			if (state == old_state)
				return;

			client_connection.UpdateState(state);
			OnClientStateChanged(client_connection, old_state, state);

			if (client_connection.State == State.Disconnected) {
				this.DebugLog("Deleting ClientConnection");
				this.client_connections.Remove(client_connection.cid);
			}
		}

		/// <summary>
		/// Throwing refuses the client with the exception message as the reason; returning normally
		/// accepts it.
		/// </summary>
		public abstract void ValidateAuthentication(ClientConnection client_connection, string username, string password);
	}
}
