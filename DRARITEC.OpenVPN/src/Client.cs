/*
 * Configures an openvpn process as a UDP tun client of one remote host and answers its
 * management-interface requests. The constructor adds client options after the base class's
 * management-hold and ca options, and Start turns all of them into the command line. Byte counts
 * and credential prompts are handled here, and every other management line goes to the base
 * handler. Subclasses supply the credentials.
 */
using System;
using System.Net.NetworkInformation;

namespace DRARITEC.OpenVPN {
	public abstract class Client : OpenVPN {
		public readonly string Host;
		public readonly int Port;

		public DateTime ConnectedSince;

		public abstract string Username { get; }
		protected abstract string Password { get; }

		public ulong InBytes { get; private set; }
		public ulong OutBytes { get; private set; }

		public Client(string address, int port, string ca_file) : base(ca_file) {
			this.Host = address;
			this.Port = port;

			this.SetOption("client");
			this.SetOption("remote", address, port);
			this.SetOption("dev", "tun");
			this.SetOption("proto", "udp");
			this.SetOption("auth-user-pass");
			this.SetOption("auth-nocache");
			this.SetOption("comp-lzo");
			this.SetOption("keepalive", 10, 60);
			this.SetOption("persist-tun");
			this.SetOption("persist-key");

			// Makes openvpn ask for the credentials over the management socket; the >PASSWORD case
			// below answers those requests.
			this.SetOption("management-query-passwords");
		}

		protected override void ProcessManagementLine(string cmd, string args) {
			switch (cmd) {
				case ">BYTECOUNT": {
					// Args are "in,out", e.g. "1200,340" sets InBytes 1200 and OutBytes 340.
					var s = args.Split(',');
					this.InBytes = ulong.Parse(s[0]);
					this.OutBytes = ulong.Parse(s[1]);
					break;
				}

				case ">PASSWORD": {
					// The text between the first pair of single quotes names the credential set,
					// and it is echoed back in the reply.
					string which = args.Split('\'')[1];
					if(args.Contains("username"))
						this.SendCommand("username \"{0}\" \"{1}\"", which, OpenVPN.Escape(this.Username));
					if(args.Contains("password"))
						this.SendCommand("password \"{0}\" \"{1}\"", which, OpenVPN.Escape(this.Password));

					if (args.Contains("Verification Failed: ")) {
						string error = string.Empty;
						try {
							// 21 is the length of "Verification Failed: ", so the text after that
							// many characters is kept; if args is shorter, the catch uses the
							// plain message.
							var substr = args.Substring(21);
							error = string.Format("Authentication failed: {0}", substr);
						} catch {
							error = "Authentication failed";
						}

						this.OnError(new Exception(error));
					}
					break;
				}

				default:
					base.ProcessManagementLine(cmd, args);
					break;
			}
		}

		protected override void OnStateChanged(State old_state, State new_state) {
			if (new_state == State.Connected) {
				this.ConnectedSince = DateTime.Now;
			}

			base.OnStateChanged(old_state, new_state);
		}

		protected override string GetProcessName() {
			return string.Format("openvpn-{0}-{1}", this.Host, this.Port);
		}
	}
}
