/*
 * Holds one client of a Server: its state, traffic counters, assigned VPN address and the
 * environment values openvpn reported for it. The Server creates it by client id and feeds it
 * through the internal Update methods. Each of these stores the value and raises the matching
 * event, and UpdateState and UpdateAddress raise nothing when the value is unchanged. Username,
 * Password and Address read the environment dictionary, so they only give values after the
 * matching ENV lines have arrived.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace DRARITEC.OpenVPN {
	public class ClientConnection {
		public DateTime ConnectedSince { get; private set; }
		public State State { get; private set; }
		public IPAddress VPNAddress { get; private set; }

		public ulong InBytes { get; private set; }
		public ulong OutBytes { get; private set; }

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException if no username ENV line has been
		/// received.
		/// </summary>
		public string Username { get { return this.environment["username"]; } }
		internal string Password { get { return this.environment["password"]; } }

		/// <summary>
		/// trusted_ip wins over untrusted_ip; null when neither was reported.
		/// </summary>
		public IPAddress Address {
			get {
				if (this.environment.ContainsKey("trusted_ip"))
					return IPAddress.Parse(this.environment["trusted_ip"]);
				if (this.environment.ContainsKey("untrusted_ip"))
					return IPAddress.Parse(this.environment["untrusted_ip"]);

				return null;
			}
		}

		public event EventHandler<StateChangeEventArgs> StateUpdated;
		public event EventHandler<TrafficUpdatedEventArgs> TrafficUpdated;
		public event EventHandler<AddressUpdatedEventArgs> AddressUpdated;

		Server server;
		internal int cid;
		/// <summary>
		/// Key id from the CONNECT or REAUTH line, sent with cid in client-auth-nt and client-deny;
		/// -1 until one arrives.
		/// </summary>
		internal int kid = -1;

		/// <summary>
		/// Filled by Server from ENV lines, one entry per key, with a later value replacing an
		/// earlier one.
		/// </summary>
		internal Dictionary<string, string> environment = new Dictionary<string, string>();

		internal ClientConnection(Server server, int cid) {
			this.server = server;
			this.cid = cid;
			this.ConnectedSince = DateTime.Now;
			this.State = State.None;

			this.InBytes = 0;
			this.OutBytes = 0;
			this.VPNAddress = null;
		}

		internal void Kill() {
			this.server.SendCommand("client-kill {0}", this.cid);
		}

		protected internal void OnTrafficUpdated(ulong in_bytes, ulong out_bytes) {
			if (this.TrafficUpdated != null)
				this.TrafficUpdated(this, new TrafficUpdatedEventArgs(in_bytes, out_bytes));
		}

		internal void UpdateTraffic(ulong in_bytes, ulong out_bytes) {
			this.InBytes = in_bytes;
			this.OutBytes = out_bytes;

			this.OnTrafficUpdated(in_bytes, out_bytes);
		}

		protected internal void OnStateUpdated(State old_state, State new_state) {
			if (this.StateUpdated != null)
				this.StateUpdated(this, new StateChangeEventArgs(old_state, new_state));
		}

		internal void UpdateState(State state) {
			var old_state = this.State;

			if (state == old_state)
				return;

			this.State = state;

			this.OnStateUpdated(old_state, state);
		}

		protected internal void OnAddressUpdated(IPAddress old_address, IPAddress new_address) {
			if (this.AddressUpdated != null)
				this.AddressUpdated(this, new AddressUpdatedEventArgs(old_address, new_address));
		}


		internal void UpdateAddress(IPAddress address) {
			var old_address = this.VPNAddress;

			// IPAddress does not overload ==, so this compares references, and an equal address in
			// a newly parsed object still counts as a change.
			if (address == old_address)
				return;

			this.VPNAddress = address;

			this.OnAddressUpdated(old_address, address);
		}	
	}
}
